/*
 * Checks that the working state and the repositories write to the XML database file and read back
 * from it. The first test builds a group, a collector, a target with its topology, and settings
 * through a working state, then saves. It restores a second state from the same file and compares
 * each value. It then inspects the raw XML for element names and for the absence of the plain
 * password. The second test saves a target twice through a RepositoryFacade, replacing its
 * connection settings in between. It checks that a single connection settings row remains and
 * keeps its first database ID.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Cyleno.EMS.Core;
using Cyleno.EMS.Core.Data.Model;
using Cyleno.EMS.Core.Data.Repository;
using Xunit;

namespace EMCore.Tests
{
    public class WorkingStateStoreTests
    {
        [Fact]
        public void SavedStateReadsBackFromTheDatabaseFile()
        {
            string file = EmState.NewDbFile();
            var state = EmState.Restore(file);

            // Each step is saved as the client API saves it.
            var group = new MonitoringGroup("Group A");
            state.MonitoringGroups.Add(group);
            state.Save();
            // This constructor takes the group directly, unlike the one in the topology tests,
            // which sets MonitoringGroup afterwards.
            var collector = new Collector("collector-1", "5D4A2B3C-0000-4000-8000-000000000001", group, true, "6.0", "/opt/collector");
            state.Collectors.Add(collector);
            state.Save();
            // The true flag marks the value as overridden. It is read back as Overriden after the
            // restore, stored by the final Save.
            collector.CollectorSettings.Set("CollectionInterval", 1200, true);

            var target = EmState.NewTarget("vc1.lab");
            target.Notes = "lab vCenter";
            target.AutoBalance = true;
            target.MonitoringGroup = group;
            state.Targets.Add(target);
            var cluster = target.Topology.TopoElementsTable["domain-c7"];
            cluster.MonitoringGroup = group;
            cluster.Collector = collector;
            // Only host-9 gets the collector directly. After the restore, the datastore container
            // also has it, while host-10 has none.
            target.Topology.TopoElementsTable["host-9"].Collector = collector;

            state.EMSettings.Set("TargetRefreshPeriod", 600);
            // The false flag leaves SensorStats disabled, which is checked after the restore.
            state.CollectionSettings.Set("SensorStats", 1, false);
            state.Save();

            // This is a second state from the same file, so every check below reads what Save
            // wrote.
            var loaded = EmState.Restore(file);

            // The default group comes with the seeded database, so two groups read back.
            Assert.Equal(new[] { "Default Monitoring Group", "Group A" }, loaded.MonitoringGroups.Select(g => g.Name).OrderBy(n => n));
            var lc = Assert.Single(loaded.Collectors);
            Assert.Equal(new object[] { "collector-1", collector.Guid, "6.0", "/opt/collector", "Group A" },
                         new object[] { lc.Name, lc.Guid, lc.Version, lc.InstallDir, lc.MonitoringGroup.Name });
            var interval = lc.CollectorSettings.Get("CollectionInterval");
            Assert.Equal(1200, interval.Value);
            Assert.True(interval.Overriden);

            var lt = Assert.Single(loaded.Targets);
            var cs = lt.ConnectionSettings;
            Assert.Equal(new object[] { "vc1.lab", 443, "administrator", "s3cret!", VirtualizationPlatform.vCenter, "lab vCenter", true, "Group A" },
                         new object[] { cs.Host, cs.Port, cs.Credential.Username, cs.Credential.GetPasswordStringCopy(), lt.Platform, lt.Notes, lt.AutoBalance, lt.MonitoringGroup.Name });

            var table = lt.Topology.TopoElementsTable;
            // Ordinal order puts upper-case DatastoreContainer before the lower-case IDs.
            Assert.Equal(new[] { "DatastoreContainer", "domain-c7", "host-10", "host-9" }, table.Keys.OrderBy(k => k, StringComparer.Ordinal));
            var host = (Host)table["host-9"];
            Assert.Same(table["domain-c7"], host.Parent);
            Assert.Equal("esx1.lab", host.Name);
            Assert.Equal(3, host.Attributes.GetValue<int>("VMsCount"));
            // The array attribute reads back as a string array with the same items in order.
            Assert.Equal(new[] { "vm-1", "vm-2", "vm-3" }, host.Attributes.GetValue<string[]>("VMsList"));
            Assert.Equal("ClusterComputeResource", ((Cluster)table["domain-c7"]).MORType);
            Assert.Equal(collector.Guid, host.Collector.Guid);
            // The datastore container reads back with collector-1, although the test never set a
            // collector on it.
            Assert.Equal(collector.Guid, table["DatastoreContainer"].Collector.Guid);
            // host-10 had no collector set and reads back without one, yet it still belongs to the
            // target's group.
            Assert.Null(table["host-10"].Collector);
            Assert.Equal("Group A", table["host-10"].MonitoringGroup.Name);

            Assert.Equal(600, loaded.EMSettings.Get("TargetRefreshPeriod").Value);
            Assert.False(loaded.CollectionSettings.Get("SensorStats").Enabled);

            // The file keeps the element names that the installer's upgrade edits, and no
            // password in plain text.
            string text = File.ReadAllText(file);
            var root = XDocument.Parse(text).Root;
            // The file must keep these exact element names: Version under DbSettings, and a
            // TopologyNodeAttribute whose Name is VMsList.
            Assert.NotNull(root.Element(root.Name.Namespace + "DbSettings").Element(root.Name.Namespace + "Version"));
            Assert.Contains(root.Elements(root.Name.Namespace + "TopologyNodeAttribute"), e => (string)e.Element(root.Name.Namespace + "Name") == "VMsList");
            // The password given to NewTarget must not appear anywhere in the file's text.
            Assert.DoesNotContain("s3cret!", text);
        }

        [Fact]
        public void RepositoriesSaveATargetWithItsConnectionSettingsAndFindItAgain()
        {
            var context = EmState.Open(EmState.NewDbFile());
            var repository = new RepositoryFacade(context);
            var target = EmState.NewTarget("esx5.lab");
            repository.Save(target);
            // This ID is kept to check that the second save reuses this row rather than adding
            // one.
            int settingsRow = target.ConnectionSettings.DbId;

            // A new ConnectionSettings object replaces the old one, yet after the second save the
            // row keeps its first ID, as checked below.
            target.SetConnectionSettings(new ConnectionSettings("esx5.lab", 8443, null, Credential.Create("root", "n3w!")));
            target.Notes = "changed";
            repository.Save(target);

            // A fresh facade over the same context reads what the two saves stored.
            var found = Assert.Single(new RepositoryFacade(context).GetAll<Target>());
            Assert.Equal(target.DbId, found.DbId);
            Assert.Equal(new object[] { "esx5.lab", 8443, "root", "n3w!", "changed" },
                         new object[] { found.ConnectionSettings.Host, found.ConnectionSettings.Port, found.ConnectionSettings.Credential.Username,
                                        found.ConnectionSettings.Credential.GetPasswordStringCopy(), found.Notes });
            Assert.Equal(new[] { "DatastoreContainer", "domain-c7", "host-10", "host-9" },
                         found.Topology.TopoElementsTable.Keys.OrderBy(k => k, StringComparer.Ordinal));
            Assert.Equal(settingsRow, new ConnectionSettingsRepository(context).GetByTargetId(found.DbId).DbId);
            // Exactly one connection settings row exists after the two saves.
            Assert.Single(new RepositoryFacade(context).GetAll<ConnectionSettings>());
            // A target ID with no settings row throws ArgumentException rather than returning
            // null.
            Assert.Throws<ArgumentException>(() => new ConnectionSettingsRepository(context).GetByTargetId(found.DbId + 1));
        }
    }
}
