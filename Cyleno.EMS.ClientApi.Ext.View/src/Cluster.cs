#region

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Cyleno.EMS.ClientAPI;

#endregion

namespace Cyleno.EMS.ClientApi.Ext.View
{
	/// <summary>
	///     Represents a cluster side of the VMware target.
	/// </summary>
	public sealed class Cluster : ITopologyNode
	{
		/// <summary>
		/// Compared ordinally with the node's contract Type, so case and spelling must match the
		/// server exactly.
		/// </summary>
		private const string ClusterType = "Cluster";

		private readonly TargetTopology.Node _node;
		private readonly RalvovelTarget _owner;
		private readonly List<Host> _hosts;
		private readonly LazyNotThreadSafe<ClusterCounters> _counters;

		internal static bool MatchType(TopologyElementWrapper node)
		{
			// CompareTo is culture-sensitive; equality here means the type string equals "Cluster"
			// under the current culture.
			return ClusterType.CompareTo(node.Contract.Type) == 0;
		}

		internal Cluster(TargetTopology.Node node, RalvovelTarget owner)
		{
			if (owner == null)
			{
				throw new ArgumentNullException(nameof(owner));
			}

			// The type is checked before any field is set, so a wrong node never yields a
			// half-built Cluster.
			if (!MatchType(node.NodeData))
			{
				ThrowHelper.ThrowUnexpectedNodeType(ClusterType, node.NodeData.Contract.Type);
			}

			_node = node;
			_owner = owner;

			// Counters are parsed on first read, so a short or null counter array throws from
			// Counters, not from this constructor.
			_counters = new LazyNotThreadSafe<ClusterCounters>(
				() => { return new ClusterCounters(TopologyNode.Contract.Counters); });

			// Hosts are built last, because each Host receives this fully initialised Cluster as
			// its parent.
			_hosts = BuildHostLevel();
		}

		/// <summary>
		///     Saves cluster parameters in monitoring server.
		/// </summary>
		public void Save()
		{
			TopologyNode.Save();
		}

		/// <summary>
		///     Gets the topology element of the cluster.
		/// </summary>
		public TopologyElementWrapper TopologyNode => _node.NodeData;

		/// <summary>
		///     Gets an information is whether the cluster is split or not.
		///     Split cluster is the cluster which hosts are located in different locations,
		///     for instance, one set of the cluster hosts is backed up from one VC, and the other
		///     - from another one (Setting "linked mode" mechanism in VMW).
		/// </summary>
		public bool IsSplit => (TopologyNode.Contract.Flags & 0x2) != 0;

		/// <summary>
		///     Gets a boolean value indicating whether the monitoring target cluster is virtual or not.
		/// </summary>
		public bool IsVirtual => (TopologyNode.Contract.Flags & 0x4) != 0;

		/// <summary>
		///     Gets a list of host childs.
		/// </summary>
		public ReadOnlyCollection<Host> Hosts => _hosts.AsReadOnly();

		/// <summary>
		///     Returns null. Clusters doesn't have properties.
		/// </summary>
		public TopologyNodeProperties Properties => null;

		/// <summary>
		///     Gets the value of the cluster element's ID.
		/// </summary>
		public string ID => _node.NodeData.Contract.ElementId;

		/// <summary>
		///     Gets a monitoring target reference.
		/// </summary>
		public RalvovelTarget Target => _owner;

		/// <summary>
		///     Gets the name of the cluster node.
		/// </summary>
		public string Name => _node.NodeData.Contract.Name;

		public TopologyElementWrapper Node => TopologyNode;

		/// <summary>
		///     Gets a boolean value indicating whether the item should be processed or not.
		/// </summary>
		public bool Enabled => _node.NodeData.Contract.Enabled;

		/// <summary>
		///     Gets a string value which represents monitoring group.
		/// </summary>
		public string MonitoringGroup => _node.NodeData.Contract.MonitoringGroup;

		/// <summary>
		///     Counters of cluster objects.
		/// </summary>
		public IClusterCounters Counters => _counters.Value;

		/// <summary>
		/// Child order is kept, so Hosts[i] wraps _node.Childs[i].
		/// </summary>
		private List<Host> BuildHostLevel()
		{
			ReadOnlyCollection<TargetTopology.Node> hosts = _node.Childs;
			var list = new List<Host>(hosts.Count);
			for (int i = 0; i < hosts.Count; i++)
			{
				list.Add(new Host(hosts[i], this));
			}
			return list;
		}

		/// <summary>
		///     Gets the value of the collector instance identifier this object is assigned to.
		///     Collector is a part of monitoring server.
		/// </summary>
		/// <remarks> To get additional information, please refer to Cyleno.EMS.ClientAPI.Collector helper class.</remarks>
		public string CollectorGuid => _node.NodeData.Contract.CollectorGuid;

		/// <summary>
		/// Counter layout by index: 0 workflows, 1 objects, 2 resource pools, 3 virtual apps. An
		/// array of 5 values is accepted, and the extra value is ignored.
		/// </summary>
		private struct ClusterCounters : IClusterCounters
		{
			private readonly int _workflowCount;
			private readonly int _objectCount;
			private readonly int _resourcePools;
			private readonly int _virtualApps;

			public ClusterCounters(int[] clusterCounters)
			{
				if (clusterCounters == null)
				{
					throw new ArgumentNullException(nameof(clusterCounters));
				}
				// Fewer than four values throws; the exception message is the parameter name.
				if (clusterCounters.Length < 4)
				{
					throw new ArgumentException(nameof(clusterCounters));
				}
				_workflowCount = clusterCounters[0];
				_objectCount = clusterCounters[1];
				_resourcePools = clusterCounters[2];
				_virtualApps = clusterCounters[3];
			}

			public int WorkflowCount => _workflowCount;

			public int ObjectCount => _objectCount;

			public int ResourcePools => _resourcePools;

			public int VirtualApps => _virtualApps;

			/// <summary>
			/// Only the pool and vApp counts are printed; the workflow and object counts are left
			/// out.
			/// </summary>
			public override string ToString()
			{
				return "[ResourcePools:" + ResourcePools + "; VirtualApps:" + VirtualApps + "]";
			}
		}
	}
}
