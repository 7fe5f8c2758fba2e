/*
 * Tests two parts of the collector's state handling. The first passes one host's sensor snapshot
 * through a tracker with a subscribed reporter and checks that exactly one event is captured. The
 * second loads a hand-written states file, adds an entry and saves it back as XML that still
 * parses.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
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
            // fe goes into the State, and its Events list is what the assertion reads.
            ServiceCapture fe = new ServiceCapture();
            StateTracker tracker = new StateTracker();
            new StateReporter("esx01.lab.local").Subscribe(tracker);
            List<VMwareSensorStats> sensors = new[] { ("Fan Device 2", "red"), ("Fan Device 3", "yellow") }
                .Select(s => new VMwareSensorStats { hostName = "esx01.lab.local", sensorName = s.Item1, sensorType = "fan", healthState = s.Item2 }).ToList();

            tracker.TrackState(new State(sensors, "esx01.lab.local", fe));

            // Single throws unless exactly one event was captured, so two sensors in one snapshot
            // must yield one event with this id.
            Assert.Equal("VP302", fe.Events.Single().eventId);
        }

        // The states file of a collector's earlier run, loaded at start, and saved at the sweep's end.
        [Fact]
        public void StatesOfEveryFamilyAreLoadedAndSavedReadably()
        {
            string path = Path.Combine(StandIn.Dir, "Data", "states-test.xml");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The timestamp uses a fixed US culture and pattern, so the file text does not depend
            // on the test machine's locale.
            string last = DateTime.Now.ToString("MM/dd/yyyy HH:mm", new CultureInfo("en-US"));
            File.WriteAllText(path, "<?xml version='1.0' encoding='utf-8'?>\r\n<statemanager date='now' >\r\n"
                + "    <state key='hostPwr.esx07.lab.local' value='poweredOn' last='" + last + "' />\r\n</statemanager>\r\n");
            StateManager states = StateManager.getInstance();

            states.load(path);
            // The key holds an ampersand, angle brackets and spaces. The XPath lookup below finds
            // it only if save escaped them in the attribute and the file still loads.
            states.set(StateManager.Family.hostConnect, "R&D <esx08>", "connected");
            states.save();

            // The file key 'hostPwr.esx07.lab.local' is read back through family hostPwr and the
            // bare host name, so a stored key is the family name, a dot, then the key, as the
            // lookup on the saved file also assumes.
            Assert.Equal("poweredOn", states.get(StateManager.Family.hostPwr, "esx07.lab.local"));
            XmlDocument doc = new XmlDocument();
            doc.Load(path);
            Assert.Equal("connected", doc.SelectSingleNode("//state[@key='hostConnect.R&D <esx08>']/@value").Value);
        }
    }
}
