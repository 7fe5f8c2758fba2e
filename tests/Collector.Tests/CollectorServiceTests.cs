/*
 * Runs the collector service's pieces end to end against a local VCenterServer. ServiceTarget
 * starts the server and registers its target through the same job synchronization a licence reply
 * uses. CollectorFactory then builds the collector for that target, and ServiceCapture records
 * what one performance interval delivers. The VcTarget tests share one interval through the
 * VcInterval class fixture, so they read the same captured data and clone the topology before
 * letting the engine change it. Other tests cover the XML front end's interval and hourly files,
 * an ESX target's sensors, a shared session's disconnect, the syslog listener's stop and the
 * prepare task. Several steps set private engine fields, process-wide singletons or registry
 * values, and the tests restore these afterwards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using ixtaNex;
using ixtaNex.Collectors;
using ixtaNex.FrontEnds;
using ixtaNex.LicenseServer.JobSynchronization;
using ixtaNex.Syslog;
using LandaRia;
using Stubs.VCenter;
using Xunit;
using zenleVan;
using zenleVan.Collectors;
using Target = ixtaNex.Collectors.Target;

namespace Collector.Tests
{
    // A front end that keeps what the collector service's collectors hand it.
    public sealed class ServiceCapture : BaseFE, PerformanceDataProcessor
    {
        /// <summary>
        /// Every object processPerformanceData receives, in arrival order; the list is also the
        /// lock and monitor object that WaitForTopology waits on.
        /// </summary>
        public readonly List<object> Data = new List<object>();
        public readonly List<CollectorEvent> Events = new List<CollectorEvent>();
        public readonly List<VMwareSensorStats> Sensors = new List<VMwareSensorStats>();

        public void processPerformanceData(object stats)
        {
            lock (Data)
            {
                Data.Add(stats);
                // Wakes WaitForTopology so it rechecks for a topology at once instead of at its
                // next one-second timeout.
                Monitor.PulseAll(Data);
            }
        }

        public override void internalEventCollector(CollectorEvent evt, ixtaNex.Event.Flavor flavor)
        {
            // Collector and service events go into one list; the flavor and the service id are not
            // kept.
            lock (Events) Events.Add(evt);
        }

        public override void internalEventService(CollectorEvent evt, string serviceId, ixtaNex.Event.Flavor flavor)
        {
            lock (Events) Events.Add(evt);
        }

        public override void publishSensors(VMwareStatsCollection stats)
        {
            // Only the values of the sensor table are kept, not its keys.
            lock (Sensors) Sensors.AddRange(stats.sensorStats.Values.Cast<VMwareSensorStats>());
        }

        // Waits for the topology that ends the collector's interval.
        public Topology WaitForTopology()
        {
            lock (Data)
            {
                // Monitor.Wait releases the lock while it waits, so the collector's thread can add
                // data; it returns at least once a second so the 60-second deadline is checked.
                DateTime end = DateTime.Now.AddSeconds(60);
                while (!Data.OfType<Topology>().Any() && DateTime.Now < end)
                    Monitor.Wait(Data, 1000);
                // If no topology arrived before the deadline, First throws
                // InvalidOperationException and the caller fails.
                return Data.OfType<Topology>().First();
            }
        }

        public IEnumerable<T> Metrics<T>(Func<VMwareStatsCollection, Hashtable> table)
        {
            // Collections whose chosen table is null are skipped and the rest are flattened, e.g.
            // s => s.hostStats yields every host stats value of every captured collection; ToList
            // copies them while the lock is held, so callers read a snapshot.
            lock (Data)
                return Data.OfType<VMwareStatsCollection>().Where(s => table(s) != null).SelectMany(s => table(s).Values.Cast<T>()).ToList();
        }
    }

    // The vCenter stand-in on a free port with an inventory of this directory, and its target in
    // the registry as the licence server's job reply writes it (JobSynchronizer, as LsAssistant
    // does): the target, the cluster or compute resource with its monitored hosts, and the hosts
    // the reply licenses; the next interval loads it (CollectorsPrepareTask). Disposing removes
    // the target the same way (a reply without jobs).
    public sealed class ServiceTarget : IDisposable
    {
        public readonly VCenterServer Server;
        public readonly Target Target;

        public ServiceTarget(string inventory, HostType type, string apiType, string user, string job, string[] hostPaths, string[] licensedHosts)
        {
            // The working directory is set before the server or the targets are touched, so the
            // Log folder and the inventory file resolve in StandIn.Dir.
            Branding.getInstance().setWorkingDirectory(StandIn.Dir);
            Directory.CreateDirectory(Path.Combine(StandIn.Dir, "Log"));
            Server = new VCenterServer(Inventory.Load(Path.Combine(StandIn.Dir, inventory)));
            // Each target gets a port that is free now, so several targets can run one after
            // another without clashing.
            int port = StandIn.FreePort();
            Server.Start(port, true);
            HostConnSpec spec = new HostConnSpec(user, "Secret1!", port);
            MonitoringHost host = new MonitoringHost("127.0.0.1", type, apiType, spec, true, false, false, 0,
                hostPaths.Select(p => new EsxObject(p, "", true, null)).ToArray(), true, "");
            // The job id's part after the first colon goes in as its own argument, e.g.
            // "ClusterComputeResource:domain-c20" gives "domain-c20"; the licensed hosts go in
            // unchanged.
            Apply(new Job(job, null, DataFilter.getDefaultValues(), host, true, job.Substring(job.IndexOf(':') + 1), licensedHosts));
            // Reloading makes getFullTargets reflect the job; the target is then looked up by the
            // host address the job used.
            TargetManager.getInstance().loadTargets();
            Target = ((FullTarget)TargetManager.getInstance().getFullTargets()["127.0.0.1"]).target;
        }

        // The reply's jobs as LsAssistant.JobHandler takes them: against the targets the service
        // loaded last.
        public static void Apply(params Job[] jobs)
        {
            // Each call works against the targets as last loaded, so callers reload afterwards;
            // with no jobs it removes what an earlier reply added.
            JobSynchronizer.Run(TargetManager.getInstance().getFullTargets(), jobs, new JobSynchronizationVisitor(), new JobUpdateVisitor());
        }

        public void Dispose()
        {
            // The server stops before the empty reply removes the target, and the reload after it
            // keeps later getFullTargets calls from still seeing 127.0.0.1.
            Server.Stop();
            Apply();
            TargetManager.getInstance().loadTargets();
        }
    }

    public class CollectorServiceTests
    {
        // The capabilities of a licence server's reply that let metrics be collected, published
        // and written to XML.
        internal static CapabilityMgmt Licensed()
        {
            // The four capabilities' bit positions are combined with OR into one mask.
            int mask = CapabilityMgmt.toBitPosition(Capabilities.CollectMetrics) | CapabilityMgmt.toBitPosition(Capabilities.PublishMetrics)
                | CapabilityMgmt.toBitPosition(Capabilities.PublishColEvents) | CapabilityMgmt.toBitPosition(Capabilities.XML_Metrics);
            // The mask goes to CapabilityMgmt as six uppercase hex digits.
            return new CapabilityMgmt(mask.ToString("X06"));
        }

        // One interval of the vCenter target of service-inventory.xml: a cluster with a connected
        // and a disconnected host, a VM on each, one datastore.
        public sealed class VcInterval : IDisposable
        {
            /// <summary>
            /// Field initializers run before the constructor body, so the target is registered and
            /// its server is running by the time the collector is built; host-25 and host-26 are
            /// the licensed hosts.
            /// </summary>
            public readonly ServiceTarget Target = new ServiceTarget("service-inventory.xml", HostType.VC, "VC:api7", "collector@vsphere.local",
                "ClusterComputeResource:domain-c20", new[] { "/Lab/host/Cluster01/esx01.lab.local", "/Lab/host/Cluster01/esx02.lab.local" }, new[] { "host-25", "host-26" });
            public readonly ServiceCapture FrontEnd = new ServiceCapture();
            public readonly ixtaNex.Collectors.Collector Collector;
            public readonly Topology Topology;

            public VcInterval()
            {
                Collector = CollectorFactory.factory(Target.Target, FrontEnd, new Configuration(), Licensed());
                Collector.setTarget(Target.Target);
                // The engine begins each interval by clearing the datastores that hosts claimed in
                // the last one (CollectorEngine.beginInterval); the ESX test's interval claims vmfs01.
                Type claims = typeof(CollectorEngine).Assembly.GetType("zenleVan.Collectors.DatastoreMgmt");
                // The DatastoreMgmt singleton is reached by reflection: getInstance is invoked as
                // a static method, then clear on the instance it returns.
                claims.GetMethod("clear").Invoke(claims.GetMethod("getInstance").Invoke(null, null), null);
                Collector.startPerformanceInterval(FrontEnd);
                // Blocks until the interval's topology arrives, so every VcTarget test starts from
                // a completed interval.
                Topology = FrontEnd.WaitForTopology();
            }

            public void Dispose()
            {
                // The collector is shut down before its target is removed and the server stopped.
                Collector.shutdown();
                Target.Dispose();
            }
        }

        /// <summary>
        /// xUnit builds one VcInterval for all tests of this class and disposes it after the last
        /// one, so the tests read its captures and must not alter them.
        /// </summary>
        public class VcTarget : IClassFixture<VcInterval>
        {
            readonly VcInterval _interval;

            public VcTarget(VcInterval interval)
            {
                _interval = interval;
            }

            [Fact]
            public void IntervalDeliversTheInventorysHostVmAndDatastoreValuesAndTopology()
            {
                Assert.IsType<VcPerfCollector>(_interval.Collector);
                ServiceCapture fe = _interval.FrontEnd;
                // Single holds because the disconnected esx02 delivers no host stats.
                VMwareHostStats host = fe.Metrics<VMwareHostStats>(s => s.hostStats).Single();
                Assert.Equal("esx01.lab.local", host.hostName);
                Assert.Equal(25, host.cpuUsedPct);
                Assert.Equal(8100, host.cpuUsageMhz);
                VMwareVMStats vm = fe.Metrics<VMwareVMStats>(s => s.vmStats).Single(v => v.vmName == "web01");
                Assert.Equal(310, vm.cpuUsageMhz);
                Assert.Equal("poweredOn", vm.powerState);
                VMwareDatastoreStats ds = fe.Metrics<VMwareDatastoreStats>(s => s.hostDSS).Single();
                Assert.Equal("vmfs01", ds.datastoreName);
                Assert.Equal(1024, ds.diskSize);
                Assert.Equal(512, ds.free);

                Topology topo = _interval.Topology;
                // Names are sorted so the comparison does not depend on the order of the
                // topology's children.
                Assert.Equal(new[] { "esx01.lab.local", "esx02.lab.local" }, topo.GetChildren(topo.Root, TopologyNode.NodeTypeEnum.HostSystem).Select(n => n.Name).OrderBy(n => n));
                Assert.Equal(new[] { "db01", "web01" }, topo.GetChildren(topo.Root, TopologyNode.NodeTypeEnum.VirtualMachine).Select(n => n.Name).OrderBy(n => n));
                Assert.Equal("vmfs01", topo.GetChildren(topo.Root, TopologyNode.NodeTypeEnum.Datastore).Single().Name);
            }

            // The engine ends the interval of the collector's topology, then of its next one: the
            // guests stay in their host's container, "<host's service id>:GUESTCONTAINERn".
            [Fact]
            public void EngineEndsTwoIntervalsWithTheGuestsInTheirHostsContainer()
            {
                // The engine's configuration as its startServer makes it (OnStart ends at the
                // licence check without an EM); the topology as its queue daemon takes it.
                CollectorEngine engine = new CollectorEngine();
                // The private fields are set by reflection, since the engine is not started here.
                typeof(CollectorEngine).GetField("_config", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(engine, new Configuration());
                FieldInfo topology = typeof(CollectorEngine).GetField("_topo", BindingFlags.NonPublic | BindingFlags.Instance);
                // A clone, because endInterval changes the topology it holds and the fixture's
                // copy must stay as captured for the other tests.
                topology.SetValue(engine, _interval.Topology.Clone());
                engine.endInterval();
                ServiceCapture next = new ServiceCapture();
                // The fixture's collector runs a second interval into a fresh capture, so
                // WaitForTopology finds only the new topology.
                _interval.Collector.startPerformanceInterval(next);
                Topology second = next.WaitForTopology();
                // The second topology is not cloned: the assertion reads the container ids that
                // endInterval writes into it.
                topology.SetValue(engine, second);
                engine.endInterval();

                // Both VMs are expected to carry the same container id, with index 0.
                Assert.Equal(new[] { "VMHOST:esx01.lab.local:GUESTCONTAINER0", "VMHOST:esx01.lab.local:GUESTCONTAINER0" },
                    second.GetChildren(second.Root, TopologyNode.NodeTypeEnum.VirtualMachine).Select(vm => vm.Properties["containerId"]));
            }

            // With the hosts' network statistics switched off, the engine's end of interval takes the
            // hosts' NICs out of the topology it saves and publishes.
            [Fact]
            public void HostNetStatsOffTakesTheHostsNicsOutOfTheTopology()
            {
                CollectorEngine engine = new CollectorEngine();
                Configuration config = new Configuration();
                // Zero switches the hosts' network statistics off.
                config.HostNetStats = 0;
                typeof(CollectorEngine).GetField("_config", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(engine, config);
                Topology topo = _interval.Topology.Clone();
                typeof(CollectorEngine).GetField("_topo", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(engine, topo);
                TopologyNode host = topo.GetChildren(topo.Root, TopologyNode.NodeTypeEnum.HostSystem).Single(h => h.Name == "esx01.lab.local");
                // Precondition: the host has NIC nodes before the call, so the empty check
                // afterwards shows that endInterval removed them.
                Assert.NotEmpty(topo.GetChildren(host, TopologyNode.NodeTypeEnum.Net));

                engine.endInterval();

                // The host node comes from the same topology object, which endInterval changed in
                // place.
                Assert.Empty(topo.GetChildren(host, TopologyNode.NodeTypeEnum.Net));
            }

            [Fact]
            public void DisconnectedHostIsRecordedAndReported()
            {
                // StateManager is a process-wide singleton; the fixture's interval recorded
                // esx02's connection state in it.
                Assert.Equal("disconnected", StateManager.getInstance().get(StateManager.Family.hostConnect, "esx02.lab.local"));
                Assert.Contains(_interval.FrontEnd.Events, e => e.eventId == "VP031" && e.hostName == "esx02.lab.local");
                Assert.DoesNotContain(_interval.FrontEnd.Metrics<VMwareHostStats>(s => s.hostStats), h => h.hostName == "esx02.lab.local");
            }

            [Fact]
            public void SecurityProfileHoldsTheHostsFirewallRules()
            {
                // ToDictionary throws if the host reports two rules with the same name.
                Dictionary<string, string> profile = _interval.FrontEnd.Metrics<HostSecurityProfile>(s => s.hostSecurityProfile)
                    .Where(p => p.host == "esx01.lab.local").ToDictionary(p => p.name, p => p.value);
                // Each rule reads as state, incoming ports, outgoing ports, protocol and allowed
                // addresses.
                Assert.Equal("ENABLED IN:22 OUT: (TCP) ALLOW:All", profile["sshServer"]);
                Assert.Equal("DISABLED IN:161 OUT: (UDP) ALLOW:All", profile["snmp"]);
            }

            [Fact]
            public void XmlFrontEndWritesTheIntervalFile()
            {
                Configuration config = new Configuration();
                config.XmlExport = true;
                XMLFE xml = new XMLFE();
                xml.initialize("LandaRia", config, Licensed());
                foreach (VMwareStatsCollection stats in _interval.FrontEnd.Data.OfType<VMwareStatsCollection>())
                    xml.performanceInterval(stats);
                xml.endPerformanceInterval();

                // The Log folder is shared across tests and runs, so the newest Interval file by
                // write time is the one just written.
                string file = Directory.GetFiles(Path.Combine(StandIn.Dir, "Log"), "Interval.*.xml").OrderBy(File.GetLastWriteTime).Last();
                string text = File.ReadAllText(file);
                // The pattern allows any whitespace between the metric element and its first
                // field, and any run of padding spaces before value.
                Assert.Matches("<HostStatsMetric>\\s*<field name='entityId' +value='esx01.lab.local' />", text);
                Assert.Contains("<field name='cpuUsageMHz'        value='8100' />", text);
                Assert.Contains("<field name='vmName'             value='web01' />", text);
                Assert.Contains("<field name='datastoreName'      value='vmfs01' />", text);
            }
        }

        [Fact]
        public void XmlFrontEndRollsAnHourOfIntervalsUpIntoTheHourlyFile()
        {
            Configuration config = new Configuration();
            config.XmlExport = true;
            XMLFE xml = new XMLFE();
            xml.initialize("LandaRia", config, Licensed());
            // Earlier hourly files are deleted so that Single below sees only this test's file.
            foreach (string old in Directory.GetFiles(Path.Combine(StandIn.Dir, "Log"), "Hourly.*.xml"))
                File.Delete(old);
            // A fixed hour puts the samples on known hour boundaries, whatever the clock says.
            DateTime hour = new DateTime(2026, 1, 5, 10, 0, 0);
            // The third interval begins the next hour and closes the first.
            foreach (var (minutes, mhz) in new[] { (0, 8000L), (15, 8400L), (60, 9000L) })
            {
                VMwareStatsCollection stats = new VMwareStatsCollection();
                stats.sample = hour.AddMinutes(minutes);
                stats.hostStats["esx01.lab.local"] = new VMwareHostStats { hostName = "esx01.lab.local", cpuUsageMhz = mhz };
                xml.performanceInterval(stats);
                xml.endPerformanceInterval();
            }

            // Exactly one hourly file is expected, the one for the hour the third interval closed.
            string file = Directory.GetFiles(Path.Combine(StandIn.Dir, "Log"), "Hourly.*.xml").Single();
            string text = File.ReadAllText(file);
            Assert.Matches("<field name='entityId' +value='esx01.lab.local' />", text);
            // (8000 + 8400) / 2 = 8200: the hourly value averages the first hour's two samples,
            // and the 9000 of the next hour is not in it.
            Assert.Matches("<field name='cpuUsageMhz' +value='8200' />", text);
        }

        [Fact]
        public void EsxTargetGetsEsxPerfCollectorWhoseSensorsRaiseTheRedState()
        {
            using (ServiceTarget target = new ServiceTarget("esx-inventory.xml", HostType.ESX, "ESXi:api6", "root", "ComputeResource:ha-compute-res",
                new[] { "/ha-datacenter/host/esx01.lab.local/esx01.lab.local" }, new[] { "ha-host" }))
            {
                // Sensors are switched on before the collector is built; the finally block removes
                // the setting so later tests don't collect sensors.
                RegistryAccess.getInstance().setBoolean("Collector/GlobalSettings", "HardwareSensors", true);
                ServiceCapture fe = new ServiceCapture();
                ixtaNex.Collectors.Collector collector = CollectorFactory.factory(target.Target, fe, new Configuration(), Licensed());
                try
                {
                    // The type check is inside the try, so the collector is shut down even if it
                    // fails.
                    Assert.IsType<EsxPerfCollector>(collector);
                    collector.setTarget(target.Target);
                    collector.startPerformanceInterval(fe);
                    // The returned topology is not used; the call only signals that the interval
                    // has ended.
                    fe.WaitForTopology();
                }
                finally
                {
                    collector.shutdown();
                    RegistryAccess.getInstance().removeValue("Collector/GlobalSettings", "HardwareSensors");
                }

                Assert.Equal(25, fe.Metrics<VMwareHostStats>(s => s.hostStats).Single().cpuUsedPct);
                // StartsWith is used because the sensor names go on after the device name.
                VMwareSensorStats fan = fe.Sensors.Single(s => s.sensorName.StartsWith("Fan Device 2"));
                Assert.Equal("red", fan.healthState);
                Assert.Equal(4800, fe.Sensors.Single(s => s.sensorName.StartsWith("Fan Device 1")).actualValue);
                // Single: exactly one VP302 event is expected, and its message names the red
                // sensor.
                CollectorEvent red = fe.Events.Single(e => e.eventId == "VP302");
                Assert.Contains("Fan Device 2", red.eventMsg);
            }
        }

        // The metric and the event collector of a target share one session (SharedClient); the
        // metric collector's disconnect (EsxPerfCollector.disconnectFromServer: abort, then
        // disconnect) leaves the event collector's call in progress running.
        [Fact]
        public void OneCollectorsDisconnectLeavesAnothersCallOnTheSharedSessionRunning()
        {
            using (StandIn standIn = new StandIn())
            {
                VimClient events = new VimClient(), metrics = new VimClient();
                events.connect(standIn.Target);
                metrics.connect(standIn.Target);
                Task<DateTime> call;
                // The stand-in answers a call once it holds its inventory.
                lock (standIn.Inventory)
                {
                    // The call runs on another thread, so it can sit unanswered in the server
                    // while this thread holds the lock.
                    call = Task.Run(() => events.getCurrentServerTime());
                    // Two seconds gives the call time to reach the server before the other client
                    // aborts and disconnects.
                    Thread.Sleep(2000);
                    metrics.abort();
                    metrics.disconnect();
                }
                // Once the lock is released the server answers; Wait returns false after 30
                // seconds, and throws AggregateException if the call failed, so either outcome
                // fails the test.
                Assert.True(call.Wait(30000));
                events.disconnect();
            }
        }

        // The service's stop (OnStop signals the shutdown listeners) ends the syslog server's
        // listener, whose thread would keep the process alive, and closes its socket (Linux lists
        // the open UDP sockets in /proc/net/udp); in a domain of its own, where the collector's
        // singletons are new.
        [Fact]
        public void StopEndsTheSyslogListener()
        {
            int port = StandIn.FreePort();
            RegistryAccess.getInstance().setInt("Collector/GlobalSettings", "SyslogPort", port);
            // The new domain uses the same setup information, so it loads the same assemblies from
            // the same base directory with fresh static state.
            AppDomain service = AppDomain.CreateDomain("syslog", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                // DoCallBack takes a parameterless delegate, so the port reaches the syslog server
                // through the registry setting rather than as an argument.
                service.DoCallBack(StartAndStopSyslog);
                // /proc/net/udp writes ports as four uppercase hex digits, e.g. port 5140 appears
                // as 1414.
                Assert.DoesNotContain("00000000:" + port.ToString("X4") + " ", File.ReadAllText("/proc/net/udp"));
            }
            finally
            {
                // The domain is unloaded in the finally block, so its singletons and threads don't
                // outlive the test when the assertion fails.
                AppDomain.Unload(service);
                RegistryAccess.getInstance().removeValue("Collector/GlobalSettings", "SyslogPort");
            }
        }

        static void StartAndStopSyslog()
        {
            SyslogServer.getInstance().startServer(new CollectionFE());
            Notify.signalShutdownListeners();
        }

        [Fact]
        public void PrepareTaskStartsACollectorForANewTargetAndStopsItWhenRemoved()
        {
            CollectionFE frontEnds = new CollectionFE();
            frontEnds.add(new ServiceCapture());
            frontEnds.initialize("LandaRia", new Configuration(), Licensed());
            CollectorsPrepareTask task = CollectorsPrepareTask.Instance;
            // The task's private list of prepare entities is read by reflection; exactly one of
            // them is expected to be the metric collector's.
            IPrepare metrics = ((List<IPrepare>)typeof(CollectorsPrepareTask).GetField("_collectorsPrepareEntity", BindingFlags.NonPublic | BindingFlags.Instance)
                .GetValue(task)).OfType<PrepareMetricCollector>().Single();
            // The engine's data queue as its startServer makes it (OnStart ends at the licence check
            // without an EM).
            CollectorEngine engine = new CollectorEngine();
            // A data queue of 128 entries, named "PerfData".
            typeof(CollectorEngine).GetField("_dataQueue", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(engine, new CircularQueue("PerfData", 128));
            using (new ServiceTarget("service-inventory.xml", HostType.VC, "VC:api7", "collector@vsphere.local",
                "ClusterComputeResource:domain-c20", new[] { "/Lab/host/Cluster01/esx01.lab.local" }, new[] { "host-25" }))
            {
                // While the target is registered, starting the collectors adds a collector keyed
                // by its address.
                task.StartCollectors(frontEnds, new Configuration(), Licensed(), null, engine);
                object collector;
                Assert.True(metrics.CollectorsList.TryGetValue("127.0.0.1", out collector));
                Assert.IsType<VcPerfCollector>(collector);
            }
            // The same call after the target is removed drops that collector.
            task.StartCollectors(frontEnds, new Configuration(), Licensed(), null, engine);
            Assert.False(metrics.CollectorsList.ContainsKey("127.0.0.1"));
        }
    }
}
