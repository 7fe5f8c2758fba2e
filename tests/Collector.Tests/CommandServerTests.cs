/*
 * Drives the collector's command server from a separate brateZo process and checks each command's
 * exit code and output. Each test connects a VimClient and gives its target, its type id and the
 * topology built from it to the command server singleton. It then starts the server, runs, and
 * stops the server before disconnecting the client. The same client then reads the vCenter state
 * to confirm what each command changed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using ixtaNex;
using ixtaNex.Collectors;
using LandaRia;
using VimApi60;
using Xunit;

namespace Collector.Tests
{
    // The collector's command server with the topology and shared session of a collector, driven
    // by brateZo (002) run as a program.
    public class CommandServerTests
    {
        static int BrateZo(string args, out string output)
        {
            // Runs brateZo.exe from StandIn.Dir under mono, with all arguments in one string.
            ProcessStartInfo start = new ProcessStartInfo("mono", Path.Combine(StandIn.Dir, "brateZo.exe") + " " + args)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using (Process process = Process.Start(start))
            {
                // Standard output is read to the end before waiting, so the child cannot block on
                // a full output pipe; the wait is capped at 60 seconds.
                output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(60000), "brateZo did not finish");
                // In these tests, 0 means success and 5 means the command failed.
                return process.ExitCode;
            }
        }

        static void WithCommandServer(Action<StandIn, VimClient> run)
        {
            // This overload creates its own StandIn and disposes it after the run.
            using (StandIn standIn = new StandIn())
                WithCommandServer(standIn.Target, client => run(standIn, client));
        }

        static void WithCommandServer(Target target, Action<VimClient> run)
        {
            VimClient client = new VimClient();
            client.connect(target);
            ixtaNex.CmdServer.CmdServer server = ixtaNex.CmdServer.CmdServer.getInstance();
            try
            {
                server.assignTarget(target, client.typeId);
                // The topology is built from the connected client before the server starts, so
                // commands can resolve their service ids.
                server.assignTopology(VimUtil.buildTopology(client, true, ""));
                server.startServer();
                run(client);
            }
            finally
            {
                // The server stops before the client disconnects, even if the run throws.
                server.stopServer();
                client.disconnect();
            }
        }

        [Fact]
        public void PowerOffVmFromBrateZoPowersTheVmOffAndAnUnknownVmFails()
        {
            WithCommandServer((standIn, client) =>
            {
                ManagedObjectReference vm = VimClient.createMOR("VirtualMachine", "vm-31");
                Assert.Equal(VirtualMachinePowerState.poweredOn, client.getObjectProperty(vm, "runtime.powerState"));

                string output;
                // Both "VMSPI:vm-31" and the plain "vm-31" below resolve to the same VM.
                Assert.Equal(0, BrateZo("powerOffVM VMSPI:vm-31", out output));
                Assert.Contains("powerOffVM task beginning...", output);
                Assert.Contains("Command successful", output);
                Assert.Equal(VirtualMachinePowerState.poweredOff, client.getObjectProperty(vm, "runtime.powerState"));

                // The task fails on the server: the VM is off already.
                Assert.Equal(5, BrateZo("powerOffVM vm-31", out output));
                Assert.Contains("Command failed, The attempted operation cannot be performed in the current state (poweredOff).", output);

                // An unknown id fails in findServiceId before any task starts, with the same exit
                // code 5.
                Assert.Equal(5, BrateZo("powerOffVM vm-999", out output));
                Assert.Contains("Command failed, findServiceId: Unknown serviceId 'vm-999'.", output);
            });
        }

        // A vApp command finds the vApp's target among the collector's targets and powers the
        // vApp's VMs on through a task, as a VM command does.
        [Fact]
        public void PowerOnVAppFromBrateZoPowersTheVAppsVmsOn()
        {
            // The target is registered first so that the command server can find the vApp's target
            // among the collector's targets.
            using (ServiceTarget target = new ServiceTarget("inventory.xml", HostType.VC, "VC:api6", "collector@vsphere.local",
                "ClusterComputeResource:domain-c20", new[] { "/Lab/host/Cluster01/localhost" }, new[] { "host-25" }))
            {
                WithCommandServer(target.Target, client =>
                {
                    string output;
                    Assert.Equal(0, BrateZo("powerOnvApp resgroup-v40", out output));
                    Assert.Contains("Command successful", output);
                    Assert.Equal(VirtualMachinePowerState.poweredOn, client.getObjectProperty(VimClient.createMOR("VirtualMachine", "vm-41"), "runtime.powerState"));
                });
            }
        }

        [Fact]
        public void HostMaintenanceModeBlocksMigrationToTheHost()
        {
            WithCommandServer((standIn, client) =>
            {
                string output;
                Assert.Equal(0, BrateZo("enterMaintenanceMode host-25", out output));
                Assert.Equal(true, client.getObjectProperty(VimClient.createMOR("HostSystem", "host-25"), "summary.runtime.inMaintenanceMode"));

                // Validation fails with exit code 5 while host-25 is in maintenance mode.
                Assert.Equal(5, BrateZo("validateMigration vm-32 localhost", out output));
                Assert.Contains("db01 validation results below:", output);
                Assert.Contains("- Host localhost is in maintenance mode.", output);

                Assert.Equal(0, BrateZo("exitMaintenanceMode host-25", out output));
                // After leaving maintenance mode the migration succeeds, and host-25's vm list
                // then contains vm-32.
                Assert.Equal(0, BrateZo("migrateVM vm-32 localhost", out output));
                ManagedObjectReference[] vms = (ManagedObjectReference[])client.getObjectProperty(VimClient.createMOR("HostSystem", "host-25"), "vm");
                Assert.Contains("vm-32", vms.Select(v => v.Value));
            });
        }

        [Fact]
        public void ScanDatastoreReportsTheFilesNoVmUses()
        {
            WithCommandServer((standIn, client) =>
            {
                string output;
                Assert.Equal(0, BrateZo("scanDatastore datastore-11", out output));
                Assert.Contains("Starting diagnostic scan of Datastore [vmfs01] for unknown/garbage files", output);
                Assert.Contains("[vmfs01] old/orphan.vmdk", output);
                // web01.vmdk belongs to a VM, so the scan does not list it.
                Assert.DoesNotContain("web01.vmdk", output);
                Assert.Contains("Total space used by above unknown files", output);
            });
        }
    }
}
