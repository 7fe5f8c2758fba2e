/*
 * Models a datacenter node, built from an id and property set, reporting NodeType.Datacenter.
 */
namespace Cyleno.EMS.VMwareMonitor.DataModel
{
	internal sealed class Datacenter : NodeBase
	{
		public Datacenter(string id, PropertySet propertySet) : base(id, propertySet)
		{
		}

		public override NodeType GetNodeType()
		{
			return NodeType.Datacenter;
		}
	}
}
