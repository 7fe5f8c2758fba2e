/*
 * Turns each State snapshot for one host into per-group sensor events for the snapshot's front
 * end. For every non-empty group, OnNext compares the new sensor states with the stored ones. A
 * new or changed sensor replaces the stored snapshot, recomputes severity and message lists
 * through MakeMessage and posts an event. An unchanged red or yellow group reposts its stored
 * messages instead. The dictionaries below are keyed by group name and persist across snapshots,
 * and the public getters return the live dictionaries.
 */
using System;
using System.Collections.Generic;
using zenleVan.Collectors;
using LsCommon;
using ixtaNex;
using ixtaNex.FrontEnds;

namespace zenleVan
{
    public class StateReporter : IObserver<State>
    {
        private const string TID = "STR";
        private IDisposable _unsubscriber;
        private string _instName;


        /// <summary>
        /// Last accepted snapshot per group; an empty entry is created when the group is first
        /// seen.
        /// </summary>
        private Dictionary<string, Dictionary<string, HealthState>> _SensorsStateStorage =
            new Dictionary<string, Dictionary<string, HealthState>>();

        /// <summary>
        /// Newline-prefixed sensor names per colour, written by MakeMessage. A group has entries
        /// only after its first GenerateEvent.
        /// </summary>
        private Dictionary<string, string> _SensorsMessageStorageRed = new Dictionary<string, string>();
        private Dictionary<string, string> _SensorsMessageStorageYellow = new Dictionary<string, string>();
        private Dictionary<string, string> _SensorsMessageStorageGreen = new Dictionary<string, string>();
        /// <summary>
        /// Last severity per group: "green", "yellow" or "red". It starts at "green".
        /// </summary>
        private Dictionary<string, string> _SensorsSeverityStorage = new Dictionary<string, string>();

        /// <summary>
        /// True when an event was posted for the group during the latest snapshot; it is reset to
        /// false before each group is processed.
        /// </summary>
        private Dictionary<string, bool> _EventWasGenerated = new Dictionary<string, bool>();

        public StateReporter(string name)
        {
            _instName = name;
        }

        public string Name
        {
            get
            {
                return _instName;
            }
        }

        public Dictionary<string, string> GetSensorsSeverityStorage
        {
            get { return _SensorsSeverityStorage; }
        }

        public Dictionary<string, string> GetSensorsMessageStorageGreen
        {
            get { return _SensorsMessageStorageGreen; }
        }

        public Dictionary<string, string> GetSensorsMessageStorageYellow
        {
            get { return _SensorsMessageStorageYellow; }
        }

        public Dictionary<string, string> GetSensorsMessageStorageRed
        {
            get { return _SensorsMessageStorageRed; }
        }

        public Dictionary<string, bool> EventWasGenerated
        {
            get { return _EventWasGenerated; }
        }

        public virtual void Subscribe(IObservable<State> provider)
        {
            try
            {
                if (provider != null)
                    _unsubscriber = provider.Subscribe(this);

                NTrace.post((int)Trace.info, TID, "Subscribe for " + Name + " completed");
            }
            catch (Exception e) { NTrace.post((int)Trace.error, TID, "Subscribe failed, " + e.ToString()); }
        }

        public void OnCompleted()
        {
            try
            {
                NTrace.post((int)Trace.info, TID, "StateReporter for " + Name + " unsubscribe");
                Unsubscribe();
            }
            catch (Exception e) { NTrace.post((int)Trace.error, TID, "OnCompleted failed, " + e.ToString()); }
        }

        public void OnError(Exception error)
        {
        }

        /// <summary>
        /// Empty groups are skipped, so their stored state is kept. The trace after each group can
        /// read the message stores because a non-empty group always reaches GenerateEvent the first
        /// time. The try wraps the whole loop, so an exception in one group skips the remaining
        /// groups.
        /// </summary>
        public void OnNext(State value)
        {
            if (value._id == _instName)
            {
                try
                {
                    NTrace.post((int)Trace.detail, TID, "Begin OnNext, host:[" + _instName + "] ");

                    foreach (var sensorType in value.GetSensorsStateStorage.Keys)
                    {
                        if (value.GetSensorsStateStorage[sensorType].Count != 0)
                        {
                            GetMessageAboutSensorsState(value.GetSensorsStateStorage[sensorType],
                                sensorType, value._FrontEnd, value._vcName);
                            NTrace.post((int)Trace.info, TID, _SensorsSeverityStorage[sensorType] +
                                ": Red State:" + _SensorsMessageStorageRed[sensorType] + "\n; Yellow State:" +
                                _SensorsMessageStorageYellow[sensorType] + "\n; Green State:" + _SensorsMessageStorageGreen[sensorType]);
                        }
                    }
                }
                catch (Exception e) { NTrace.post((int)Trace.error, TID, "OnNext failed, " + e.ToString()); }
                finally { NTrace.post((int)Trace.detail, TID, "End OnNext, host:[" + _instName + "] "); }
            }
        }

