/*
 * A ViHostInfo that also carries the EsxObject array to monitor.
 */
using System;

namespace LandaRia
{
    [Serializable]
    public class MonitoringHost : ViHostInfo
    {
        private EsxObject[] _objects;

        /// <summary>
        /// Live is always passed to the base as true and Notes as an empty string; callers of this
        /// constructor cannot set either.
        /// </summary>
        public MonitoringHost(string hostname, HostType type, string apiString, HostConnSpec connSpec,
            bool metrics, bool events, bool autoBalance, int failoverGroupID, EsxObject[] objects, bool datastores, string datastoreCollector)
            : base(hostname, type, apiString, connSpec, metrics, events, autoBalance, failoverGroupID, true, "", datastores, datastoreCollector)
        {
            _objects = objects;
        }

        public EsxObject[] Objects
        {
            get { return _objects; }
        }
    }
}
