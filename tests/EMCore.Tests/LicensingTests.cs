/*
 * Checks the licence side of the core. The licence engine rejects loading a licence from the
 * registry and installing one to it. A working state hands a test licence out to its monitored
 * hosts by their CPU sockets, and raises a health alert when the hosts need more sockets than the
 * licence grants.
 */
using System.Linq;
using Cyleno.EMS.Core;
using Cyleno.EMS.Core.Data.Model;
using Cyleno.EMS.Core.HealthManagement;
using Cyleno.EMS.Core.Licensing;
using Xunit;

namespace EMCore.Tests
{
    public class LicensingTests
    {
        [Fact]
        public void TheLicenceEngineRefusesToLoadOrInstallALicence()
        {
            // Both calls throw, so the licence tests here build their licences with TestLicense
            // instead of reading them from the registry.
            Assert.Throws<LicenseException>(() => LicenseManager.Instance.LoadFromRegistry());
            Assert.Throws<LicenseException>(() => LicenseManager.Instance.InstallToRegistry(new byte[] { 1, 2, 3 }));
        }

        [Fact]
        public void LicenceMapGrantsTheSocketsOfMonitoredHostsUpToTheLicence()
        {
            var state = EmState.Restore(EmState.NewDbFile());
            var alerts = new AlertLog();
            state.HealthReporter = alerts;
            var collector = new Collector("collector-1", "guid-1", true, "6.0", "/opt/c") { MonitoringGroup = state.MonitoringGroups.DefaultMonitoringGroup };
            state.Collectors.Add(collector);
            var target = EmState.NewTarget("vc5.lab");
            var cluster = target.Topology.TopoElementsTable["domain-c7"];
            // This third host has 3 sockets, so the three hosts need 2 + 0 + 3 = 5 sockets against
            // a licence of 4.
            cluster.CreateHost("host-11", "esx3.lab").Attributes.Add("NumCpuPackages", 3);
            var hosts = target.Topology.GetAllTopologyElements().OfType<Host>().ToDictionary(h => h.ID);
            state.Targets.Add(target);
            foreach (var host in hosts.Values)
                host.Collector = collector;

            // host-9 takes 2 of the 4 sockets, host-10 has none; host-11 needs 3 more.
            state.DistributeLicense(TestLicense.Create(4, 0));

            var map = state.GetLicenseMap();
            Assert.True(map.CheckLicenseGranted(hosts["host-9"]));
            Assert.True(map.CheckLicenseGranted(hosts["host-10"]));
            Assert.False(map.CheckLicenseGranted(hosts["host-11"]));
            var exceeded = alerts.Alerts.OfType<LicenceHealthSocketsExceededAlert>().Single();
            // The alert reports the licence size, the sockets already allocated when host-11 was
            // refused (2 + 3 would be 5 > 4), and the total the hosts require.
            Assert.Equal(new[] { 4, 2, 5 }, new[] { exceeded.LicSocketsNumber, exceeded.LicSocketsAllocated, exceeded.SocketsRequired });

            // Removing host-9 frees its 2 sockets, leaving all 4 free. That is enough for
            // host-11's 3 once UpdateStatus reconsiders it.
            Assert.True(map.RemoveEntry(hosts["host-9"]));
            map.UpdateStatus(hosts["host-11"]);
            Assert.True(map.CheckLicenseGranted(hosts["host-11"]));
        }
    }
}
