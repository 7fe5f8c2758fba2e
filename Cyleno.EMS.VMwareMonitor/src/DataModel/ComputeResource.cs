/*
 * Models a compute resource node, built from an id and property set, reporting
 * NodeType.ComputeResource.
 */
namespace Cyleno.EMS.VMwareMonitor.DataModel
{
	internal sealed class ComputeResource : NodeBase
	{
		public ComputeResource(string id, PropertySet propertySet) : base(id, propertySet)
		{
		}

		public override NodeType GetNodeType()
		{
			return NodeType.ComputeResource;
		}
	}
}
