/*
 * A snapshot of one host's sensor health, grouped by monitor target. The constructor loads the
 * sensor-type map and the list of HealthState names into static fields shared by all instances. It
 * then files each VMwareSensorStats under the group its sensor type maps to, keyed by sensor name.
 * Observers read the groups through GetSensorsStateStorage, together with the host id in _id and
 * the front end in _FrontEnd.
 */
using System;
using System.Collections.Generic;
using ixtaNex;
using ixtaNex.FrontEnds;
using LsCommon;

namespace zenleVan
{
    public class State
    {
        /// <summary>
        /// Maps a raw sensor type to a group name; every constructor reassigns it.
        /// </summary>
        private static Dictionary<string, string> _mapObjectsToMonitorTarget = new Dictionary<string, string>();        
        /// <summary>
        /// HealthState names used to accept only health strings that Enum.Parse can convert; it is
        /// filled once.
        /// </summary>
        private static List<string> _healthStateList = new List<string>();

        private Dictionary<string, Dictionary<string, HealthState>> _objectsStateStorage =
            new Dictionary<string, Dictionary<string, HealthState>>();
        private const string TID = "ST";

        public string _id;
        public BaseFE _FrontEnd;
        public string _vcName;


        public State(List<VMwareSensorStats> numericStatus, string hostid)
        {
            // Every construction takes the CimUtil singleton's map. Only if that map is empty are
            // the defaults below added to it.
            _mapObjectsToMonitorTarget = LandaRia.CimMonitor.CimUtil.Util.GetInstance().MonitorTargetSensorType;

            // Add throws on duplicate keys, so the defaults go in only when the map is empty.
            // "voltage" and "power" both map to POWER, so those sensors share one group.
            if (_mapObjectsToMonitorTarget.Count == 0)
            {
                _mapObjectsToMonitorTarget.Add("fan", "FAN");
                _mapObjectsToMonitorTarget.Add("Memory", "RAM");
                _mapObjectsToMonitorTarget.Add("Processors", "PROC");
                _mapObjectsToMonitorTarget.Add("temperature", "TEMP");
                _mapObjectsToMonitorTarget.Add("voltage", "POWER");
                _mapObjectsToMonitorTarget.Add("power", "POWER");
                _mapObjectsToMonitorTarget.Add("Storage", "DISK");
                _mapObjectsToMonitorTarget.Add("SENSOR", "SENSOR");
                _mapObjectsToMonitorTarget.Add("DVS", "DVS");
                _mapObjectsToMonitorTarget.Add("HBA", "HBA");
                _mapObjectsToMonitorTarget.Add("VSW", "VSW");
            }

            try
            {
                if (_healthStateList.Count == 0)
                {
                    var names = Enum.GetNames(typeof (HealthState));
                    _healthStateList = new List<string>(names.Length);
                    _healthStateList.InsertRange(0, names);
                }
                // Any exception is logged and swallowed, so a State can come out partly filled.
                SetCollections(numericStatus, hostid);
            }
            catch (Exception e)
            {
                NTrace.post((int)Trace.error, TID, "error in creating State" + e.ToString());
            }
        }


        /// <summary>
        /// _FrontEnd is assigned after SetCollections has run; it is observers that use it.
        /// </summary>
        public State(List<VMwareSensorStats> numericStatus, string hostid, BaseFE FrontEnd)
            : this(numericStatus, hostid)
        {
            _FrontEnd = FrontEnd;
        }

        public Dictionary<string, Dictionary<string, HealthState>> GetSensorsStateStorage
        {
            get { return _objectsStateStorage; }
        }
        
        /// <summary>
        /// _vcName comes from the first status that has a non-empty vcName.
        /// </summary>
        private void SetCollections(List<VMwareSensorStats> numericStatus, string hostid)
        {
            _id = hostid;
            foreach (var numerStatus in numericStatus)
            {
                if (String.IsNullOrEmpty(_vcName) && !String.IsNullOrEmpty(numerStatus.vcName))
                    _vcName = numerStatus.vcName;

                SetValue(hostid, numerStatus._sensorName, numerStatus.healthState, numerStatus.sensorType);
            }
        }

        /// <summary>
        /// Sensor types missing from the map are ignored. The group is created before the health
        /// check, so a group can exist empty when all its sensors are rejected. The check is
        /// case-sensitive: "green" is accepted and "Green" is rejected. For a duplicate sensor name
        /// the first value is kept and later ones are only traced.
        /// </summary>
        private void SetValue(string hostid, string sensorName, string healthState, string sensorTypeBeforeMap)
        {
            string mapObjValue = "";
            if (_mapObjectsToMonitorTarget.TryGetValue(sensorTypeBeforeMap, out mapObjValue))
            {
                Dictionary<string, HealthState> sensorsState;
                if (!_objectsStateStorage.TryGetValue(mapObjValue, out sensorsState))
                {
                    sensorsState = new Dictionary<string, HealthState>();
                    _objectsStateStorage[mapObjValue] = sensorsState;
                }

                if (!sensorsState.ContainsKey(sensorName) && _healthStateList.Contains(healthState))
                {
                    _objectsStateStorage[mapObjValue].Add(sensorName, (HealthState)Enum.Parse(typeof(HealthState), healthState));
                }
                else NTrace.post((int)Trace.detail, TID, sensorName + " already added in array, or have not health state [" + hostid + "]");
            }
        }
    }
}
