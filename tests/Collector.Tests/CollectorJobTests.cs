/*
 * Runs collector components end to end and checks what they deliver. The vCenter event collector
 * and server-type identification run against StandIn, and the host sensor query runs against a
 * CimServer started on StandIn's inventory. The syslog listener is driven over a real UDP socket,
 * and playback replays a hand-written interval file. Collected output lands in Capture, a front
 * end that keeps each event and statistics set it is given, and the tests assert on those lists
 * after the component has run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ixtaNex;
using ixtaNex.Collectors;
using ixtaNex.FrontEnds;
using ixtaNex.Syslog;
using LandaRia.CimMonitor.CimQueryInterface;
using LandaRia.CimMonitor.CimUtil;
using Stubs.VCenter;
using VimApi60;
using Xunit;

namespace Collector.Tests
{
    public class CollectorJobTests
    {
        // A front end that keeps what the collectors hand it.
        sealed class Capture : BaseFE, PerformanceDataProcessor
        {
            public readonly List<VirtualCenterEvent> Events = new List<VirtualCenterEvent>();
            public readonly List<VMwareStatsCollection> Stats = new List<VMwareStatsCollection>();
            public readonly List<CollectorEvent> CollectorEvents = new List<CollectorEvent>();

            /// <summary>
            /// Not locked, unlike Events; the playback test reads it only after
            /// startPerformanceInterval has returned.
            /// </summary>
            public override void internalEventCollector(CollectorEvent evt, ixtaNex.Event.Flavor flavor)
            {
                CollectorEvents.Add(evt);
            }

            public override void externalEventVC(VirtualCenterEvent evt)
            {
                // Events may arrive off the test thread, so each is added under the list's lock,
                // and PulseAll wakes the test waiting on that same lock.
                lock (Events)
                {
                    Events.Add(evt);
                    Monitor.PulseAll(Events);
                }
            }

            public void processPerformanceData(object stats)
            {
                // Anything other than a VMwareStatsCollection fails here with
                // InvalidCastException.
                Stats.Add((VMwareStatsCollection)stats);
            }
        }

        [Fact]
        public void EventCollectorDeliversTheServersEventsToTheFrontEnd()
        {
            using (StandIn standIn = new StandIn())
            {
                Capture frontEnd = new Capture();
                VcEventCollector collector = new VcEventCollector(standIn.Target, frontEnd);
                // VC:api6 is the type that Identify returns for this server in the next test.
                collector.setTargetType("VC:api6");
                collector.start();
                try
                {
                    lock (frontEnd.Events)
                    {
                        DateTime end = DateTime.Now.AddSeconds(30);
                        // Wait releases the lock so the front end can add events. The loop
                        // rechecks the count and ends on two events or after 30 seconds.
                        while (frontEnd.Events.Count < 2 && DateTime.Now < end)
                        {
                            Monitor.Wait(frontEnd.Events, 1000);
                        }
                    }
                }
                finally
                {
                    // In finally, so the collector stops even when the wait ends in an exception.
                    collector.shutdown();
                }

                // Sorted, so the order of delivery does not matter.
                Assert.Equal(new[] { "esx.problem.vmfs.heartbeat.timedout", "vim.event.AlarmStatusChangedEvent" }, frontEnd.Events.Select(e => e.eventId).OrderBy(e => e));
                VirtualCenterEvent alarm = frontEnd.Events.Single(e => e.eventId == "vim.event.AlarmStatusChangedEvent");
                Assert.Equal("localhost", alarm.hostName);
                Assert.Equal("web01", alarm.guestName);
                // The expected id joins the server address and the VM's object id.
                Assert.Equal("127.0.0.1:vm-31", alarm.vmUniqueId);
                Assert.Equal("6.0", alarm.vcversion);
                Assert.Equal("Alarm 'Virtual machine CPU usage' on web01 changed from Green to Yellow", alarm.eventMsg);
            }
        }

        [Fact]
        public void IdentifyNamesTheServerTypeAndAWrongPasswordFailsTheLogin()
        {
            using (StandIn standIn = new StandIn())
            {
                Assert.Equal("VC:api6", new Identify(null).getSystemType(standIn.Target, false));
                standIn.Target.password = "wrong";
                Exception e = Assert.ThrowsAny<Exception>(() => new Identify(null).getSystemType(standIn.Target, false));
                Assert.StartsWith("Login failed for collector@vsphere.local@127.0.0.1", e.Message);
            }
        }

        [Fact]
        public void HostSensorsAreReadFromTheHostsCimServer()
        {
            using (StandIn standIn = new StandIn())
            {
                CimServer cim = new CimServer(standIn.Inventory);
                // Started on the same inventory, so the sensors it reports belong to StandIn's
                // hosts; it is stopped in finally.
                cim.Start(5989);
                VimClient client = new VimClient();
                client.connect(standIn.Target);
                try
                {
                    Queue classes = Util.GetInstance().SensorsQueue;
                    // The simple-query classes are appended to the sensor classes, so the holder's
                    // one queue covers both.
                    foreach (object entity in Util.GetInstance().SimpleQueryQueue)
                    {
                        classes.Enqueue(entity);
                    }
                    // The query runs for host-25, and its results come back keyed by that host's
                    // name, localhost.
                    WebClientDetailsHolder holder = new WebClientDetailsHolder(client.getService(), VimClient.createMOR("HostSystem", "host-25"), false) { ClassQueue = classes };
                    HostSensorsImpl sensors = new HostSensorsImpl();
                    // The callback does nothing; the results are read afterwards from the sensors
                    // object and the holder.
                    sensors.RunTask(new HashSet<WebClientDetailsHolder> { holder }, delegate { }, "sensors");

                    Assert.False(holder.MustRetry);
                    HostRuntimeInfo runtime = sensors.ParseResult(sensors.QueryResult["localhost"].SensorsQueryResult, "localhost");
                    Dictionary<string, HostNumericSensorInfo> found = runtime.healthSystemRuntime.systemHealthInfo.numericSensorInfo.ToDictionary(s => s.name);
                    Assert.Equal(3, found.Count);
                    HostNumericSensorInfo temperature = found["System Board 1 Ambient Temp"];
                    // Readings scale by ten to the power of unitModifier: 2400 with -2 is 24.00
                    // degrees C.
                    Assert.Equal(new object[] { "green", 2400L, "Degrees C", -2, "temperature" },
                                 new object[] { temperature.healthState.key, temperature.currentReading, temperature.baseUnits, temperature.unitModifier, temperature.sensorType });
                    Assert.Equal("red", found["Fan 2"].healthState.key);
                    Assert.Equal("fan", found["Fan 2"].sensorType);
                    HostNumericSensorInfo power = found["Power Supply 1"];
                    // 750000 with -3 is 750 Watts.
                    Assert.Equal(new object[] { "power", "Watts", 750000L, -3 }, new object[] { power.sensorType, power.baseUnits, power.currentReading, power.unitModifier });
                    Assert.True(sensors.ValidCimData);
                }
                finally
                {
                    client.disconnect();
                    cim.Stop();
                }
            }
        }

        [Fact]
        public void SyslogDatagramBecomesASyslogEvent()
        {
            RegistryAccess reg = RegistryAccess.getInstance();
            // Enabled before the listener starts, and removed in finally so the setting does not
            // outlast the test.
            reg.setBoolean("Collector/GlobalSettings", "EnableSyslog", true);
            CircularQueue queue = new CircularQueue("syslog", 10);
            SyslogListener listener = new SyslogListener();
            try
            {
                int port = StandIn.FreePort();
                listener.startListener(queue, port);
                using (UdpClient sender = new UdpClient())
                {
                    byte[] datagram = Encoding.ASCII.GetBytes("<13>Oct 11 22:14:15 esx01 vmkernel Lost access to volume vmfs01");
                    sender.Send(datagram, datagram.Length, "127.0.0.1", port);
                }
                // deQueue runs on a task so that the wait for it can be bounded at 10 seconds.
                Task<object> received = Task.Run(() => queue.deQueue());
                Assert.True(received.Wait(10000), "nothing received");
                object[] packet = (object[])received.Result;
                SyslogEvent evt = Parser.parsePacket((string)packet[0], (string)packet[1], (int)packet[2]);

                // PRI 13 gives facility 13 / 8 = 1 and severity 13 % 8 = 5, which is notice.
                Assert.Equal(1, evt.facility);
                Assert.Equal(SysLogSeverity.SLS_NOTICE, evt.severity);
                Assert.Equal("127.0.0.1", evt.senderIP);
                Assert.Equal("Lost access to volume vmfs01", evt.message);
                // The timestamp carries no year, so the expected date borrows the parsed one.
                Assert.Equal(new DateTime(evt.time.Year, 10, 11, 22, 14, 15), evt.time);
            }
            finally
            {
                listener.shutdown();
                reg.removeValue("Collector/GlobalSettings", "EnableSyslog");
            }
        }

        [Fact]
        public void PlayBackReplaysARecordedInterval()
        {
            Branding.getInstance().setWorkingDirectory(StandIn.Dir);
            // A fresh hostname gives the interval file a path that no earlier run has written.
            Target target = new Target("playback-" + Guid.NewGuid().ToString("N"), "VC:api6", "u", "p", "443", "");
            VMwareStatsCollection recorded = new VMwareStatsCollection { vem = "vem1" };
            recorded.cluster.clusterName = "Cluster01";
            recorded.hostStats["esx01"] = new VMwareHostStats { hostName = "esx01", cpuUsedPct = 12.5, vmTotal = 3, maintenanceModeEnabled = true };
            recorded.vmStats["vc1:vm-31"] = new VMwareVMStats { vmUniqueId = "vc1:vm-31", vmName = "web01", hostName = "esx01", cpuUsageMhz = 420, powerState = "poweredOn" };
            string file = PlayBack.intervalPath(0, StandIn.Dir, target.hostname);
            // The path comes with backslashes, which are turned into the platform separator here
            // and again when writing.
            Directory.CreateDirectory(Path.GetDirectoryName(file.Replace('\\', Path.DirectorySeparatorChar)));
            // An event as the XML front end records it: the front-end method, then one param a field.
            string recordedEvent = "<event type='internalEventCollector' time='1'>\r\n" + string.Concat(new[] { "VP210", "1", "Connection lost to vc1", "VC", "VC", "", "vc1", "", "", "downFirst" }
                .Select(p => "    <param>" + p + "</param>\r\n")) + "</event>\r\n";
            // recorded is written through its ToString, so that text is what PlayBack must read
            // back as statistics.
            File.WriteAllText(file.Replace('\\', Path.DirectorySeparatorChar), "<interval>\r\n" + recordedEvent + recorded + "</interval>\r\n");

            Capture frontEnd = new Capture();
            PlayBack playBack = new PlayBack(target, frontEnd, new Configuration(), null);
            // No delay between replayed events, so the replay is expected to finish before the
            // asserts.
            playBack.setEventDelay(0);
            playBack.startPerformanceInterval(frontEnd);

            CollectorEvent replayedEvent = frontEnd.CollectorEvents.Single();
            // The severity text 1 comes back as an int, and the host name comes from the seventh
            // param, vc1.
            Assert.Equal(new object[] { "VP210", 1, "Connection lost to vc1", "vc1" }, new object[] { replayedEvent.eventId, replayedEvent.severity, replayedEvent.eventMsg, replayedEvent.hostName });

            VMwareStatsCollection replayed = frontEnd.Stats.Single();
            Assert.Equal("Cluster01", replayed.cluster.clusterName);
            Assert.Equal("vem1", replayed.vem);
            VMwareHostStats host = (VMwareHostStats)replayed.hostStats["esx01"];
            // vmTotal is compared as 3L and cpuUsageMhz below as 420L, matching the long values
            // the replayed objects hold.
            Assert.Equal(new object[] { 12.5, 3L, true }, new object[] { host.cpuUsedPct, host.vmTotal, host.maintenanceModeEnabled });
            VMwareVMStats vm = (VMwareVMStats)replayed.vmStats["vc1:vm-31"];
            Assert.Equal(new object[] { "web01", 420L, "poweredOn" }, new object[] { vm.vmName, vm.cpuUsageMhz, vm.powerState });
        }
    }
}
