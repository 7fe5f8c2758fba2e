/*
 * Runs the collector management modules inside a MonitoringHost against a management group read
 * from a per-test copy of Data/localhost.xml. The constructor copies the file to a unique temp
 * path, points OPSMGR_DATA at it and opens the group; Dispose deletes the copy, so what one test
 * commits never reaches another. Discovery goes through the private PerformDiscovery by
 * reflection, past the edition check. The scheduler probe and run-task write action run whole in a
 * host and are observed through the installer objects they update. Tests fake a running collector
 * with a lock file holding the current process id plus a registry version, and remove both in
 * finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Cyleno.ZentaRia.VMware.CollectorManagement;
using Cyleno.ZentaRia.VMware.CollectorManagement.Modules;
using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.HealthService;
using Microsoft.EnterpriseManagement.Monitoring;
using Microsoft.Win32;
using Xunit;

namespace Modules.Tests
{
    /// <summary>
    /// 015's modules on the example agent host, over the SCOM stand-in's management group of
    /// Data/localhost.xml (a fresh copy for each test). Its EM server has the edition "Enterprise":
    /// discovery of installer objects begins behind the edition check.
    /// </summary>
    public class CollectorManagementTests : IDisposable
    {
        /// <summary>
        /// Id of the EM server object that discovery is configured with; SetValue changes its
        /// resourcePool to move members out of its pool.
        /// </summary>
        static readonly Guid ServerId = Guid.Parse("6f1c2a4e-0b5d-4c37-9a8e-2d41f0c3b7a5");
        const string InstallerClass = "Cyleno.Virt.Extensions.VMware.CollectorManagement.CollectorInstaller";
        /// <summary>
        /// While this file holds a live process id, the probe treats the collector as running.
        /// </summary>
        const string CollectorLockFile = "/tmp/zenleVan.exe.lock";
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own data file name.
        /// </summary>
        readonly string _data = Path.Combine(Path.GetTempPath(), "opsmgr-" + Guid.NewGuid().ToString("N") + ".xml");
        readonly ManagementGroup _group;

        public CollectorManagementTests()
        {
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "localhost.xml"), _data);
            // Set before the group is opened, so it reads this test's copy and not the shared
            // file.
            Environment.SetEnvironmentVariable("OPSMGR_DATA", _data);
            _group = new ManagementGroup("localhost");
        }

        public void Dispose()
        {
            File.Delete(_data);
        }

        /// <summary>
        /// Takes alternating name and value arguments, so the count must be even; Config("A", "1",
        /// "B", "2") gives
        /// &lt;Configuration&gt;&lt;A&gt;1&lt;/A&gt;&lt;B&gt;2&lt;/B&gt;&lt;/Configuration&gt;.
        /// </summary>
        static string Config(params string[] nameValues)
        {
            var config = new XElement("Configuration");
            for (int i = 0; i < nameValues.Length; i += 2)
                config.Add(new XElement(nameValues[i], nameValues[i + 1]));
            return config.ToString();
        }

        static MonitoringHost<DataItemBase> DiscoveryHost()
        {
            // The 3600 second interval is only configuration; Discover runs a pass directly
            // without waiting for it.
            return new MonitoringHost<DataItemBase>(typeof(CollectorInstallerDiscoveryDataSource),
                Config("ZentaRiaServerId", ServerId.ToString(), "IntervalSeconds", "3600"), null);
        }

        /// <summary>The discovery unit of the data source module, past its edition check.</summary>
        void Discover()
        {
            // The discovery unit wraps the module of a host that is never started, and is disposed
            // after a single pass.
            using (var discovery = new CollectorInstallerDiscovery((IModule)DiscoveryHost().Module))
            {
                var server = new ZentaRiaServerProjection(_group.EntityObjects.GetObject<MonitoringObject>(ServerId, ObjectQueryOptions.Default));
                // The overload is chosen by its parameter type, and the server projection is
                // loaded fresh each call, so it reflects earlier SetValue changes.
                typeof(CollectorInstallerDiscovery).GetMethod("PerformDiscovery", BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(ZentaRiaServerProjection) }, null)
                    .Invoke(discovery, new object[] { server });
            }
        }

        Dictionary<string, MonitoringObject> Installers()
        {
            var mp = _group.ManagementPacks.GetManagementPacks(new ManagementPackCriteria("Name = 'Cyleno.Virt.Extensions.VMware.CollectorManagement'")).Single();
            // Keyed by ComputerName; ToDictionary throws on a duplicate key, so two installers for
            // one computer would fail the calling test.
            return _group.EntityObjects.GetObjectReader<MonitoringObject>(_group.EntityTypes.GetClass(InstallerClass, mp), ObjectQueryOptions.Default)
                .ToDictionary(o => (string)o[null, "ComputerName"].Value);
        }

        void SetValue(Guid id, string property, object value)
        {
            var obj = _group.EntityObjects.GetObject<MonitoringObject>(id, ObjectQueryOptions.Default);
            obj[null, property].Value = value;
            // Writing through a projection with Overwrite commits the change, so later reads and
            // discovery passes see it.
            new EnterpriseManagementObjectProjection(obj).Overwrite();
        }

        static string Value(MonitoringObject obj, string property)
        {
            // A value that is not a string comes back as null.
            return obj[null, property].Value as string;
        }

        CollectorInstallerTask Schedule(Guid installerId)
        {
            var host = new MonitoringHost<CollectorInstallerTaskDataItem>(typeof(CollectorInstallerTaskSchedulerProbe),
                Config("CollectorInstallerId", installerId.ToString()), null);
            host.Start();
            // Starting the host runs the probe; with a zero timeout only an item already posted is
            // taken, and null means no task was scheduled.
            return host.WaitForDataItems(1, TimeSpan.Zero).SingleOrDefault()?.Task;
        }

        [Fact]
        public void DiscoveryCommitsAnInstallerPerPoolMemberAndRemovesAnUninstalledOneThatLeftThePool()
        {
            Discover();

            var installers = Installers();
            // One installer per pool member, named by the member's computer.
            Assert.Equal(new[] { "ms1.lab.local", "ms2.lab.local" }, installers.Keys.OrderBy(k => k));
            var shouldManage = _group.EntityTypes.GetRelationshipClass(SystemMonitoringRelationship.HealthServiceShouldManageEntity);
            foreach (var installer in installers.Values)
            {
                Assert.Equal(installer.DisplayName, Value(installer, "HostedOn"));
                Assert.Equal("ms1.lab.local:8084", Value(installer, "ZentaRiaServer"));
                // Each installer must be managed by exactly one health service, whose
                // PrincipalName equals the installer's display name.
                var healthService = _group.EntityObjects.GetRelationshipObjectsWhereTarget<MonitoringObject>(installer.Id, shouldManage,
                    DerivedClassTraversalDepth.Recursive, TraversalDepth.OneLevel, ObjectQueryOptions.Default).Single().SourceObject;
                Assert.Equal(installer.DisplayName, Value(healthService, "PrincipalName"));
            }

            // ms2 leaves the EM server's pool: its installer stays, unhosted, until its collector is gone.
            SetValue(ServerId, "resourcePool", "VES Pool B");
            Discover();
            installers = Installers();
            // An empty HostedOn marks the installer as no longer tied to a pool member.
            Assert.Equal("", Value(installers["ms2.lab.local"], "HostedOn"));
            Assert.Equal("ms1.lab.local", Value(installers["ms1.lab.local"], "HostedOn"));

            // Once its collector is reported missing, the next pass deletes the installer together
            // with its should-manage relationship.
            SetValue(installers["ms2.lab.local"].Id, "CollectorServiceStatus", "ServiceNotFound");
            Discover();
            Assert.Equal(new[] { "ms1.lab.local" }, Installers().Keys);
            Assert.Empty(_group.EntityObjects.GetRelationshipObjectsWhereTarget<MonitoringObject>(installers["ms2.lab.local"].Id, shouldManage,
                DerivedClassTraversalDepth.Recursive, TraversalDepth.OneLevel, ObjectQueryOptions.Default));
        }

        /// <summary>
        /// Collects trace output and lets a test block until some line contains a given text; Write
        /// goes through WriteLine, so each partial write becomes its own entry.
        /// </summary>
        sealed class Listener : TraceListener
        {
            readonly List<string> _lines = new List<string>();

            public override void Write(string message)
            {
                WriteLine(message);
            }

            public override void WriteLine(string message)
            {
                lock (_lines)
                {
                    _lines.Add(message);
                    // Wakes any WaitFor blocked on the list so it rechecks the new line.
                    Monitor.PulseAll(_lines);
                }
            }

            /// <summary>
            /// Loops under the lock, returning true once a line matches; Monitor.Wait releases the
            /// lock so WriteLine can add lines, and on reaching the deadline or a timed-out wait it
            /// returns one last check.
            /// </summary>
            public bool WaitFor(string text, TimeSpan timeout)
            {
                var end = DateTime.UtcNow + timeout;
                lock (_lines)
                    while (!_lines.Any(l => l.Contains(text)))
                        if (DateTime.UtcNow >= end || !Monitor.Wait(_lines, end - DateTime.UtcNow))
                            return _lines.Any(l => l.Contains(text));
                return true;
            }
        }

        [Fact]
        public void DiscoveryDataSourceWithoutEnterprisePlusEditionCommitsNothingAndLogsFeatureNotLicensed()
        {
            var listener = new Listener();
            // Trace listeners are process-wide, so this one is removed in finally even when the
            // wait fails.
            Trace.Listeners.Add(listener);
            try
            {
                // Here the whole module starts, edition check included, unlike Discover.
                var host = DiscoveryHost();
                host.Start();
                Assert.True(listener.WaitFor("Collector deployment is not licensed", TimeSpan.FromSeconds(30)));
                host.Shutdown();
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }
            // Nothing was committed, so no installer objects exist.
            Assert.Empty(Installers());
        }

        [Fact]
        public void SchedulerProbePostsInstallForPoolMemberWithoutCollectorAndUninstallForOneThatLeftThePool()
        {
            Discover();
            var installers = Installers();

            // With no lock file there is no collector, so ms1 gets an Install task, and the probe
            // also commits TaskName, a Pending status and ServiceNotFound to the installer.
            Assert.Equal("Install", Schedule(installers["ms1.lab.local"].Id).TaskName);
            var ms1 = Installers()["ms1.lab.local"];
            Assert.Equal("Install", Value(ms1, "TaskName"));
            Assert.Equal("Pending", Value(ms1, "TaskStatus"));
            Assert.Equal("ServiceNotFound", Value(ms1, "CollectorServiceStatus"));

            // Moving the server to another pool and rediscovering leaves ms2's installer unhosted.
            SetValue(ServerId, "resourcePool", "VES Pool B");
            Discover();
            // The collector runs here, under mono-service (its lock file holds a live process id).
            File.WriteAllText(CollectorLockFile, Process.GetCurrentProcess().Id.ToString());
            try
            {
                // The lock file makes ms2's collector appear alive, so the probe schedules
                // Uninstall for it.
                Assert.Equal("Uninstall", Schedule(installers["ms2.lab.local"].Id).TaskName);
            }
            finally
            {
                File.Delete(CollectorLockFile);
            }
            // Read after the lock file is gone: the Running status was committed while the probe
            // ran.
            Assert.Equal("Running", Value(Installers()["ms2.lab.local"], "CollectorServiceStatus"));
        }

        [Fact]
        public void SchedulerProbePostsInstallOfItsVersionOverAnOlderCollectorAndNothingOverTheSameMinorVersion()
        {
            Discover();
            var id = Installers()["ms1.lab.local"].Id;
            const string collectorKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Cyleno\Cyleno Virtualization Extensions for VMware\Collector\Collector";
            File.WriteAllText(CollectorLockFile, Process.GetCurrentProcess().Id.ToString());
            try
            {
                // Version 7.2 is older than the deployable 8.0, so the task carries both versions.
                Registry.SetValue(collectorKey, "Version", "7.2.0.0");
                var task = Schedule(id);
                Assert.Equal("Install", task.TaskName);
                Assert.Equal(new Version(8, 0, 0, 0), task.DeployableProductVersion);
                Assert.Equal(new Version(7, 2, 0, 0), task.CurrentProductVersion);

                // 8.0.5 shares major and minor with 8.0, so no task is posted.
                Registry.SetValue(collectorKey, "Version", "8.0.5.0");
                Assert.Null(Schedule(id));
            }
            finally
            {
                File.Delete(CollectorLockFile);
                // Resets the registry value so later tests see no readable version.
                Registry.SetValue(collectorKey, "Version", "");
            }
        }

        [Fact]
        public void SchedulerProbePostsNothingOverACollectorOfUnreadableVersionAndCommitsItsStatus()
        {
            Discover();
            var id = Installers()["ms1.lab.local"].Id;
            File.WriteAllText(CollectorLockFile, Process.GetCurrentProcess().Id.ToString());
            try
            {
                // An empty version cannot be parsed, so the probe posts nothing but still records
                // the collector status.
                Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Cyleno\Cyleno Virtualization Extensions for VMware\Collector\Collector", "Version", "");
                Assert.Null(Schedule(id));
            }
            finally
            {
                File.Delete(CollectorLockFile);
            }
            Assert.Equal("Running", Value(Installers()["ms1.lab.local"], "CollectorServiceStatus"));
        }

        [Fact]
        public void RunTaskWriteActionMarksInProgressThenErrorWithTheHelpersExitCode()
        {
            Discover();
            var id = Installers()["ms1.lab.local"].Id;
            // The package path sits beside the data copy, named after it, so parallel runs do not
            // collide.
            var msi = Path.Combine(Path.GetDirectoryName(_data), Path.GetFileNameWithoutExtension(_data) + ".msi");
            File.WriteAllText(msi, "collector package");
            try
            {
                // The write action launches the helper executable with the given account, pointing
                // it at the package and task.
                var host = new MonitoringHost<DataItemBase>(typeof(CollectorInstallerRunTaskWriteAction), Config(
                    "CollectorInstallerId", id.ToString(), "TaskName", "Install", "ProductPath", msi,
                    "StarterPath", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Cyleno.ZentaRia.VMware.CollectorManagement.TaskStarter.exe"),
                    "TimeoutSeconds", "60", "UserName", "svc-collector", "Domain", "LAB", "Password", "secret"), null);
                // Started on a pool thread so this one can poll TaskStatus while the action runs.
                var run = Task.Run(() => host.Start());
                var statuses = new List<string>();
                // Polls every 5 ms, recording only changes, so statuses becomes the sequence of
                // distinct states.
                while (!run.IsCompleted)
                {
                    var status = Value(_group.EntityObjects.GetObject<MonitoringObject>(id, ObjectQueryOptions.Default), "TaskStatus");
                    if (statuses.LastOrDefault() != status)
                        statuses.Add(status);
                    Thread.Sleep(5);
                }
                run.Wait();
                // A final read after completion catches a status set after the last poll.
                statuses.Add(Value(_group.EntityObjects.GetObject<MonitoringObject>(id, ObjectQueryOptions.Default), "TaskStatus"));

                // InProgress must have been seen while the action ran.
                Assert.Contains("InProgress", statuses);
                // The helper cannot start msiexec, which does not exist here: error 2, file not found.
                Assert.Equal("Error:2", statuses.Last());
            }
            finally
            {
                File.Delete(msi);
            }
        }
    }
}
