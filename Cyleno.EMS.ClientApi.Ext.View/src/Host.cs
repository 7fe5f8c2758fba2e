/*
 * Wraps a topology node whose contract type is "Host" and which hangs under a Cluster, exposing
 * its contract fields, flag bits and counters. The constructor checks for a non-null parent and
 * the node type before storing the node and parent. Most properties read through TopologyNode to
 * the node's current contract, so values follow later contract updates. Counters are built through
 * a LazyNotThreadSafe factory that parses the contract's Counters array, and Target is taken from
 * the parent cluster.
 */
using System;
using System.Linq;

using Cyleno.EMS.ClientAPI;
using Cyleno.EMS.ClientAPI.Framework;


namespace Cyleno.EMS.ClientApi.Ext.View
{
    /// <summary>
    /// Represents Host node inside RALVOVEL topology.
    /// </summary>
    public sealed class Host : ITopologyNode
    {
        private const string HostType = "Host";

        private TargetTopology.Node _node;
        private Cluster _parent;

        private LazyNotThreadSafe<HostCounters> _counters;

        internal static bool MatchType(TopologyElementWrapper node)
        {
            // A result of 0 from the culture-sensitive CompareTo means the contract type equals
            // "Host"; a null Type compares greater than "Host", so it yields false.
            return HostType.CompareTo(node.Contract.Type) == 0;
        }

        internal Host(TargetTopology.Node node, Cluster parent)
        {
            // The parent is checked before the node type, so a null parent is reported even when
            // the node type is also wrong.
            if( parent == null )
                throw new ArgumentNullException("parent");

            if( !MatchType(node.NodeData))
                ThrowHelper.ThrowUnexpectedNodeType(HostType, node.NodeData.Contract.Type );

            _node = node;
            _parent = parent;
            // The factory reads this.TopologyNode when it runs, not at construction, so the
            // counters come from the contract as it is at that point.
            _counters = new LazyNotThreadSafe<HostCounters>(
                () => { return new HostCounters(this.TopologyNode.Contract.Counters); }
            );
        }

        public void Save()
        {
            TopologyNode.Save();
        }

        public bool IsSplit
        {
            // Each flag property tests one independent bit of Flags; for example, Flags = 0x6
            // makes IsSplit and Licensed true and Monitored false.
            get { return (TopologyNode.Contract.Flags & 0x2) != 0; }
        }

        public bool Licensed
        {
            get { return (TopologyNode.Contract.Flags & 0x4) != 0; }
        }

        public bool Monitored
        {
            get { return (TopologyNode.Contract.Flags & 0x8) != 0; }
        }

        public bool Enabled
        {
            get { return TopologyNode.Contract.Enabled; }
        }

        public string ID
        {
            get { return TopologyNode.Contract.ElementId; }
        }

        public string Name
        {
            get { return TopologyNode.Contract.Name; }
        }

        public TopologyElementWrapper Node
        {
            get { return TopologyNode; }
        }

        public RalvovelTarget Target
        {
            get { return _parent.Target; }
        }

        /// <summary>
        /// Reads the same NodeData object that TopologyNode returns, without going through that
        /// property.
        /// </summary>
        public string MonitoringGroup
        {
            get { return _node.NodeData.Contract.MonitoringGroup; }
        }

        public TopologyNodeProperties Properties
        {
            get { return null; }
        }

        public TopologyElementWrapper TopologyNode
        {
            get { return _node.NodeData; }
        }

        public Cluster ParentCluster
        {
            get { return _parent; }
        }

        public IHostCounters Counters
        {
            get { return _counters.Value; }
        }

        public string CollectorGuid
        {
            get { return _node.NodeData.Contract.CollectorGuid; }
        }

        /// <summary>
        /// A private struct returned as IHostCounters, so it is boxed; its fields are copies taken
        /// from the array at parse time.
        /// </summary>
        private struct HostCounters : IHostCounters
        {
            private int _workflowCount;
            private int _objectCount;
            private int _cpuPackages;
            private int _nets;
            private int _VMs;

            public HostCounters(int[] hostCounters)
            {
                if( hostCounters == null )
                    throw new ArgumentNullException("hostCounters");
                // At least eight entries are required because index 7 is read; indices 3, 5 and 6
                // are not used.
                if( hostCounters.Length < 8)
                    throw new ArgumentException("hostCounters");

                _workflowCount = hostCounters[0];
                _objectCount = hostCounters[1];
                _cpuPackages = hostCounters[2];
                _nets = hostCounters[4];
                _VMs = hostCounters[7];
            }

            public int WorkflowCount { get { return _workflowCount; } }
            public int ObjectCount { get { return _objectCount; } }
            public int CpuPackages { get { return _cpuPackages; } }
            public int Nets { get { return _nets; } }
            public int VMs { get { return _VMs; } }


            /// <summary>
            /// Only the three IHostCounters values are printed; for example, 2, 4 and 10 give
            /// "[CpuPackages:2; Nets:4; VMs:10]".
            /// </summary>
            public override string ToString()
            {
                return string.Concat('[',
                    "CpuPackages:", CpuPackages, "; ",
                    "Nets:", Nets, "; ",
                    "VMs:", VMs, ']');
            }
        }
    }
}
