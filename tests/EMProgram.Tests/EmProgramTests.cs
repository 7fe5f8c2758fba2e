/*
 * Drives the enterprise manager program as a whole through the EmProgram fixture, which xUnit
 * creates once and shares across the tests of this class. Tests reach it in three ways: the
 * mono-service host started as a separate process, client sessions that call data contracts by
 * method name, and collectors talking to the licence server at LicenseServerUri. The working state
 * and the licence are shared, so tests that change the licence put it back, and tests that add
 * targets give them unique names or ports. Some tests undo their registry values or registrations
 * in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Cyleno.EMS.ClientAPI;
using Cyleno.EMS.ClientApi;
using Cyleno.EMS.CollectorManager;
using Cyleno.EMS.Core.Data.Model;
using Cyleno.EMS.Core.Licensing;
using Cyleno.LicenseServer;
using EMCore.Tests;
using Ionic.Zip;
using ixtaNex;
using ixtaNex.LicenseServer;
using LandaRia;
using Xunit;

namespace EMProgram.Tests
{
    /// <summary>
    /// The enterprise manager program: its start, and what it serves from behind the licence
    /// check to its clients (027 sessions) and collectors (025 over the licence server).
    /// </summary>
    public class EmProgramTests : IClassFixture<EmProgram>
    {
        private readonly EmProgram m_em;

        public EmProgramTests(EmProgram em)
        {
            m_em = em;
        }

        private static KeyValuePair<string, object> Arg(string name, object value)
        {
            return new KeyValuePair<string, object>(name, value);
        }

        private static void Call<TContract>(ConnectionSession session, string method, params KeyValuePair<string, object>[] args) where TContract : class, IContract
        {
            // Looks up the static method by name on the session's connector for the contract and
            // invokes it without an instance. The result is discarded.
            session.GetConnector<TContract>().GetStaticMethod(method).Invoke<object>(null, args);
        }

        private static void WaitFor(Func<bool> condition)
        {
            // Polls every 100 ms up to 300 times, about 30 seconds. The final assertion checks
            // once more, so a condition that turns true on the last try still passes.
            for (int i = 0; i < 300 && !condition(); i++)
                Thread.Sleep(100);
            Assert.True(condition(), "timed out");
        }

        private static string NewFolder()
        {
            // Each call returns a new, empty folder under the temp path, used for lock files,
            // working directories and exports.
            string folder = Path.Combine(Path.GetTempPath(), "emprogram-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// The service host as the README starts it (mono-service): the engine loads its
        /// configuration and stops at the licence, which the licence engine here refuses; its log
        /// says so.
        /// </summary>
        [Fact]
        public void TheServicesStartEndsAtTheLicenceCheck()
        {
            // The log is deleted first so that the assertion below sees only what this run wrote.
            string bin = AppDomain.CurrentDomain.BaseDirectory, log = Path.Combine(bin, "Log", "lorbetiaMCS.log");
            File.Delete(log);
            // The -l option gives mono-service its lock file, and a fresh folder keeps that file
            // apart from other runs.
            var start = new ProcessStartInfo("mono-service", "--debug -l:" + Path.Combine(NewFolder(), "lock") + " " + Path.Combine(bin, "lorbetiaMCS.exe"))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            using (var service = Process.Start(start))
            {
                // The service exits on its own when the licence check fails. The 60-second limit
                // bounds the wait, and a non-zero exit code marks the failed start.
                Assert.True(service.WaitForExit(60000));
                Assert.NotEqual(0, service.ExitCode);
            }

            // This is the exact line the engine logs, with the exception's full type name and its
            // message.
            Assert.Contains("*++MG    Initalization FAILED: " + typeof(LicenseException).FullName
                + ": Error occurred while loading the license information.", File.ReadAllText(log));
        }

        [Fact]
        public void AClientGroupsATargetOfTheVCenterWhoseRefreshBringsItsTopology()
        {
            // The port returned here later picks this test's target out of the shared state.
            int port = EmHost.StartVCenter();
            using (var session = m_em.Host.Connect())
            {
                // The group is created first so that AddMonitoringTarget can name it in monGroup.
                Call<MonGroupDataContract>(session, "CreateGroup", Arg("groupName", "Lab"));
                Call<TargetDataContract>(session, "AddMonitoringTarget", Arg("host", "127.0.0.1"), Arg("port", port),
                    Arg("user", "administrator@vsphere.local"), Arg("pswd", "vmware"), Arg("monGroup", "Lab"));

                var target = m_em.Host.State.Targets.Single(t => t.ConnectionSettings.Port == port);
                // Monitoring is turned on and a refresh is forced with no delay, so the topology
                // arrives without waiting for the refresh period.
                m_em.Host.State.TargetManager.MonitoringEnabled = true;
                m_em.Host.State.TargetManager.TryForceTopologyRefreshAfter(0);
                // host-25 appears only once the refresh has merged the vCenter's topology.
                WaitFor(() => target.Topology.TopoElementsTable.ContainsKey("host-25"));

                Assert.Equal(new[] { "host-25", "host-26" }, target.Topology.TopoElementsTable["domain-c20"].Children.Select(h => h.ID).OrderBy(id => id));
                // Elements of the refreshed topology take the target's group, Lab.
                Assert.Equal("Lab", target.Topology.TopoElementsTable["host-25"].MonitoringGroup.Name);
                // Enumerate takes a filter expression. The second query shows that no target in
                // the shared state has the group None.
                var found = session.GetConnector<TargetDataContract>().Enumerate("MonitoringGroup='Lab' and Port=" + port).Single();
                Assert.Equal(new object[] { "127.0.0.1", "vCenter", "administrator@vsphere.local" }, new object[] { found.HostName, found.Platform, found.User });
                Assert.Empty(session.GetConnector<TargetDataContract>().Enumerate("MonitoringGroup='None'"));
            }
        }

        /// <summary>
        /// A collector's licence server assistant registers it; the working state balances a
        /// vCenter's cluster onto it, and its next poll brings the jobs, which the collector writes
        /// into its registry.
        /// </summary>
        [Fact]
        public void ACollectorRegistersAndItsNextPollBringsTheJobOfTheHostsBalancedOntoIt()
        {
            var state = m_em.Host.State;
            // The fixture's licence is distributed so that the hosts balanced below are licensed,
            // which the job's Monitored flag shows.
            state.DistributeLicense(m_em.Host.Licence.ActualLicense);
            var reg = RegistryAccess.getInstance();
            string guid = Guid.NewGuid().ToString(), vc = "vc-" + Guid.NewGuid().ToString("N") + ".lab";
            // The collector reads its settings from the registry: the licence server address and
            // port, a PollingTimeout of 500, and the GUID it registers with. The outer finally
            // removes each of them.
            reg.setString("..", "LicenseServer", "127.0.0.1");
            reg.setInt("..", "LicenseServerPort", m_em.Host.Port);
            reg.setInt("", "PollingTimeout", 500);
            reg.setString("Collector", "CollectorGuid", guid);
            // A fresh working directory, plus the version the collector reports on registration,
            // which is checked below as 8.0.0.
            ixtaNex.Branding.getInstance().setWorkingDirectory(NewFolder());
            Profile.getInstance().version = "8.0.0";
            try
            {
                // Getting the instance starts the assistant, which registers the collector under
                // the GUID above; the collector is looked up right after.
                var assistant = LsAssistant.Instance;
                try
                {
                    var collector = state.Collectors.GetCollector(guid);
                    Assert.Equal(new[] { Profile.getInstance().VEM_fqdn, "8.0.0", "Default Monitoring Group" },
                        new[] { collector.Name, collector.Version, collector.MonitoringGroup.Name });
                    Assert.Equal("Full License", assistant.LicenseType);

                    var target = EmState.NewTarget(vc);
                    // The state stays write-locked while the group, target and balance are set up,
                    // so other threads never read it half done. Acquiring the lock waits up to
                    // 60000.
                    using (state.ReadWriteLock.AcquireWriteLock(60000))
                    {
                        // A group named after this GUID holds only this collector, so the balance
                        // has to place the hosts on it.
                        var group = new MonitoringGroup("Collector " + guid);
                        state.MonitoringGroups.Add(group);
                        state.Save();
                        collector.MonitoringGroup = group;
                        target.MonitoringGroup = group;
                        state.Targets.Add(target);
                        foreach (var el in target.Topology.GetTopologyElements(false))
                            el.MonitoringGroup = group;
                        // Balance places the target's hosts on the group's collector, and the Save
                        // that follows stores the result.
                        state.Balance(target.Topology.GetAllTopologyElements().Where(el => el.GetDataType() == DataType.Host));
                        state.Save();
                    }

                    string vcKey = "Config/VIServers/" + vc;
                    // The collector writes its jobs under Config/VIServers/<vc>. Host esx1.lab
                    // appearing under the cluster key shows a poll has brought the job.
                    WaitFor(() => reg.getKeys(vcKey + "/domain-c7").Contains("esx1.lab"));

                    // Only the datastore container and the cluster get keys. Names are compared in
                    // lower case because their case may differ.
                    Assert.Equal(new[] { "datastorecontainer", "domain-c7" }, reg.getKeys(vcKey).Select(k => k.ToLowerInvariant()).OrderBy(k => k));
                    // LicensedHosts lists the host IDs, each followed by a semicolon.
                    Assert.Equal(new object[] { "VC:api2", "443", "administrator", "host-9;host-10;", 1, collector.Name },
                        new object[] { reg.getString(vcKey, "HostType", null), reg.getString(vcKey, "Port", null), reg.getString(vcKey, "Username", null),
                                       reg.getString(vcKey, "LicensedHosts", null), reg.getInt(vcKey, "Datastores", 0), reg.getString(vcKey, "DatastoreCollector", null) });
                    Assert.Equal(new[] { 1, 1, 1 }, new[] { reg.getInt(vcKey + "/domain-c7", "IsCluster", 0), reg.getInt(vcKey + "/domain-c7", "Collection", 0),
                                                         reg.getInt(vcKey + "/domain-c7/esx1.lab", "Collection", 0) });

                    // A direct poll by GUID returns the cluster's job, picked out by its MOR.
                    var job = Discovering.getByUri(m_em.LicenseServerUri).pollByGUID(guid).OfType<Job>()
                        .Single(j => j.MOR == "domain-c7");
                    // The job ID joins the cluster's MOR type, the target's host and the cluster's
                    // name.
                    Assert.Equal("ClusterComputeResource:" + vc + "/Cluster A", job.Id);
                    Assert.Equal(new[] { "esx1.lab", "esx2.lab" }, job.MonitoringHosts.Objects.Select(o => o.HostName));
                    // The job carries the target's password in plain form, the one the collector
                    // logs on with.
                    Assert.Equal("s3cret!", job.MonitoringHosts.ConnectionSpec.Password);
                    Assert.True(job.Monitored);
                }
                finally
                {
                    // Shutting the assistant down stops its polling before the registry values are
                    // removed.
                    assistant.shutdown();
                }
            }
            finally
            {
                // What the collector wrote from its jobs and settings.
                reg.removeKey("Config/VIServers/" + vc);
                reg.removeKey("Collector/HostCollect/Collections");
                foreach (var setting in new[] { "MonitoringGroup", "CollectionInterval", "EnableVMDiscovery", "WorkflowsPerCollector", "HardwareSensors" })
                    reg.removeValue("Collector/GlobalSettings", setting);
                reg.removeValue("Collector", "CollectorGuid");
                reg.removeValue("..", "LicenseServer");
                reg.removeValue("..", "LicenseServerPort");
                reg.removeValue("", "PollingTimeout");
            }
        }

        /// <summary>
        /// A new collector joins the default group; a poll tells it to update its settings once
        /// they changed since its last poll; an unregistered collector's poll is refused.
        /// </summary>
        [Fact]
        public void PollsTellACollectorOfChangedSettingsAndRefuseAnUnknownOne()
        {
            ILicenseServer ls = Discovering.getByUri(m_em.LicenseServerUri);
            string guid = Guid.NewGuid().ToString();
            // Registering directly on the licence server puts the collector in the default group
            // of the shared state.
            ls.register("Collector", "col-" + guid, "8.0.0", NewFolder(), guid);
            var collector = m_em.Host.State.Collectors.GetCollector(guid);
            Assert.Equal("Default Monitoring Group", collector.MonitoringGroup.Name);

            // A freshly registered collector gets nothing on its first poll.
            Assert.Empty(ls.pollByGUID(guid));
            collector.CollectorSettings.Set("CollectionInterval", 1200, true);
            // Overriding a setting makes the next poll return a single UPDATE_COLLECTOR_SETTINGS
            // command. The poll after that is empty again, so each change is reported once.
            var command = Assert.IsType<Command>(Assert.Single(ls.pollByGUID(guid)));
            Assert.Equal(CommandCode.UPDATE_COLLECTOR_SETTINGS, command.Code);
            Assert.Empty(ls.pollByGUID(guid));
            // The default options still show 900 for CollectionInterval, because the 1200 override
            // belongs to this collector alone.
            Assert.Contains(ls.getDefaultCollectorOptions(), o => o.Name == "CollectionInterval" && o.Value == "900");

            ls.unregisterByGUID(guid);
            Assert.Null(m_em.Host.State.Collectors.FindCollector(guid));
            // After unregistering, a poll throws an LsException whose message contains the GUID.
            Assert.Contains(guid, Assert.Throws<LsException>(() => ls.pollByGUID(guid)).Message);
        }

        /// <summary>
        /// The licence fields come from the EM's licence; an expired one is refused with the
        /// collector's exception for its type.
        /// </summary>
        [Fact]
        public void LicenceFieldsAnswerFromTheEmsLicenceAndAnExpiredLicenceIsRefused()
        {
            ILicenseServer ls = Discovering.getByUri(m_em.LicenseServerUri);
            // The fixture's licence is kept so that the finally block can restore it for the other
            // tests.
            var licence = m_em.Host.Licence.ActualLicense;
            try
            {
                // An expiry 20.5 days ahead reads as "20" days left, with the fraction dropped.
                m_em.Host.Licence.DistributeLicense(TestLicense.Create(8, 4, "Enterprise", DateTime.Now.AddDays(20.5)));
                Assert.Equal(new[] { "FFFFFF", "Enterprise", "Full License", "20" },
                    new[] { "Capabilities", "ShortMessage", "License Type", "DaysLeft" }.Select(f => ls.getLicenseField("Collector", f)));

                // Expired by one day, this licence throws ExpirationDateElapsedException. The same
                // date on an Evaluation License throws EvaliationFinishedException instead.
                m_em.Host.Licence.DistributeLicense(TestLicense.Create(8, 4, "Enterprise", DateTime.Now.AddDays(-1)));
                Assert.Equal("The licence has expired.", Assert.Throws<ExpirationDateElapsedException>(() => ls.getLicenseField("Collector", "DaysLeft")).Message);

                m_em.Host.Licence.DistributeLicense(TestLicense.Create(8, 4, "Enterprise", DateTime.Now.AddDays(-1), "Evaluation License"));
                Assert.Throws<EvaliationFinishedException>(() => ls.getLicenseField("Collector", "Capabilities"));

                // With no licence distributed, any field request throws an LsException.
                m_em.Host.Licence.DistributeLicense(null);
                Assert.Equal("No licence is installed.", Assert.Throws<LsException>(() => ls.getLicenseField("Collector", "Capabilities")).Message);
            }
            finally
            {
                m_em.Host.Licence.DistributeLicense(licence);
            }
        }

        /// <summary>The collector's folders by the names it writes them (023, 025): its trace is Log/LandaRia.log.</summary>
        [Fact]
        public void ExportLogsZipsTheCollectorsLogFolders()
        {
            string installDir = NewFolder(), guid = Guid.NewGuid().ToString();
            Directory.CreateDirectory(Path.Combine(installDir, "Log"));
            // A log file in the collector's install folder gives the export something to archive.
            File.WriteAllText(Path.Combine(installDir, "Log", "LandaRia.log"), "started");
            // The collector is registered through the collectors manager directly, and the export
            // finds it by this GUID.
            m_em.Collectors.register("exporter", "8.0.0", installDir, guid, string.Empty);
            try
            {
                // The client in an application domain of its own, so the job and its file come
                // to it through remoting proxies as to the web console.
                var domain = AppDomain.CreateDomain("client", null, AppDomain.CurrentDomain.SetupInformation);
                try
                {
                    // LogExportClient derives from MarshalByRefObject, so the returned object is a
                    // proxy and Export runs in the other domain.
                    var client = (LogExportClient)domain.CreateInstanceAndUnwrap(typeof(LogExportClient).Assembly.FullName, typeof(LogExportClient).FullName);
                    // The archive entry's name ends with the collector's name, its Log folder and
                    // the file.
                    using (var archive = ZipFile.Read(client.Export(m_em.Host.Port, guid, NewFolder())))
                        Assert.Contains(archive.Entries, e => e.FileName.EndsWith("exporter/Log/LandaRia.log"));
                }
                finally
                {
                    // Unloading in finally frees the client domain whether or not the assertion
                    // passed.
                    AppDomain.Unload(domain);
                }
            }
            finally
            {
                // Unregistering removes this collector from the shared fixture before the other
                // tests run.
                m_em.Collectors.unregister(guid);
            }
        }

        // A host's SSH account as a client sets it through the client API reaches the host's
        // collector in its job.
        [Fact]
        public void AnSshUserSetWithoutPasswordKeepsThePasswordTheCollectorLogsOnWith()
        {
            var state = m_em.Host.State;
            var ls = Discovering.getByUri(m_em.LicenseServerUri);
            string guid = Guid.NewGuid().ToString(), vc = "vc-" + Guid.NewGuid().ToString("N") + ".lab";
            // The fixture's licence is distributed so that the hosts balanced below are licensed.
            state.DistributeLicense(m_em.Host.Licence.ActualLicense);
            ls.register("Collector", "col-" + guid, "8.0.0", Path.GetTempPath(), guid);
            var target = EmState.NewTarget(vc);
            // The state is write-locked while the group, target and balance are set up.
            using (state.ReadWriteLock.AcquireWriteLock(60000))
            {
                var group = new MonitoringGroup("Ssh " + guid);
                state.MonitoringGroups.Add(group);
                state.Save();
                state.Collectors.GetCollector(guid).MonitoringGroup = group;
                target.MonitoringGroup = group;
                state.Targets.Add(target);
                foreach (var el in target.Topology.GetTopologyElements(false))
                    el.MonitoringGroup = group;
                state.Balance(target.Topology.GetAllTopologyElements().Where(el => el.GetDataType() == DataType.Host));
                state.Save();
            }

            using (var session = m_em.Host.Connect())
            {
                var connector = session.GetConnector<TopologyElementDataContract>();
                // The element is found by a filter on target and element ID, then wrapped to get
                // the instance the method is invoked on.
                var host = new TopologyElementWrapper(session, connector.Enumerate("TargetId='" + vc + "' and ElementId='host-9'").Single()).DataInstance;
                // SetHostSshSettings is an instance method, found by name among the provider's
                // instance methods.
                var setSsh = connector.ProviderInstanceMethods().Single(m => m.Name == "SetHostSshSettings");
                setSsh.Invoke(host, Arg("user", "root"), Arg("password", "ssh-s3cret"), Arg("port", 22));
                // The second call changes the user and passes a null password. The job then shows
                // the new user with the first password kept.
                setSsh.Invoke(host, Arg("user", "admin"), Arg("password", null), Arg("port", 22));
            }

            // This poll returns the job for cluster domain-c7, carrying host-9's SSH settings as
            // the client last set them.
            var job = ls.pollByGUID(guid).OfType<Job>().Single(j => j.MOR == "domain-c7");
            var ssh = job.MonitoringHosts.Objects.Single(o => o.Ref == "host-9").SshConnectionSpec;
            Assert.Equal(new[] { "admin", "ssh-s3cret" }, new[] { ssh.Username, ssh.Password });
        }
    }

    /// <summary>The web console's part: exports the logs of a collector into a folder.</summary>
    public sealed class LogExportClient : MarshalByRefObject
    {
        public string Export(int port, string collectorGuid, string folder)
        {
            // The session identifies itself with EmHost.WebUiClient as its client ID.
            using (var session = new VemClientSession("127.0.0.1", port) { ClientUUId = EmHost.WebUiClient })
            {
                session.Connect();
                var worker = new ExportLogWorker(session);
                worker.AddCollector(collectorGuid);
                // Joining the folder with the name ExportTo returns gives the path the test opens
                // as a zip archive.
                return Path.Combine(folder, worker.ExportTo(folder));
            }
        }
    }
}
