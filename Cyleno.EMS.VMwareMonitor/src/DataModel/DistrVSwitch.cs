/*
 * Models a DistrVSwitch node, built from an id and property set, reporting NodeType.DistrVSwitch.
 */
namespace Cyleno.EMS.VMwareMonitor.DataModel
{
	internal sealed class DistrVSwitch : NodeBase
	{
		public DistrVSwitch(string id, PropertySet propertySet) : base(id, propertySet)
		{
		}

		public override NodeType GetNodeType()
		{
			return NodeType.DistrVSwitch;
		}
	}
}
