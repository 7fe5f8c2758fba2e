using System;

namespace ixtaNex
{
    /// <summary>
    /// One hardware sensor reading of a host, keyed by host and sensor name.
    /// </summary>
    [Serializable]
    public class VMwareSensorStats : MetricClass
    {
        public string hostName = "";
        public string baseUnits = "";
        public double actualValue;
        public string healthState = "";
        public string sensorName = "";
        public string sensorType = "";
        public string rateUnits = "";
        public string vcName = "";
        private bool _sensorStatusClass;
        private string _reportedName;

        public VMwareSensorStats() { }

        /// <summary>
        /// sensorStatusClass: the sensor's name ends in its status after a colon (a hardware status
        /// sensor), else in a status trailer; _sensorName strips it as removeStatus does.
        /// </summary>
        public VMwareSensorStats(bool sensorStatusClass)
        {
            _sensorStatusClass = sensorStatusClass;
        }

        /// <summary>
        /// The sensor's name as the host reports it (else sensorName); setting it sets sensorName
        /// to that name without its status.
        /// </summary>
        public string _sensorName
        {
            get { return _reportedName ?? sensorName; }
            set
            {
                _reportedName = value;
                sensorName = removeStatus(value, _sensorStatusClass);
            }
        }

        public override string EntityID
        {
            get { return hostName + ":" + sensorName; }
        }

        public override string createServiceId()
        {
            return "VMHOST:SENSOR:" + EntityID;
        }
    }
}
