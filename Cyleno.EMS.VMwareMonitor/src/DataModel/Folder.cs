/*
 * Models a folder node, built from an id and property set, reporting NodeType.Folder.
 */
namespace Cyleno.EMS.VMwareMonitor.DataModel
{
	internal sealed class Folder : NodeBase
	{
		public Folder(string id, PropertySet propertySet) : base(id, propertySet)
		{
		}

		public override NodeType GetNodeType()
		{
			return NodeType.Folder;
		}
	}
}
