using System.Linq;
using Cyleno.EMS.Core.Data.Model;
using Xunit;

namespace EMCore.Tests
{
    public class CollectorTests
    {
        /// <summary>
        /// A group of a 6.0 collector and a 5.5 one (no datastore jobs): the cluster is balanced onto
        /// the old one, so the datastore job stays unassigned until a collector registers again.
        /// </summary>
        [Fact]
        public void AnOldCollectorRegisteringHandsTheOrphanedDatastoreJobToTheCapableOne()
        {
            var state = EmState.Restore(EmState.NewDbFile());
            var group = new MonitoringGroup("Group D");
            state.MonitoringGroups.Add(group);
            state.Save();
            var capable = new Collector("collector-new", "guid-new", true, "6.0", "/opt/n") { MonitoringGroup = group };
            var old = new Collector("collector-old", "guid-old", true, "5.5", "/opt/o") { MonitoringGroup = group };
            state.Collectors.Add(capable);
            state.Collectors.Add(old);
            var target = EmState.NewTarget("vc4.lab");
            target.MonitoringGroup = group;
            state.Targets.Add(target);
            foreach (var el in target.Topology.GetTopologyElements(false))
                el.MonitoringGroup = group;
            var table = target.Topology.TopoElementsTable;
            table["domain-c7"].Collector = old;
            Assert.Null(table["DatastoreContainer"].Collector);

            // What the licence server does when the old collector registers again.
            old.AssignOrphanedDatastoreJobs();

            Assert.Same(capable, table["DatastoreContainer"].Collector);
        }
    }
}
