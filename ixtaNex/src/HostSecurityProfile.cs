using System;

namespace ixtaNex
{
    /// <summary>
    /// One security setting (service, firewall rule set, lockdown mode) of a host.
    /// </summary>
    [Serializable]
    public class HostSecurityProfile : MetricClass
    {
        public string host = "";
        public string name = "";
        public string value = "";
        public string displayName = "";

        public override string EntityID
        {
            get { return host + ":" + name; }
        }

        public override string createServiceId()
        {
            return EntityID;
        }
    }
}