        /// <summary>
        /// The loop stops at the first new or changed sensor, since GenerateEvent replaces the
        /// whole snapshot anyway. Sensors that have disappeared trigger nothing. Example: stored
        /// {A: green, B: red} and new {A: green, B: green}. B changed, so the severity is
        /// recomputed as green and a green event is posted.
        /// </summary>
        private void GetMessageAboutSensorsState(Dictionary<string, HealthState> newValue, string sensorType,
            BaseFE FrontEnd, string vcName)
        {
            try
            {
                if (!_SensorsStateStorage.ContainsKey(sensorType))
                {
                    _SensorsStateStorage.Add(sensorType, new Dictionary<string, HealthState>());
                }

                if (!_EventWasGenerated.ContainsKey(sensorType))
                    _EventWasGenerated.Add(sensorType, false);
                else _EventWasGenerated[sensorType] = false;

                if (!_SensorsSeverityStorage.ContainsKey(sensorType))
                    _SensorsSeverityStorage.Add(sensorType, "green");

                var oldStateStorageValuesBySensorType = _SensorsStateStorage[sensorType];

                if (newValue != null && oldStateStorageValuesBySensorType != null
                    && oldStateStorageValuesBySensorType.Count > 0)
                {
                    foreach (var sensorName in newValue.Keys)
                    {
                        if (oldStateStorageValuesBySensorType.ContainsKey(sensorName)
                            && oldStateStorageValuesBySensorType[sensorName] != newValue[sensorName])
                        {
                            GenerateEvent(newValue, _SensorsStateStorage, _SensorsSeverityStorage,
                                sensorType, FrontEnd, vcName);
                            return;
                        }
                        else if (!oldStateStorageValuesBySensorType.ContainsKey(sensorName))
                        {
                            GenerateEvent(newValue, _SensorsStateStorage, _SensorsSeverityStorage, sensorType,
                                FrontEnd, vcName);
                            return;
                        }
                    }

                    // An unchanged group that is red or yellow is reposted on every snapshot; an
                    // unchanged green group posts nothing.
                    if (_SensorsSeverityStorage[sensorType] == "red" ||
                        _SensorsSeverityStorage[sensorType] == "yellow")
                    {
                        PostSensorEvent(FrontEnd, sensorType, _SensorsSeverityStorage[sensorType],
                            _SensorsMessageStorageRed[sensorType], _SensorsMessageStorageYellow[sensorType],
                            _SensorsMessageStorageGreen[sensorType], vcName);
                    }
                }
                else if ((oldStateStorageValuesBySensorType == null || oldStateStorageValuesBySensorType.Count == 0)
                         && newValue != null && newValue.Count > 0)
                {
                    GenerateEvent(newValue, _SensorsStateStorage, _SensorsSeverityStorage, sensorType,
                        FrontEnd, vcName);
                }
            }
            catch
            {
                // Rethrown so that OnNext's handler logs it.
                throw;
            }
        }

        private void GenerateEvent(Dictionary<string, HealthState> newValue,
            Dictionary<string, Dictionary<string, HealthState>> oldValueStorage, Dictionary<string, string> severityStorage,
            string sensorType, BaseFE FrontEnd, string vcName)
        {
            // The stored value is the snapshot's own dictionary object, not a copy.
            oldValueStorage[sensorType] = newValue;
            // MakeMessage must run before PostSensorEvent, since it fills the message stores read
            // next.
            severityStorage[sensorType] = MakeMessage(newValue, sensorType);
            PostSensorEvent(FrontEnd, sensorType, severityStorage[sensorType],
                _SensorsMessageStorageRed[sensorType], _SensorsMessageStorageYellow[sensorType],
                _SensorsMessageStorageGreen[sensorType], vcName);
        }

        /// <summary>
        /// Collects sensor names by colour into the message stores and returns the group severity.
        /// Red outranks yellow regardless of the key order.
        /// </summary>
        public string MakeMessage(Dictionary<string, HealthState> newValue, string sensorType)
        {
            // Example: {A: yellow, B: red, C: green} gives red "\nB", yellow "\nA" and green
            // "\nC", and returns "red".
            string current = "green";
            string red = "";
            string yellow = "";
            string green = "";

            // States other than red, yellow and green go in no list and do not change severity.
            // The list order follows the dictionary's enumeration order.
            foreach (var sensorName in newValue.Keys)
            {
                if (newValue[sensorName] == HealthState.red)
                {
                    red += "\n" + sensorName;
                    current = "red";
                }
                else if (newValue[sensorName] == HealthState.yellow)
                {
                    yellow += "\n" + sensorName;
                    if (current != "red")
                        current = "yellow";
                }
                else if (newValue[sensorName] == HealthState.green)
                {
                    green += "\n" + sensorName;
                }
            }
            _SensorsMessageStorageRed[sensorType] = red;
            _SensorsMessageStorageYellow[sensorType] = yellow;
            _SensorsMessageStorageGreen[sensorType] = green;
            return current;
        }

        private void PostSensorEvent(BaseFE FrontEnd, string sensorType, string current, string red, string yellow, string green, string vcName)
        {
            // The flag is set even when FrontEnd is null and nothing is sent.
            _EventWasGenerated[sensorType] = true;
            if (FrontEnd != null)
            {
                string cylenoEventId = "";
                // The event id follows severity; any string other than the three colours gets the
                // fourth id.
                if (current == "green")
                {
                    cylenoEventId = "VP300";
                }
                else if (current == "yellow")
                    cylenoEventId = "VP301";
                else if (current == "red")
                    cylenoEventId = "VP302";
                else cylenoEventId = "VP303";

                CollectorEvent Event;
                // Non-green events carry the red list, and the yellow list under a header only
                // when it is non-empty; a green event carries the green list.
                if (cylenoEventId != "VP300")
                    Event = new CollectorEvent(cylenoEventId, _instName, "", "", "", sensorType,
                        "\r\n" + red + "\r\n",
                        (String.IsNullOrEmpty(yellow) ? "" : "\r\nSensors in YELLOW state: \r\n" + yellow));
                else
                    Event = new CollectorEvent(cylenoEventId, _instName, "", "", "", sensorType, "\r\n" + green, "");
                Event.VCName = vcName;
                FrontEnd.internalEventCollector(Event);
            }
            else NTrace.post((int)Trace.error, TID, "FrontEnd in StateReporter is null");
        }

        public virtual void Unsubscribe()
        {
            _unsubscriber.Dispose();
        }
    }
}
