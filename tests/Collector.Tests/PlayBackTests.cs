using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ixtaNex;
using ixtaNex.Collectors;
using ixtaNex.FrontEnds;
using Xunit;

namespace Collector.Tests
{
    public class PlayBackTests
    {
        /// <summary>
        /// Records what playback hands to a front end, both the events and the statistics.
        /// </summary>
        sealed class Capture : BaseFE, PerformanceDataProcessor
        {
            public readonly List<CollectorEvent> CollectorEvents = new List<CollectorEvent>();
            public readonly List<object> Stats = new List<object>();

            public override void internalEventCollector(CollectorEvent evt, ixtaNex.Event.Flavor flavor)
            {
                CollectorEvents.Add(evt);
            }

            public void processPerformanceData(object stats)
            {
                Stats.Add(stats);
            }
        }

        // An interval in which the collector recorded only an event, no statistics.
        [Fact]
        public void AnIntervalOfOnlyEventsReplaysTheEvents()
        {
            Branding.getInstance().setWorkingDirectory(StandIn.Dir);
            Target target = new Target("playback-" + Guid.NewGuid().ToString("N"), "VC:api6", "u", "p", "443", "");
            // intervalPath may use backslash separators, so they are replaced to give a path for
            // this platform.
            string file = PlayBack.intervalPath(0, StandIn.Dir, target.hostname).Replace('\\', Path.DirectorySeparatorChar);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // The ten parameters recorded for an internalEventCollector event. The first is read
            // back as eventId.
            string recordedEvent = "<event type='internalEventCollector' time='1'>\r\n" + string.Concat(new[] { "VP210", "1", "Connection lost to vc1", "VC", "VC", "", "vc1", "", "", "downFirst" }
                .Select(p => "    <param>" + p + "</param>\r\n")) + "</event>\r\n";
            File.WriteAllText(file, "<interval>\r\n" + recordedEvent + "</interval>\r\n");

            Capture frontEnd = new Capture();
            PlayBack playBack = new PlayBack(target, frontEnd, new Configuration(), null);
            // A zero delay replays events without waiting.
            playBack.setEventDelay(0);
            playBack.startPerformanceInterval(frontEnd);

            Assert.Equal("VP210", frontEnd.CollectorEvents.Single().eventId);
            // An interval without statistics delivers none to processPerformanceData.
            Assert.Empty(frontEnd.Stats);
        }
    }
}
