/*
 * Tests the EM's client API end to end. Each test opens a session on the shared EmHost fixture,
 * calls contract methods by name through Call, and checks the result. It also checks the state
 * left in the management group, the registry or the vCenter server. The cases are the activity log
 * read from the event log, Hyper-V discovery limited by the licence's sockets, registering a
 * vSphere client plugin, and the EM channel refusing a user outside its group.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Cyleno.EMS.ClientAPI;
using Cyleno.EMS.Core;
using Cyleno.EMS.Core.EventLogProcessing;
using Cyleno.EMS.Core.HealthManagement;
using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.Monitoring;
using Xunit;

namespace EMCore.Tests
{
    /// <summary>
    /// The EM's client API as its clients (web console, PowerShell) call it, through 027's client
    /// session; the EM is started behind its licence check (EmHost).
    /// </summary>
    public class ClientApiServerTests : IClassFixture<EmHost>
    {
        private const string LogName = "Cyleno Virtualization Extensions";
        /// <summary>
        /// xUnit creates one EmHost for the whole class and shares it between the tests, so state
        /// such as alerts and discovered objects carries over from one test to the next.
        /// </summary>
        private readonly EmHost m_host;

        public ClientApiServerTests(EmHost host)
        {
            m_host = host;
        }

        private static KeyValuePair<string, object> Arg(string name, object value)
        {
            return new KeyValuePair<string, object>(name, value);
        }

        /// <summary>
        /// Finds the contract's connector in the session and looks up a static method by name. It
        /// then invokes the method with no instance and the named arguments, casting the result to
        /// T.
        /// </summary>
        private static T Call<TContract, T>(ConnectionSession session, string method, params KeyValuePair<string, object>[] args) where TContract : class, IContract
        {
            return session.GetConnector<TContract>().GetStaticMethod(method).Invoke<T>(null, args);
        }

        [Fact]
        public void ActivityLogReadsTheProductsEventsByTypeAndTime()
        {
            // The registration ProductEventLogInstaller makes (Mono's EventLogInstaller does not install).
            if (!EventLog.SourceExists(LogName))
                EventLog.CreateEventSource(new EventSourceCreationData(LogName, LogName));
            // Taken one second back so the window below includes the two entries written next.
            var from = DateTime.Now.AddSeconds(-1);
            // An entry's message is its arguments joined by ", ", as the assert on "4, 2, 5"
            // shows.
            Log.LicenseExceeded(4, 2, 5).Send();
            Log.Write(EventId.NEW_LICENSE_INSTALLED_SUCCESSFULLY, EventLogEntryType.Information, 8, "2030-01-01", true);

            using (var session = m_host.Connect())
            {
                var warnings = Call<ManagerDataContract, List<ActivityLogEntry>>(session, "GetActivityLog",
                    Arg("filter", new ActivityLogFilter { Warning = true, From = from, To = DateTime.Now.AddMinutes(1) }));
                // A null filter returns every entry, including the information one.
                var all = Call<ManagerDataContract, List<ActivityLogEntry>>(session, "GetActivityLog", Arg("filter", null));
                // The event log lives in the host's own folder, so a window that ends before these
                // writes is empty.
                var before = Call<ManagerDataContract, List<ActivityLogEntry>>(session, "GetActivityLog",
                    Arg("filter", new ActivityLogFilter { Warning = true, Information = true, From = from.AddDays(-1), To = from }));

                Assert.Equal("4, 2, 5", warnings.Single().Message);
                Assert.Equal(EventLogEntryType.Warning, warnings.Single().Type);
                Assert.Contains(all, e => e.Type == EventLogEntryType.Information && e.Message == "8, 2030-01-01, True");
                Assert.Empty(before);
            }
        }

        /// <summary>The objects of a class of a pack, by their "id".</summary>
        private static Dictionary<string, MonitoringObject> Objects(ManagementGroup group, string pack, string className)
        {
            // The pack is looked up by Name, and Single requires exactly one match. Objects are
            // keyed by their "id" property, so two objects with the same id would make
            // ToDictionary throw.
            var managementPack = group.ManagementPacks.GetManagementPacks(new ManagementPackCriteria("Name='" + pack + "'")).Single();
            return group.EntityObjects.GetObjectReader<MonitoringObject>(group.EntityTypes.GetClass(className, managementPack), ObjectQueryOptions.Default)
                .ToDictionary(o => (string)o[null, "id"].Value);
        }

        [Fact]
        public void HyperVDiscoveryLicensesHostsBySocketsAndCommitsTheirWatchers()
        {
            const string Base = "Cyleno.Virt.Extensions.VMware.BaseDiscovery", Library = "Cyleno.Virt.Extensions.HyperV.Library";
            var group = new ManagementGroup("localhost");
            m_host.HyperV.Start(TimeSpan.FromMinutes(1));
            try
            {
                Dictionary<string, MonitoringObject> hostWatchers = null;
                // Polls every 500 ms, at most 120 times (a minute), until three host watchers
                // exist; the asserts then run on whatever was found.
                for (int i = 0; i < 120 && (hostWatchers == null || hostWatchers.Count < 3); i++)
                {
                    Thread.Sleep(500);
                    hostWatchers = Objects(group, Library, "Cyleno.Virt.Extensions.HyperV.VESHostWatcher");
                }

                var stubs = Objects(group, Base, "Cyleno.Virt.Extensions.HyperV.DiscoveryTarget");
                Assert.Equal(new[] { "hv1", "hv2", "hv3" }, stubs.Keys.OrderBy(k => k));
                // No object of the Stub class is left once discovery has run.
                Assert.Empty(Objects(group, Base, "Cyleno.Virt.Extensions.HyperV.Stub"));
                // hv3 (4 sockets) is bound first and takes the licence's 4 Hyper-V sockets.
                Assert.Equal(new object[] { 0x80, 0x80, 0x81 }, stubs.OrderBy(s => s.Key).Select(s => s.Value[null, "State"].Value));
                // Each target stores, in LSig, the signature of the licence the host currently
                // holds.
                Assert.All(stubs.Values, s => Assert.Equal(m_host.Licence.ActualLicense.Signature, s[null, "LSig"].Value));
                // Ordered by FQDN, only the third host has monitoring enabled: the one host the
                // licence let through.
                Assert.Equal(new object[] { false, false, true }, hostWatchers.Values.OrderBy(w => w[null, "FQDN"].Value).Select(w => w[null, "MonitoringEnabled"].Value));
                Assert.Equal("vmm1.lab", Objects(group, Library, "Cyleno.Virt.Extensions.HyperV.VESVMMWatcher").Values.Single()[null, "FQDN"].Value);
                Assert.Equal("HVCluster1", Objects(group, Library, "Cyleno.Virt.Extensions.HyperV.VESClusterWatcher").Values.Single()[null, "FQDN"].Value);
                // AlertLog adds alerts under a lock on this list, so it is read under the same
                // lock.
                lock (m_host.Alerts.Alerts)
                    Assert.Equal(4, m_host.Alerts.Alerts.OfType<HyperVLicenceSocketsExceededAlert>().Last().SocketsRequired);

                using (var session = m_host.Connect())
                {
                    var monitored = session.GetConnector<HyperVServerDataContract>().Enumerate().Where(h => h.Monitored).Select(h => h.Name);
                    Assert.Equal(new[] { "hv3.lab" }, monitored);

                    // Returns one result per server name, in the order given.
                    var results = Call<HyperVServerDataContract, int[]>(session, "SetMonitoringState", Arg("hypervServers", new[] { "hv3", "hv9" }), Arg("enableMonitoring", false));

                    // Monitored (1) to not monitored (2); hv9 is not found (2 << 16).
                    Assert.Equal(new[] { 0x0102, 0x20000 }, results);
                    // After monitoring is turned off, hv3's target state matches the other
                    // unmonitored hosts.
                    Assert.Equal(0x80, Objects(group, Base, "Cyleno.Virt.Extensions.HyperV.DiscoveryTarget")["hv3"][null, "State"].Value);
                }
            }
            finally
            {
                // The discovery is stopped even when an assert fails, so it does not keep running
                // into the other tests on the shared host.
                m_host.HyperV.Stop();
            }
        }

        [Fact]
        public void VSphereClientPluginIsRegisteredAndUnregisteredOnTheVCenter()
        {
            // Starts a vCenter server on a random free port, which the target added below points
            // at.
            int port = EmHost.StartVCenter();
            using (var session = m_host.Connect())
            {
                Call<TargetDataContract, object>(session, "AddMonitoringTarget", Arg("host", "127.0.0.1"), Arg("port", port),
                    Arg("user", "administrator@vsphere.local"), Arg("pswd", "vmware"));
                var server = Arg("vicServer", "127.0.0.1");

                Assert.True(Call<TargetDataContract, bool>(session, "RegisterViClientPlugin", server, Arg("configUrl", "https://em.lab/vic/plugin.xml")));
                Assert.True(Call<TargetDataContract, bool>(session, "IsViClientPluginExist", server));
                // Registering again while the plugin exists returns false.
                Assert.False(Call<TargetDataContract, bool>(session, "RegisterViClientPlugin", server, Arg("configUrl", "https://em.lab/vic/plugin.xml")));
                Assert.True(Call<TargetDataContract, bool>(session, "UnregisterViClientPlugin", server));
                // Once unregistered, the plugin is reported as gone.
                Assert.False(Call<TargetDataContract, bool>(session, "IsViClientPluginExist", server));
            }
        }

        /// <summary>
        /// The EM's own channel (RemotingManager, port from the registry) lets in only members of
        /// the group "Cyleno Virtualization Extensions Users"; the test's user is not one, so the
        /// server's guard drops the call (on Mono the connection is closed).
        /// </summary>
        [Fact]
        public void TheEmsChannelRefusesAUserOutsideTheProductsUsersGroup()
        {
            int port = new Random().Next(10000, 32767);
            // The port is written to the registry before RemotingManager.Instance is read, so the
            // channel it serves listens on that port. The value is removed again in finally.
            using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(Branding.Instance.RegPath))
                key.SetValue("Port", port);
            try
            {
                Assert.NotNull(RemotingManager.Instance);
            }
            finally
            {
                using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(Branding.Instance.RegPath))
                    key.DeleteValue("Port");
            }
            var session = new VemClientSession("127.0.0.1", port) { ClientUUId = EmHost.WebUiClient };

            // Record.Exception captures the failure of Connect instead of ending the test, so the
            // session's state can still be checked afterwards.
            Assert.IsType<System.Runtime.Remoting.RemotingException>(Record.Exception(() => session.Connect()));
            Assert.Equal(SessionState.Disconnected, session.State);
        }
    }
}
