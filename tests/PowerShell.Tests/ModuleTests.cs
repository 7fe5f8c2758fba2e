/*
 * Runs the PowerShell module's cmdlets through a Runner session against the EM fixture and checks
 * the returned objects, the EM's state and the session's Errors. Each test opens its own shell,
 * which Start-VEShellClient usually connects. The class fixture is a single instance shared by
 * every test here, so groups, settings, targets and licence changes made by one test remain for
 * the others. That is why the tests use distinct target names and restore the licence in a finally
 * block.
 */
using System;
using System.IO;
using System.Linq;
using Host = Cyleno.EMS.Core.Data.Model.Host;
using Cyleno.Psves;
using EMCore.Tests;
using Xunit;

namespace PowerShell.Tests
{
    /// <summary>
    /// The module's cmdlets run through the engine stand-in's runner against the EM's client API.
    /// </summary>
    public class ModuleTests : IClassFixture<EmFixture>
    {
        private readonly EmFixture m_em;

        public ModuleTests(EmFixture em)
        {
            m_em = em;
        }

        /// <summary>
        /// Reads a public property by reflection, for result objects whose type the test does not
        /// name; a missing property ends in a NullReferenceException.
        /// </summary>
        private static object Property(object value, string name)
        {
            return value.GetType().GetProperty(name).GetValue(value, null);
        }

        [Fact]
        public void NewConnectionIsOpenedAndClosed()
        {
            var shell = m_em.Shell(false);

            // New-VEConnection's output is piped into Connect-VE, and the single connection object
            // that comes back must already be open.
            var connection = (VesConnection)shell.Invoke("New-VEConnection -ComputerName 127.0.0.1 -Port " + m_em.Em.Port + " | Connect-VE").Single();
            Assert.Equal(ConnectionStatus.Open, connection.State);
            shell.SetVariable("connection", connection);
            // Passing the connection through a session variable lets Disconnect-VE act on the same
            // object whose State is checked afterwards.
            shell.Invoke("Disconnect-VE $connection");

            Assert.Equal(ConnectionStatus.Closed, connection.State);
            Assert.Empty(shell.Errors);
        }

        [Fact]
        public void MonitoringGroupIsAddedRenamedListedAndRemoved()
        {
            var shell = m_em.Shell();

            // Alpha is added and renamed within one call; the wildcard list B*,Default* must then
            // match only Beta and the default group.
            var groups = shell.Invoke("Add-MonitoringGroup Alpha; Rename-MonitoringGroup Alpha Beta; Get-MonitoringGroup B*,Default*").Cast<MonitoringGroup>().ToList();
            Assert.Equal(new[] { "Beta", "Default Monitoring Group" }, groups.Select(g => g.ToString()).OrderBy(n => n));
            // The fixture registered its collector in the default group, so that group's only
            // collector must carry the fixture collector's GUID.
            Assert.Equal(m_em.Collector.Guid, groups.Single(g => g.ToString() != "Beta").Collectors.Single().ToString());

            // After removal neither the old nor the new name matches anything, and unmatched names
            // write no error.
            Assert.Empty(shell.Invoke("Remove-MonitoringGroup Beta; Get-MonitoringGroup Alpha,Beta"));
            Assert.Empty(shell.Errors);
        }

        [Fact]
        public void SettingIsSetAndAValueItsPatternRefusesIsNot()
        {
            var shell = m_em.Shell();

            // -ValueOnly returns the bare value, here the integer 600.
            Assert.Equal(new object[] { 600 }, shell.Invoke("Set-VESettings TargetRefreshPeriod 600; Get-VESettings TargetRefresh* -ValueOnly"));
            Assert.Empty(shell.Errors);

            // A non-numeric value is refused with ClApi_PropertyInvalidData while the earlier 600
            // stays, and the Get later in the same line still runs.
            Assert.Equal(new object[] { 600 }, shell.Invoke("Set-VESettings TargetRefreshPeriod often; Get-VESettings TargetRefreshPeriod -ValueOnly"));
            Assert.Equal("ClApi_PropertyInvalidData", shell.Errors.Single().FullyQualifiedErrorId);
        }

        [Fact]
        public void VMwareServerIsAddedListedTestedAndMonitored()
        {
            var shell = m_em.Shell();

            // -DisableMonitoring adds the server with its topology nodes left disabled, which the
            // Topology check below confirms.
            var added = (AddVMwareServer.Result)shell.Invoke("Add-VMwareServer 127.0.0.1 -Port " + m_em.VCenterPort + " -Credential $vcenterUser -DisableMonitoring").Single();
            Assert.Equal(AddVMwareServer.Result.StatusAddSuccess, added.Status);

            var server = (VMwareServer)shell.Invoke("Get-VMwareServer 127.0.0.1").Single();
            Assert.Equal(new[] { 1, 2 }, new[] { server.SummaryInfo.Clusters, server.SummaryInfo.Hosts });
            Assert.DoesNotContain(server.Topology, node => node.Data.Enabled);

            // -Quiet still yields one object, and Property reads its Connected and Server values
            // without naming its type.
            var test = shell.Invoke("Test-VMwareServerConnection 127.0.0.1 -Quiet").Single();
            Assert.Equal(new object[] { true, "127.0.0.1" }, new[] { Property(test, "Connected"), Property(test, "Server") });

            // Only SelectedTopologyNode entries are kept from Enable-Monitoring's output, and
            // their paths must be the two hosts under Cluster01.
            var selected = shell.Invoke("Get-VMwareServer 127.0.0.1 | Enable-Monitoring -Force").OfType<SelectedTopologyNode>();
            Assert.Equal(new[] { "Cluster01/esx01.lab.local", "Cluster01/esx02.lab.local" }, selected.Select(n => n.Path).OrderBy(p => p));
            // The server is fetched again so that the check reads the topology after enabling.
            server = (VMwareServer)shell.Invoke("Get-VMwareServer 127.0.0.1").Single();
            Assert.All(server.Topology.Where(node => node.Data.Type == "Host"), node => Assert.True(node.Data.Enabled));
            Assert.Empty(shell.Errors);
        }

