/*
 * Resource pool node that adds no state, passing id and properties to NodeBase and reporting
 * NodeType.ResourcePool.
 */
namespace Cyleno.EMS.VMwareMonitor.DataModel
{
	class ResourcePool : NodeBase
	{
		public ResourcePool(string id, PropertySet propertySet) : base(id, propertySet)
		{
		}

		public override NodeType GetNodeType()
		{
			return NodeType.ResourcePool;
		}
	}
}
