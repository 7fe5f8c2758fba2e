/*
 * Exercises the management pack installer against the management group that a local Data folder
 * describes. The static constructor points OPSMGR_DATA at that folder before the first test runs,
 * so every ManagementGroup opened by the tests or the installer reads from it. Tests build install
 * scopes from pack files in Data/Packs, verify and install them, and check the verification
 * results, import order, progress events and the packs then present in the group. The last test
 * reads resource pools with their members and the servers they hold.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Cyleno.MPInstallLib;
using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.Configuration;
using Xunit;

namespace ManagementPack.Tests
{
    /// <summary>
    /// 012 against the stand-in's management group of Data/localhost.xml.
    /// </summary>
    public class ManagementPackInstallTests
    {
        const string Server = "localhost";
        static readonly string DataFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data");

        static ManagementPackInstallTests()
        {
            Environment.SetEnvironmentVariable("OPSMGR_DATA", DataFolder);
        }

        /// <summary>
        /// Maps bare file names to full paths under Data/Packs, keeping the given order.
        /// </summary>
        static List<string> Packs(params string[] files)
        {
            return files.Select(f => Path.Combine(DataFolder, "Packs", f)).ToList();
        }

        [Fact]
        public void VerifyReportsMissingDependencyAndNewerInstalledVersionAndBlocksInstall()
        {
            using (var installer = new ScomManagementPackInstaller(Server))
            {
                // Two paths that differ only in letter case count as the same pack, and the scope
                // is rejected with ArgumentException as it is created, before any verification.
                Assert.Throws<ArgumentException>(() => installer.CreateInstallScope(Packs("Test.Installed.xml", "TEST.INSTALLED.XML")));

                // Test.Unresolved needs an absent pack, while the group already holds a newer
                // Test.Installed, as the asserts below check.
                var scope = installer.CreateInstallScope(Packs("Test.Unresolved.xml", "Test.Installed.xml"));
                var results = scope.Verify();

                // Exactly two results, one per problem; the missing dependency comes back as a
                // typed UnresolvedManagementPackDependency exposing the absent pack's identity.
                Assert.Equal(2, results.Count);
                var newer = results.Single(r => r.Code == "ManagementPackWithGreaterVersionInstalled");
                Assert.Equal("Test.Installed", newer.Source.SystemName);
                var missing = Assert.IsType<UnresolvedManagementPackDependency>(results.Single(r => r.Code == "UnresolvedManagementPackDependency"));
                Assert.Equal("Test.Unresolved", missing.Source.SystemName);
                Assert.Equal("Test.Absent", missing.DependencyIdentity.SystemName);

                // Install refuses to run after verification found problems, and the query that
                // follows shows none of the scope was imported.
                Assert.Throws<InstallVerificationFailedException>(() => scope.Install());
                Assert.Empty(new ManagementGroup(Server).ManagementPacks.GetManagementPacks(new ManagementPackCriteria("Name = 'Test.Unresolved'")));
            }
        }

        [Fact]
        public void VerifyReportsCyclicDependency()
        {
            using (var installer = new ScomManagementPackInstaller(Server))
            {
                // Two packs referencing each other yield a single cyclic dependency result, not
                // one per pack.
                var result = Assert.Single(installer.CreateInstallScope(Packs("Test.CycleA.xml", "Test.CycleB.xml")).Verify());
                Assert.Equal("CyclicDependencyDetected", result.Code);
            }
        }

        [Fact]
        public void InstallImportsPacksAfterTheirReferencesAndRaisesProgress()
        {
            var steps = new List<string>();
            using (var installer = new ScomManagementPackInstaller(Server))
            {
                // The application pack is given first and mixes .mpb with .xml, yet the scope
                // enumerates the library first, putting each reference ahead of the pack that uses
                // it.
                var scope = installer.CreateInstallScope(Packs("Test.Application.mpb", "Test.Library.xml"));
                Assert.Empty(scope.Verify());
                Assert.Equal(new[] { "Test.Library", "Test.Application" }, scope.Select(mp => mp.Identity.SystemName));

                // Subscribed after Verify and before Install; each event is recorded as step and
                // pack name.
                scope.InstallProgressChanged += (sender, e) => steps.Add(e.InstallStep + " " + e.ManagementPack.SystemName);
                scope.Install();

                // After the import every pack in the scope reports the same version installed,
                // since the group now holds exactly the version just imported.
                Assert.All(scope, mp => Assert.Equal(InstallMPStatus.SAME_VERSION_INSTALED, mp.Status));
            }
            // Checked after the installer is disposed: a Begin and End pair per pack, in import
            // order, never interleaved.
            Assert.Equal(new[] { "BeginInstall Test.Library", "EndInstall Test.Library", "BeginInstall Test.Application", "EndInstall Test.Application" }, steps);
            // The two enum members share one value, so a handler testing for either sees the same
            // step.
            Assert.Equal(ManagementPackInstallStep.EndInstall, ManagementPackInstallStep.MPImportCompleted);

            var installed = new ManagementGroup(Server).ManagementPacks.GetManagementPacks(new ManagementPackCriteria("Name IN ('Test.Library', 'Test.Application')"));
            // Sorted by name so the check does not depend on the order the query returns.
            Assert.Equal(new[] { "Test.Application", "Test.Library" }, installed.Select(mp => mp.Name).OrderBy(n => n));
        }

        [Fact]
        public void ResourcePoolsListTheirMembersAndTheServersTheyHold()
        {
            // Opened on the machine name rather than Server; the order of pools and of members is
            // asserted as read.
            var pools = ResourcePoolProjection.Read(new ManagementGroup(Environment.MachineName)).ToList();

            Assert.Equal(new[] { "All Servers", "VES Pool" }, pools.Select(p => p.Name));
            Assert.Equal(new[] { "ms1", "ms2" }, pools[0].Members);
            // Each pool holds exactly one server here: ves1, with host principal name
            // ms1.test.local, in VES Pool, and ves2 in All Servers.
            var server = Assert.Single(pools[1].GetContainedZentaRiaServers());
            Assert.Equal("ms1.test.local", server.HostPrincipalName);
            Assert.Equal("ves1", server.MonitoringObject.DisplayName);
            Assert.Equal("ves2", Assert.Single(pools[0].GetContainedZentaRiaServers()).MonitoringObject.DisplayName);
        }
    }
}
