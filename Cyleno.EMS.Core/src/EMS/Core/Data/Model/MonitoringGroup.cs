using System.Collections.Generic;
using System.Linq;
using Cyleno.EMS.ClientAPI;
using Cyleno.EMS.Core.Data.Repository;

namespace Cyleno.EMS.Core.Data.Model
{
    /// <summary>
    /// A group of collectors that share the monitoring of the topology elements given to the
    /// group; the default group has ID 0.
    /// </summary>
    [DataContractProvider(typeof(MonGroupDataContract))]
    public sealed class MonitoringGroup : EntityBase
    {
        public MonitoringGroup()
            : this(string.Empty)
        {
        }

        public MonitoringGroup(string name)
        {
            Name = name;
            CollectorSettings = new CollectorSettings(SettingsLevel.MonitoringGroup);
        }

        [DataContractPropertyBinding("Name")]
        public string Name { get; set; }

        [DataContractPropertyBinding("Default")]
        private bool _Default
        {
            get { return ID == 0; }
        }

        public int ID
        {
            get { return DbId; }
        }

        public CollectorSettings CollectorSettings { get; set; }

        internal WorkingState WorkingState { get; set; }

        public List<Collector> Collectors
        {
            get { return WorkingState.Collectors.Where(c => c.MonitoringGroup == this).ToList(); }
        }

        public IEnumerable<Collector> AvailableCollectors
        {
            get { return Collectors.Where(c => c.Available); }
        }

        /// <summary>
        /// Every element of every target that belongs to this group.
        /// </summary>
        public List<TopologyElement> TopologyElements
        {
            get
            {
                return WorkingState.Targets
                    .SelectMany(t => t.Topology.GetTopologyElements(true))
                    .Where(el => el.MonitoringGroup == this)
                    .ToList();
            }
        }

        /// <summary>
        /// Gives each element, parents first, the available collector of this group with the least
        /// workflow load (counted without the element itself; on a tie the current one stays). A
        /// host of a checked cluster that is not split goes with its cluster, and datastores go
        /// only to collectors that support them. An element no collector fits keeps its own.
        /// </summary>
        public void Balance(IEnumerable<TopologyElement> elements)
        {
            var collectors = AvailableCollectors.ToList();
            foreach (var element in elements.OrderBy(Depth))
            {
                var parent = element.Parent as IBusinessView;
                if (element.GetDataType() == DataType.Host && parent != null && parent.Checked && !parent.Split
                    && collectors.Contains(element.Parent.Collector))
                {
                    element.Collector = element.Parent.Collector;
                    continue;
                }

                var candidates = element.GetDataType() == DataType.DatastoreContainer
                    ? collectors.Where(c => c.IsDatastoreJobSupported)
                    : collectors;
                var best = candidates
                    .OrderBy(c => c.GetWorkflowCount() - (element.Collector == c ? element.WorkflowTotal : 0))
                    .ThenBy(c => element.Collector == c ? 0 : 1)
                    .FirstOrDefault();
                if (best != null)
                    element.Collector = best;
            }
        }

        private static int Depth(TopologyElement element)
        {
            int depth = 0;
            for (var node = element.Parent; node != null; node = node.Parent)
                depth++;
            return depth;
        }

        /// <summary>
        /// Balances again every element of the group that is being monitored.
        /// </summary>
        public void Rebalance()
        {
            Balance(TopologyElements.Where(el => el.Collector != null).ToList());
        }

        public override string ToString()
        {
            return "[MonitoringGroup:" + (Name ?? "<NULL>") + "]";
        }
    }
}
