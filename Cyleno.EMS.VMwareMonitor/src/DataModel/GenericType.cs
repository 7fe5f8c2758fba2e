/*
 * Models a node that reports NodeType.Generic; unlike the other node classes here it is not
 * sealed, so subclasses may derive from it.
 */
namespace Cyleno.EMS.VMwareMonitor.DataModel
{
	internal class GenericType : NodeBase
	{
		public GenericType(string id, PropertySet propertySet)
			: base(id, propertySet)
		{
		}

		#region IVemTreeNodeInfo Members
		public override NodeType GetNodeType()
		{
			return NodeType.Generic;
		}
		#endregion
	}
}
