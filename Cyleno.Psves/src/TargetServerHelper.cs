using System;
using System.Collections;
using System.Linq;
using Cyleno.EMS.ClientAPI;
using Cyleno.Psves.Helpers;

namespace Cyleno.Psves
{
    /// <summary>
    /// Represents summary information about VMwareServer itself 
    /// </summary>
    public sealed class TargetSummaryInfo
    {
        private VMwareServer _target;

        /// <summary>
        /// Index of the VMs entry in a host node's counter array; it must match the "VMs" index
        /// used in CountersMap below.
        /// </summary>
        private const int HostCountersVMsOffset = 7;

        /// <summary>
        /// Initializes a new instance of the <see cref="TargetSummaryInfo"/> class.
        /// </summary>
        /// <param name="target">the target VMwareServer object</param>
        internal TargetSummaryInfo(VMwareServer target)
        {
            _target = target;
            Init();
        }

        /// <summary>
        /// Caluclates an amount of some object in target VMware server topology
        /// </summary>
        private void Init()
        {
            // Counts are computed once at construction; later topology changes are not reflected.
            var flatNodes = _target.Topology.FlatNodes;
            for (var index = 0; index < flatNodes.Count; index++)
            {
                // Node types other than Cluster and Host, such as the datastore container, are
                // skipped and add nothing.
                switch (flatNodes[index].Data.Type)
                {
                    case Constants.TopologyNodeType.Cluster:
                        ++Clusters;
                        break;
                    case Constants.TopologyNodeType.Host:
                        ++Hosts;
                        // Indexes the counter array directly, so a host node with fewer than eight
                        // counters throws here, unlike the bounded read in TopoNodeCountersAttr.
                        VMs += flatNodes[index].Data.Counters[HostCountersVMsOffset];
                        break;
                }
            }
        }

        /// <summary>
        ///  Clusters number
        /// </summary>
        public int Clusters { get; private set; }

        /// <summary>
        /// Hosts number
        /// </summary>
        public int Hosts { get; private set; }

        /// <summary>
        /// Virtual machines number
        /// </summary>
        public int VMs { get; private set; }
    }

    /// <summary>
    /// Represents conters of the topology node. 
    /// </summary>
    public class TopoNodeCountersAttr
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TopoNodeCountersAttr"/> class.
        /// </summary>
        /// <param name="node">topology node which counters are populated </param>
        /// <exception cref="ArgumentNullException"> node is <c>null</c></exception>
        internal TopoNodeCountersAttr(TopologyNode node)
        {
            if (node == null)
                throw new ArgumentNullException("node");

            _node = node;
            Init();
        }

        /// <summary>
        /// Creates a collection of counter description and it's corresponding index
        /// </summary>
        private static System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, int>> CountersMap(TopologyNode node)
        {
            // WorkflowTotal and ObjectCount are present for every node type, so the dictionary is
            // never empty.
            yield return new System.Collections.Generic.KeyValuePair<string, int>("WorkflowTotal", 0);
            yield return new System.Collections.Generic.KeyValuePair<string, int>("ObjectCount", 1);

            // Only the first matching node type adds its counters, so a node flagged as several
            // types gets the cluster set first.
            if (node.NodeTypeCluster)
            {
                yield return new System.Collections.Generic.KeyValuePair<string, int>("ResourcePools", 2);
                yield return new System.Collections.Generic.KeyValuePair<string, int>("VirtualApps", 3);
            }
            else if (node.NodeTypeHost)
            {
                yield return new System.Collections.Generic.KeyValuePair<string, int>("CpuSockets", 2);
                yield return new System.Collections.Generic.KeyValuePair<string, int>("Nets", 4);
                yield return new System.Collections.Generic.KeyValuePair<string, int>("Vswitch", 5);
                yield return new System.Collections.Generic.KeyValuePair<string, int>("BusAdapters", 6);
                yield return new System.Collections.Generic.KeyValuePair<string, int>("VMs", 7);
            }
            else if (node.NodeTypeDatastores)
            {
                yield return new System.Collections.Generic.KeyValuePair<string, int>("DatastoreCount", 2);
                // DatastoreCount and DistrVSwitchCount read their own indexes, 2 and 3.
                yield return new System.Collections.Generic.KeyValuePair<string, int>("DistrVSwitchCount", 3);
                yield return new System.Collections.Generic.KeyValuePair<string, int>("StoragePodCount", 4);
            }

            yield break;
        }

        /// <summary>
        /// Re-initializes the counter dictionary from topology node.
        /// </summary>
        private void Init()
        {
            // Widest counter name, used to pad names so the " = " signs line up in ToString.
            int maxKeyLen = 0;
            foreach (var kv in CountersMap(_node))
            {
                maxKeyLen = Math.Max(maxKeyLen, kv.Key.Length);
                // The third argument is passed as the fallback when the index is outside the
                // counter array.
                _counters[kv.Key] = ArrayUtils.At(Counters, kv.Value, 0);
            }


            // Stays empty if no counters were mapped, so ToString and GetHashCode never see null.
            _tostring = string.Empty;

            if (_counters.Count > 0)
            {
                var sb = new System.Text.StringBuilder();
                
                // let's do the enumerator in a plain way to avoid allocation of cursors.
                var enumerator = _counters.GetEnumerator();
                // The dictionary holds at least one entry here, so the first MoveNext succeeds and
                // Current is valid.
                enumerator.MoveNext();

                while (true)
                {
                    var kv = enumerator.Current;
                    // Example: with maxKeyLen 13 and key "Nets", nine spaces are added to give
                    // "Nets          = 4".
                    sb.Append(kv.Key).Append(' ', maxKeyLen - kv.Key.Length).Append(" = ").Append(kv.Value);

                    // A line break goes only between entries, so the text has no trailing newline.
                    if (!enumerator.MoveNext())
                        break;

                    sb.AppendLine();
                }
                _tostring = sb.ToString();
            }
        }


        /// <summary>
        /// Gets counter value by its name
        /// </summary>
        /// <value>counter value</value>
        /// <param name="name">counter name</param>
        /// <exception cref="KeyNotFoundException"> counter name  is not found in the collection</exception>
        public int this[string name] { get { return _counters[name]; } }
        private int[] Counters { get { return _node.Data.Counters; } }
        private TopologyNode _node;
        /// <summary>
        /// Lookups by counter name ignore case, so "vms" and "VMs" reach the same entry.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, int> _counters = new System.Collections.Generic.Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        private string _tostring;
        public override string ToString() => _tostring;
        /// <summary>
        /// The hash comes from the formatted text, so nodes with equal counter names and values
        /// hash alike.
        /// </summary>
        public override int GetHashCode() => _tostring.GetHashCode();
    }

}
