/*
 * Virtual app node that adds no state, passing id and properties to NodeBase and reporting
 * NodeType.VirtualApp.
 */
namespace Cyleno.EMS.VMwareMonitor.DataModel
{
	class VirtualApp : NodeBase
	{
		public VirtualApp(string id, PropertySet propertySet) : base(id, propertySet)
		{
		}

		public override NodeType GetNodeType()
		{
			return NodeType.VirtualApp;
		}
	}
}
