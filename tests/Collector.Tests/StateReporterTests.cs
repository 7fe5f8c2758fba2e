using System.Collections.Generic;
using System.Linq;
using ixtaNex;
using Xunit;
using zenleVan;

namespace Collector.Tests
{
    public class StateReporterTests
    {
        // A host's sensor readings handed on as the sensor collector does: the host's reporter
        // subscribed to the tracker, then the snapshot tracked.
        [Fact]
        public void RedSensorOutranksAYellowOneThatFollowsIt()
        {
            ServiceCapture fe = new ServiceCapture();
            StateTracker tracker = new StateTracker();
            new StateReporter("esx01.lab.local").Subscribe(tracker);
            List<VMwareSensorStats> sensors = new[] { ("Fan Device 2", "red"), ("Fan Device 3", "yellow") }
                .Select(s => new VMwareSensorStats { hostName = "esx01.lab.local", sensorName = s.Item1, sensorType = "fan", healthState = s.Item2 }).ToList();

            tracker.TrackState(new State(sensors, "esx01.lab.local", fe));

            Assert.Equal("VP302", fe.Events.Single().eventId);
        }
    }
}
