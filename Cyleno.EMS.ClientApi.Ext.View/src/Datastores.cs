#region

using System;
using Cyleno.EMS.ClientAPI;

#endregion

namespace Cyleno.EMS.ClientApi.Ext.View
{
	/// <summary>
	///     Represents an operator over vmware datastore container timetopology node.
	/// </summary>
	public sealed class Datastores : ITopologyNode
	{
		/// <summary>
		/// Must equal the server's Type string for datastore container nodes exactly, because the
		/// check is an exact comparison.
		/// </summary>
		private const string DatastoresType = "DatastoreContainer";

		private readonly TargetTopology.Node _node;
		private readonly RalvovelTarget _owner;
		private readonly LazyNotThreadSafe<DatastoreContainerCounters> _counters;

		/// <summary>
		/// Equality under CompareTo means the contract Type equals "DatastoreContainer".
		/// </summary>
		internal static bool MatchType(TopologyElementWrapper node)
		{
			return DatastoresType.CompareTo(node.Contract.Type) == 0;
		}

		internal Datastores(TargetTopology.Node node, RalvovelTarget owner)
		{
			if (owner == null)
			{
				throw new ArgumentNullException(nameof(owner));
			}

			// Rejects any other node type before storing anything, so the wrapper never holds a
			// mismatched node.
			if (!MatchType(node.NodeData))
			{
				ThrowHelper.ThrowUnexpectedNodeType(DatastoresType, node.NodeData.Contract.Type);
			}

			_node = node;
			_owner = owner;

			// Parsing waits until Counters is first read, so malformed counters surface there and
			// not at construction.
			_counters = new LazyNotThreadSafe<DatastoreContainerCounters>(
				() => { return new DatastoreContainerCounters(TopologyNode.Contract.Counters); });
		}

		/// <summary>
		///     Saves parameters of the datastores in monitoring server
		/// </summary>
		public void Save()
		{
			// Save goes through the wrapped topology element; this class holds no state of its own
			// to persist.
			TopologyNode.Save();
		}

		/// <summary>
		///     Gets the identifier of the VMware datastore container object.
		/// </summary>
		public string ID => TopologyNode.Contract.ElementId;

		/// <summary>
		///     Gets the human readable name of the datastores node.
		/// </summary>
		public string Name => TopologyNode.Contract.Name;

		public TopologyElementWrapper Node => TopologyNode;

		/// <summary>
		///     Gets the monitoring target reference.
		/// </summary>
		public RalvovelTarget Target => _owner;

		/// <summary>
		///     Gets a monitoring group name.
		/// </summary>
		public string MonitoringGroup => _node.NodeData.Contract.MonitoringGroup;

		/// <summary>
		///     Returns null. Datastore containers don't have properties.
		/// </summary>
		public TopologyNodeProperties Properties => null;

		/// <summary>
		///     Gets the object under control of the calling code's responsibility.
		/// </summary>
		public TopologyElementWrapper TopologyNode => _node.NodeData;

		/// <summary>
		///     Gets counters of various datastore objects.
		/// </summary>
		public IDatastoreContainerCounters Counters => _counters.Value;

		/// <summary>
		///     Gets the value of the collector instance identifier this object is assigned to.
		///     Collector is a part of monitoring server.
		/// </summary>
		/// <remarks> To get additional information, please refer to Cyleno.EMS.ClientAPI.Collector helper class.</remarks>
		public string CollectorGuid => _node.NodeData.Contract.CollectorGuid;

		/// <summary>
		/// Counter layout by index: 0 workflows, 1 objects, 2 datastores, 3 distributed vSwitches,
		/// 4 storage pods. Extra trailing values are ignored.
		/// </summary>
		private struct DatastoreContainerCounters : IDatastoreContainerCounters
		{
			private readonly int _workflowCount;
			private readonly int _objectCount;
			private readonly int _datastoreCount;
			private readonly int _distrVSwitchCount;
			private readonly int _storagePodCount;

			public DatastoreContainerCounters(int[] dCounters)
			{
				if (dCounters == null)
				{
					throw new ArgumentNullException(nameof(dCounters));
				}
				// At least five values are required; a shorter array throws with the parameter
				// name as the message.
				if (dCounters.Length < 5)
				{
					throw new ArgumentException(nameof(dCounters));
				}
				_workflowCount = dCounters[0];
				_objectCount = dCounters[1];
				_datastoreCount = dCounters[2];
				_distrVSwitchCount = dCounters[3];
				_storagePodCount = dCounters[4];
			}

			public int WorkflowCount => _workflowCount;

			public int ObjectCount => _objectCount;

			public int Count => _datastoreCount;

			public int DistrVSwitchCount => _distrVSwitchCount;

			public int StoragePodCount => _storagePodCount;

			/// <summary>
			/// Only the vSwitch and storage pod counts are printed.
			/// </summary>
			public override string ToString()
			{
				return "[DistrVSwitchCount:" + DistrVSwitchCount + "; StoragePodCount:" + StoragePodCount + "]";
			}
		}
	}
}
