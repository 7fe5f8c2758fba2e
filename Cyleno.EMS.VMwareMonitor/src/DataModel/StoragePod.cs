/*
 * Storage pod node that adds no state, passing id and properties to NodeBase and reporting
 * NodeType.StoragePod.
 */
namespace Cyleno.EMS.VMwareMonitor.DataModel
{
	class StoragePod : NodeBase
	{
		public StoragePod(string id, PropertySet propertySet) : base(id, propertySet)
		{
		}

		public override NodeType GetNodeType()
		{
			return NodeType.StoragePod;
		}
	}
}
