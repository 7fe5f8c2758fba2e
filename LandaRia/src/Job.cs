/*
 * Serializable work item bundling an identifier, collector options, a DataFilter, a
 * MonitoringHost, a monitored flag, a reference string and a list of licensed host names. All
 * values are set by a constructor and exposed read-only.
 */
using System;
using Cyleno.LicenseServer;

namespace LandaRia
{
    [Serializable]
    public class Job : IPollResult
    {
        private string _id;
        private string _mor;
        private LsCommon.CollectorOptions _options;
        private DataFilter _filter;
        private MonitoringHost _monitoringHosts;
        private bool _monitored;
        private string[] _licensedHosts; 
        /// <summary>
        /// The parameterless form leaves every reference null, including the reference string and
        /// licensed hosts, but sets Monitored to true.
        /// </summary>
        public Job()
        {
            _id = null;
            _options = null;
            _filter = null;
            _monitoringHosts = null;
            _monitored = true;
        }

        public Job(string jobId, LsCommon.CollectorOptions options, 
            DataFilter dataFilter, MonitoringHost hosts, bool monitored, string mor, string[] licensedHosts)
        {
            _id = jobId;
            _options = options;
            _filter = dataFilter;
            _monitoringHosts = hosts;
            _monitored = monitored;
            _mor = mor;
            _licensedHosts = licensedHosts;
        }

        public string Id
        {
            get { return _id; }
        }

        public string MOR
        {
            get { return _mor; }
        }

        public LsCommon.CollectorOptions Options
        {
            get { return _options; }
        }

        public DataFilter DataFilter
        {
            get { return _filter; }
        }

        public MonitoringHost MonitoringHosts
        {
            get { return _monitoringHosts; }
        }

        public bool Monitored
        {
            get { return _monitored; }
        }
        public string[] LicensedHosts
        {
            // Returned as the stored array, not a copy; it is null for a Job built with the
            // parameterless constructor.
            get { return _licensedHosts; }
        }
    }
}
