/*
 * Tests how a target's topology takes in the result of a refresh, and how a balance job spreads a
 * target's elements over collectors. NewState restores a working state from a given database file,
 * adds a monitoring group and collectors, and saves after each step. Actual builds the refreshed
 * topology that the merge tests apply. A target in a working state merges the refresh and stores
 * it. A target outside any state merges it in place, keeping its existing element objects. A
 * balance job written into the database file runs when a restored state executes its maintenance
 * jobs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Cyleno.EMS.Core;
using Cyleno.EMS.Core.Data.Model;
using Cyleno.EMS.Core.Licensing;
using Xunit;

namespace EMCore.Tests
{
    public class TopologyTests
    {
        private static WorkingState NewState(string file, out MonitoringGroup group, params Collector[] collectors)
        {
            var state = EmState.Restore(file);
            group = new MonitoringGroup("Group A");
            state.MonitoringGroups.Add(group);
            // The group is saved on its own before any collector is linked to it, and the
            // collectors are stored by a second Save.
            state.Save();
            foreach (var collector in collectors)
            {
                collector.MonitoringGroup = group;
                state.Collectors.Add(collector);
            }
            state.Save();
            return state;
        }

        /// <summary>
        /// The topology a refresh brings: cluster renamed, host-9 with changed attributes, host-10
        /// gone, host-11 new.
        /// </summary>
        private static Topology Actual()
        {
            var actual = new Topology();
            var cluster = actual.Container.CreateCluster("domain-c7", "Cluster B");
            // Only MORType is set here. The merge therefore drops the ResourcePools attribute that
            // the sample cluster carries, as the check of the cluster's attributes shows.
            cluster.Attributes.Add("MORType", "ClusterComputeResource");
            var host9 = cluster.CreateHost("host-9", "esx1.lab");
            host9.Attributes.Add("VMsCount", 5);
            // host-9 has no NumCpuPackages here, so the merge removes that attribute; the check on
            // the stored file relies on this.
            host9.Attributes.Add("VMsList", new[] { "vm-1" });
            var host11 = cluster.CreateHost("host-11", "esx3.lab");
            host11.Attributes.Add("VMsCount", 7);
            // The datastore container is unchanged, so it stays in the merged table.
            actual.Container.CreateDatastoreContainer().Attributes.Add("DatastoreCount", 4);
            return actual;
        }

        [Fact]
        public void RefreshedTopologyIsMergedIntoTheMonitoredTarget()
        {
            string file = EmState.NewDbFile();
            MonitoringGroup group;
            var collector = new Collector("collector-1", "guid-1", true, "6.0", "/opt/c");
            var state = NewState(file, out group, collector);
            var target = EmState.NewTarget("vc1.lab");
            target.MonitoringGroup = group;
            state.Targets.Add(target);
            var table = target.Topology.TopoElementsTable;
            // Only the cluster gets the group and the collector. The new host-11 takes them from
            // its parent during the merge.
            table["domain-c7"].MonitoringGroup = group;
            table["domain-c7"].Collector = collector;
            // The refresh doesn't carry this attribute. The merge keeps it after the refreshed
            // attributes, as the expected order below shows.
            table["host-9"].Attributes.Add("SshUser", "root");
            state.Save();

            // The properties set the target's platform and version: "ESX" becomes the enum value,
            // and ApiVersion becomes Version.
            target.SetConnectorResult(new ConnectorResult<Topology>(Actual(),
                new Dictionary<string, object> { { "Platform", "ESX" }, { "ApiVersion", "6.7" } }));

            Assert.Equal(VirtualizationPlatform.ESX, target.Platform);
            Assert.Equal("6.7", target.Version);
            // Ordinal order puts upper-case "DatastoreContainer" before the lower-case IDs.
            // host-10 is gone and host-11 is added.
            Assert.Equal(new[] { "DatastoreContainer", "domain-c7", "host-11", "host-9" }, table.Keys.OrderBy(k => k, StringComparer.Ordinal));
            var cluster = table["domain-c7"];
            Assert.Equal("Cluster B", cluster.Name);
            Assert.Equal(new[] { "host-9", "host-11" }, cluster.Children.Select(h => h.ID));
            var host9 = table["host-9"];
            Assert.Equal(new[] { "MORType" }, cluster.Attributes.Select(a => a.Name));
            // Refreshed values replace old ones (VMsCount goes from 3 to 5), NumCpuPackages is
            // dropped, and SshUser, which only the local copy had, is kept at the end. An array
            // attribute prints as its type name.
            Assert.Equal(new[] { "VMsCount=5", "VMsList=System.String[]", "SshUser=root" }, host9.Attributes.Select(a => a.ToString()));
            // The new host joins its monitored cluster's group and collector.
            var host11 = table["host-11"];
            Assert.Equal(7, host11.Attributes.GetValue<int>("VMsCount"));
            Assert.Same(group, host11.MonitoringGroup);
            Assert.Same(collector, host11.Collector);

            state.Save();
            // A second state restored from the same file proves the merge was saved, and not only
            // held in memory.
            var stored = Assert.Single(EmState.Restore(file).Targets).Topology.TopoElementsTable;
            Assert.Equal(table.Keys.OrderBy(k => k), stored.Keys.OrderBy(k => k));
            Assert.Equal("Cluster B", stored["domain-c7"].Name);
            // TryGetValue returns false because the dropped attribute is gone from the file as
            // well.
            Assert.False(stored["host-9"].Attributes.TryGetValue("NumCpuPackages", out int _));
        }

        [Fact]
        public void RefreshOfATargetNotYetMonitoredTakesTheNewTopology()
        {
            EmState.LoadConfig();
            var target = EmState.NewTarget("esx7.lab");
            var host9 = target.Topology.TopoElementsTable["host-9"];
            host9.Attributes.Add("SshPort", 22);

            // This target belongs to no working state, and the call takes only a topology, without
            // platform or version properties.
            target.RefreshTopologyData(Actual());

            var table = target.Topology.TopoElementsTable;
            Assert.Equal(new[] { "DatastoreContainer", "domain-c7", "host-11", "host-9" }, table.Keys.OrderBy(k => k, StringComparer.Ordinal));
            // The merge updates the existing host-9 object rather than replacing it, so references
            // taken before the refresh still point at the live element.
            Assert.Same(host9, table["host-9"]);
            // The same order as in the monitored case applies: refreshed attributes first, then
            // SshPort, which only the local copy had.
            Assert.Equal(new[] { "VMsCount=5", "VMsList=System.String[]", "SshPort=22" }, host9.Attributes.Select(a => a.ToString()));
            Assert.Equal(7, table["host-11"].Attributes.GetValue<int>("VMsCount"));
        }

        [Fact]
        public void BalanceJobSpreadsClustersOverTheGroupsCollectorsAndNoHostIsLicensedWithoutALicence()
        {
            string file = EmState.NewDbFile();
            MonitoringGroup group;
            var state = NewState(file, out group,
                new Collector("collector-a", "guid-a", true, "6.0", "/opt/a"),
                new Collector("collector-b", "guid-b", true, "5.5", "/opt/b"));
            var target = EmState.NewTarget("vc2.lab");
            // A second cluster with one host gives the balance two clusters to spread over the two
            // collectors.
            var cluster8 = target.Topology.Container.CreateCluster("domain-c8", "Cluster C");
            cluster8.Attributes.Add("MORType", "ClusterComputeResource");
            cluster8.CreateHost("host-20", "esx20.lab");
            target.MonitoringGroup = group;
            state.Targets.Add(target);
            // Every element this call returns is put in Group A, the group that holds both
            // collectors.
            foreach (var el in target.Topology.GetTopologyElements(false))
                el.MonitoringGroup = group;
            state.Save();

            // A balance job for the hosts, queued in the database as the installer queues it.
            var hosts = target.Topology.GetAllTopologyElements().Where(el => el.GetDataType() == DataType.Host);
            // The job is written straight into the XML, in the root's namespace, so the restored
            // state finds it among its maintenance jobs.
            var doc = XDocument.Load(file);
            var ns = doc.Root.Name.Namespace;
            doc.Root.Add(new XElement(ns + "MaintenanceJobs", new XElement(ns + "Action", "BalanceTopology"),
                new XElement(ns + "CommandLine", string.Join(" x ", hosts.Select(h => h.DbId)))));
            doc.Save(file);

            var loaded = EmState.Restore(file);
            // Running the maintenance jobs balances the listed hosts and removes the job from the
            // file, as the later check for "BalanceTopology" shows.
            loaded.ExcecuteMaintenanceJobs();

            var table = Assert.Single(loaded.Targets).Topology.TopoElementsTable;
            // Cluster domain-c7, its two hosts and the datastore container go to collector-a, and
            // cluster domain-c8 with host-20 goes to collector-b. Each cluster keeps its hosts on
            // one collector.
            Assert.Equal(new[] { "guid-a", "guid-a", "guid-a", "guid-a", "guid-b", "guid-b" },
                         new[] { "domain-c7", "host-9", "host-10", "DatastoreContainer", "domain-c8", "host-20" }.Select(id => table[id].Collector.Guid));
            Assert.DoesNotContain("BalanceTopology", File.ReadAllText(file));
            // The licence engine refuses every licence, so the checked hosts stay unlicensed.
            Assert.Throws<LicenseException>(() => LicenseManager.Instance.LoadFromRegistry());
            // No licence was distributed to this state, so the balance leaves every host's
            // Monitored flag false.
            Assert.All(loaded.Targets.GetHosts(loaded.Targets.Single()), host => Assert.False(host.Monitored));
        }
    }
}
