/*
 * Defines the kinds of managed host and a serializable description of one host: name, type, API
 * version, connection settings, switches for metrics, events and datastores, a datastore collector
 * name, auto-balance, failover group, live flag and notes. Some values can be changed after
 * construction through setters, others are fixed by the constructor.
 */
using System;

namespace LandaRia
{
    [Serializable]
    public enum HostType
    {
        VC,
        ESX,
        HypervVMM,
        HyperVStandaloneHost
    }

    [Serializable]
    public class ViHostInfo
    {
        private string _apiVersion;
        private bool _metrics;
        private bool _events;
        private bool _datastores;
        private string _datastoreCollector;
        private bool _autoBalance;
        private string _hostname;
        private HostType _type;
        private HostConnSpec _connSpec;
        private int _failoverGroupID;
        private bool _live;
        private string _notes;

        /// <summary>
        /// Stores every argument as given; MonitoringHost reaches this with live fixed to true and
        /// empty notes.
        /// </summary>
        public ViHostInfo(string hostname, HostType type, string apiVersion, HostConnSpec connSpec,
            bool metrics, bool events, bool autoBalance, int failoverGroupID, bool live, string notes,
            bool datastores, string datastoreCollector)
        {
            _hostname = hostname;
            _type = type;
            _connSpec = connSpec;
            _metrics = metrics;
            _events = events;
            _apiVersion = apiVersion;
            _autoBalance = autoBalance;
            _failoverGroupID = failoverGroupID;
            _live = live;
            _notes = notes;
            _datastores = datastores;
            _datastoreCollector = datastoreCollector;
        }

        public string ApiVersion 
        {
            get
            {
                return _apiVersion;
            }
            set
            {
                _apiVersion = value;
            }
        }

        public bool Metrics
        {
            get { return _metrics; }
            set { _metrics = value; }
        }

        /// <summary>
        /// Events, Datastores, DatastoreCollector, Hostname and Live are read-only, while the other
        /// settings here have setters.
        /// </summary>
        public bool Events
        {
            get { return _events; }
        }

        public bool Datastores
        {
            get { return _datastores; }
        }

        public string DatastoreCollector
        {
            get { return _datastoreCollector; }
        }

        public bool AutoBalance
        {
            get { return _autoBalance; }
            set { _autoBalance = value; }
        }

        public string Hostname
        {
            get { return _hostname; }
        }

        public HostType Type
        {
            get { return _type; }
            set { _type = value; }
        }          

        public HostConnSpec ConnectionSpec
        {
            get { return _connSpec; }
            set { _connSpec = value; }
        }

        public int FailoverGroupID
        {
            get { return _failoverGroupID; }
            set { _failoverGroupID = value; }
        }

        public bool Live
        {
            get { return _live; }
        }
        
        public string Notes
        {
            get { return _notes; }
            set { _notes = value; }
        }

        public override string ToString()
        {
            // Formats the connection spec through its own ToString, so the password shows as a
            // mask; a null spec or version prints as empty text.
            return string.Format("ViHostInfo({0},{1},{2},{3},{4})", _hostname, _apiVersion, _connSpec, _events, _metrics);
        }
    }
}
