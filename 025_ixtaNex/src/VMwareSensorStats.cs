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
