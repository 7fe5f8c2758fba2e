/*
 * Models a cluster node that reports NodeType.Cluster and counts the hosts, resource pools and
 * virtual apps among its children.
 */
using System.Linq;

namespace Cyleno.EMS.VMwareMonitor.DataModel
{
	internal sealed class ClusterResource : NodeBase
	{
		public ClusterResource(string id, PropertySet propertySet) : base(id, propertySet)
		{
		}

		public int Hosts
		{
			get
			{
				var hosts = 0;
				// Each read walks the children again and counts only HostSystem nodes, so a
				// cluster with no children gives zero.
				foreach (var resource in EnumerateChilds())
				{
					if (resource.GetNodeType() == NodeType.HostSystem)
						++hosts;
				}

				return hosts;
			}
		}

		public int ResourcePools => GetFilteredByNodeType(NodeType.ResourcePool).Count();

		public int VirtualApps => GetFilteredByNodeType(NodeType.VirtualApp).Count();

		#region IVemTreeNodeInfo Members
		public override NodeType GetNodeType()
		{
			return NodeType.Cluster;
		}
		#endregion
	}
}
