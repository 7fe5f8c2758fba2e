/*
 * Tests the install extension's database upgrade and its upgrade-data collection, each against a
 * fresh database file. The first test hand-builds a version 7.5 database in the XML file. It then
 * invokes the private static UpdateDBV7toV8 by reflection, with an InstallContext that logs beside
 * the file. Finally it checks that the result loads with migrated settings and version 8.0. The
 * second test builds a bare product folder and compares the upgrade-step XML the data collector
 * reports with and without the services configuration file.
 */
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Cyleno.EMS.InstallExtension;
using EMCore.Tests;
using Xunit;

namespace EMProgram.Tests
{
    /// <summary>The EM's install extension (003 with 004), as the setup engine calls it.</summary>
    public class InstallExtensionTests
    {
        [Fact]
        public void TheUpgradeMigratesAVersion7DatabaseThatThenLoads()
        {
            string file = EmState.NewDbFile();
            var doc = XDocument.Load(file);
            var ns = doc.Root.Name.Namespace;
            // Setting the single Version element to 7.5 makes the database read as version 7 to
            // the upgrade under test.
            doc.Descendants(ns + "Version").Single().Value = "7.5";
            int id = 0;
            // Each triple is Name, Level, Value; IDs run 0 to 3 and every row is written with
            // Overriden true, all attached to object 0.
            foreach (var setting in new[] { new[] { "EnableCIMXML", "EnterpriseManager", "true" }, new[] { "CollectionInterval", "EnterpriseManager", "600" },
                                            new[] { "IntervalCount", "EnterpriseManager", "6" }, new[] { "EnableVMDiscovery", "Collector", "false" } })
                doc.Root.Add(new XElement(ns + "CollectorSetting", new XElement(ns + "ID", id++), new XElement(ns + "Object_ID", 0), new XElement(ns + "Name", setting[0]),
                    new XElement(ns + "Level", setting[1]), new XElement(ns + "Value", setting[2]), new XElement(ns + "Overriden", true)));
            // Together with the settings above, this attribute gives a database on which
            // HasCOSPartitionEnabledVmwareTargets reports true, so the false after the upgrade
            // shows the migration changed it.
            doc.Root.Add(new XElement(ns + "TopologyNodeAttribute", new XElement(ns + "ID", 0), new XElement(ns + "TopologyNode_ID", 0),
                new XElement(ns + "Name", "SshUser"), new XElement(ns + "Value", "root"), new XElement(ns + "ClrType", "System.String")));
            doc.Save(file);
            Assert.True(new DataCollector().HasCOSPartitionEnabledVmwareTargets(file));

            // The method is private and static, so it is found with NonPublic and Static flags and
            // invoked with a null target; the log path is the database path with its extension
            // changed to .log.
            typeof(VesInstaller).GetMethod("UpdateDBV7toV8", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { new InstallContext(Path.ChangeExtension(file, ".log"), new string[0]), file });

            Assert.False(new DataCollector().HasCOSPartitionEnabledVmwareTargets(file));
            // Restoring the state from the migrated file also proves it still loads.
            var state = EmState.Restore(file);
            // Both read from the migrated rows (overridden), not defaulted.
            Assert.Equal(new object[] { false, true, 900, true }, new[] { "HardwareSensors", "CollectionInterval" }
                .SelectMany(n => new[] { state.CollectorSettings.Get(n).Value, state.CollectorSettings.Get(n).Overriden }));
            Assert.Equal("8.0", XDocument.Load(file).Descendants(ns + "Version").Single().Value);
            // Searching the raw text shows no element anywhere still mentions IntervalCount.
            Assert.DoesNotContain("IntervalCount", File.ReadAllText(file));
        }

        [Fact]
        public void UpgradeDataNamesTheDatabasePathOfTheOldServicesConfiguration()
        {
            string folder = Path.GetDirectoryName(EmState.NewDbFile());
            // A unique folder beside a fresh database file keeps runs from sharing a product
            // folder.
            string product = Path.Combine(folder, "old-" + System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(product);
            // Collected before the config file exists, giving the baseline checked at the end.
            string empty = new DataCollector().CollectDataForUpgrageStep(product);
            File.WriteAllText(Path.Combine(product, "lorbetiaMCS.exe.config"),
                "<configuration><applicationSettings><lorbetiaMCS.Properties.Settings><setting name=\"DBPath\" serializeAs=\"String\">"
                + "<value>D:\\State\\vemState.db.xml</value></setting></lorbetiaMCS.Properties.Settings></applicationSettings></configuration>");

            // The expected property has a fixed name and methodName; argument0 carries the product
            // folder, and Value carries the DBPath setting read from the config file.
            Assert.Equal("<InstallExtensionData action=\"Upgrade\"><Properties><Property name=\"NWORKSMCS.EXE.CONFIG.DBPATH\" methodName=\"GetCustomDBPath\" argument0=\""
                + product + "\"><Value>D:\\State\\vemState.db.xml</Value></Property></Properties></InstallExtensionData>",
                new DataCollector().CollectDataForUpgrageStep(product));
            Assert.Contains("<Value></Value>", empty);
        }
    }
}