        [Fact]
        public void TopologyTreeIsDrawn()
        {
            var target = EmState.NewTarget("vc.lab");
            target.MonitoringGroup = m_em.Em.State.MonitoringGroups.DefaultMonitoringGroup;
            using (m_em.Em.State.ReadWriteLock.AcquireWriteLock(60000))
            {
                m_em.Em.State.Targets.Add(target);
                ((Host)target.Topology.TopoElementsTable["host-9"]).Collector = m_em.Collector;
            }
            var shell = m_em.Shell();

            var tree = (FormattedTopology)shell.Invoke("Get-VMwareServer vc.lab | Out-TopologyTree").Single();

            // Hosts are indented under their cluster, and the box marks monitoring; the only
            // marked node is expected to be the host that was given a collector.
            Assert.Equal(new[] { "vc.lab", "└─[ ] Cluster A", "  ├─[X] esx1.lab", "  └─[ ] esx2.lab" }, tree.Select(line => line.ToString()));
            Assert.Empty(shell.Errors);
        }

        [Fact]
        public void MonitoringStaysOnTheHostsOfAnExcludedCluster()
        {
            var target = EmState.NewTarget("vc-exclude.lab");
            target.MonitoringGroup = m_em.Em.State.MonitoringGroups.DefaultMonitoringGroup;
            // The host is held directly so the check after the cmdlet can see whether it kept its
            // collector.
            var host = (Host)target.Topology.TopoElementsTable["host-9"];
            using (m_em.Em.State.ReadWriteLock.AcquireWriteLock(60000))
            {
                m_em.Em.State.Targets.Add(target);
                host.Collector = m_em.Collector;
            }
            var shell = m_em.Shell();

            // Excluding the cluster leaves nothing selected for disabling, so no
            // SelectedTopologyNode comes out and the host keeps its collector.
            Assert.Empty(shell.Invoke("Get-VMwareServer vc-exclude.lab | Disable-Monitoring -Exclude 'Cluster A' -Force").OfType<SelectedTopologyNode>());
            Assert.Same(m_em.Collector, host.Collector);
            Assert.Empty(shell.Errors);
        }

        [Fact]
        public void CollectorIsListedAndItsTopologyRebuilt()
        {
            var shell = m_em.Shell();

            // With -SelectByName, collector* must match exactly one collector, the fixture's.
            var collector = (Collector)shell.Invoke("Get-Collector collector* -SelectByName").Single();
            Assert.Equal(m_em.Collector.Guid, collector.GetData().Guid);
            Assert.InRange(collector.MonitoringLoadPercentage, 0, 100);

            // Get-Collector with no filter pipes its collectors to Invoke-RebuildTopology, and a
            // single task must come back, for collector01.
            var task = (RebuildTopologyTask)shell.Invoke("Get-Collector | Invoke-RebuildTopology").Single();
            Assert.Equal(new object[] { RebuildTopologyTaskStatus.Sucsess, "collector01" }, new object[] { task.Status, task.Collector });
            Assert.Empty(shell.Errors);
        }

        /// <summary>The licence is read and shown with its fields, as the module's format data lists them.</summary>
        [Fact]
        public void LicenseIsShownWithItsFields()
        {
            var shell = m_em.Shell();
            var shown = new StringWriter();

            shell.Format(shell.Invoke("Get-License"), shown);

            // Formatted output is split at the first ' : ' of each line only, so a value
            // containing that separator stays whole; lines without it are dropped.
            var fields = shown.ToString().Split('\n').Select(line => line.Split(new[] { " : " }, 2, StringSplitOptions.None)).Where(f => f.Length == 2)
                .ToDictionary(f => f[0].Trim(), f => f[1].Trim());
            // The 8 matches the first argument of the fixture's TestLicense.Create(8, 4).
            Assert.Equal(new[] { "EnterprisePlus", "8", "Test Company" }, new[] { fields["Edition"], fields["CpuNumber"], fields["Company"] });
        }

        [Fact]
        public void ModuleIsRefusedUnderAnEnterpriseLicence()
        {
            var shell = m_em.Shell(false);
            // The current licence is kept so the finally block can hand it back, because the
            // shared fixture must end with Enterprise Plus for the other tests.
            var enterprisePlus = m_em.Em.Licence.ActualLicense;
            m_em.Em.Licence.DistributeLicense(TestLicense.Create(8, 4, "Enterprise"));
            try
            {
                // The unconnected shell reaches the EM through -VESServer. Under the Enterprise
                // licence the call returns nothing and writes a ClientVerificationFailed error
                // rather than throwing.
                Assert.Empty(shell.Invoke("Get-MonitoringGroup -VESServer @{ ComputerName = '127.0.0.1'; Port = " + m_em.Em.Port + " }"));
            }
            finally
            {
                m_em.Em.Licence.DistributeLicense(enterprisePlus);
            }
            Assert.Equal("ClientVerificationFailed", shell.Errors.Single().FullyQualifiedErrorId);
        }
    }
}
