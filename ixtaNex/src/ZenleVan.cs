/*
 * Wraps raw VMware statistics as WMI-published metric classes and bundles one collection cycle of
 * them, and also keeps process-wide registries of listeners that are told about settings changes,
 * interval boundaries and shutdown. Each metric class copies its values from a raw stats object
 * when constructed and is listed or looked up by WMI through a per-class repository held by the
 * WMIPerformanceDataProvider singleton. ExportedStatsCollection takes a VMwareStatsCollection,
 * wraps every entry of each keyed collection in the matching metric class, and can render the
 * whole set as tagged text. Notify stores listeners in hashtables guarded by one lock, copies them
 * under that lock and calls them outside it, catching each listener's failure so the others still
 * run. Shutdown listeners are called in ascending priority order, using TupleSorter on the copied
 * tuples.
 */
using LsCommon;
using ixtaNex.FrontEnds;
using ixtaNex.Listeners;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Management.Instrumentation;
using System.Text;

namespace ixtaNex
{
    /// <summary>
    /// Published to WMI as "DatastoreVmStats"; every ManagementProbe field becomes a read-only
    /// property of the instance, so values only change by building a new object from fresh raw
    /// stats.
    /// </summary>
    [Serializable, ManagementEntity(Name = "DatastoreVmStats")]
    internal sealed class DatastoreVmStatsMetric : ExportedMetricClass
    {
        [ManagementProbe]
        public String datastoreName;
        [ManagementProbe]
        public Double usedStorageGB;
        [ManagementProbe]
        public String vmUniqueId;
        [ManagementProbe]
        public String hostName;
        [ManagementProbe]
        public String vmName;
        [ManagementProbe]
        public Int64 commands;
        [ManagementProbe]
        public Int64 readLatency;
        [ManagementProbe]
        public Int64 writeLatency;
        [ManagementProbe]
        public String datastoreId;
        [ManagementProbe]
        public Int64 maxDiskLatency;
        [ManagementProbe]
        public Int64 usageRate;

        /// <summary>
        /// The base constructor receives the raw stats first; importData then fills this instance's
        /// probe fields from the same object, so the fields are set only after base initialisation
        /// has finished.
        /// </summary>
        public DatastoreVmStatsMetric(VMwareDatastoreVmStats internalStats) : base(internalStats)
        {
            importData(internalStats, this);
        }

        /// <summary>
        /// Prefixes the entity id, e.g. an EntityId of "abc" gives "VMGUEST:DSVM:abc"; the other
        /// two metric classes below return EntityId unchanged.
        /// </summary>
        public override string createServiceId() {
            return "VMGUEST:DSVM:"+EntityId;
        }

        /// <summary>
        /// Looked up again on every access, keyed by this class's type, so enumeration and binding
        /// always see whatever the shared provider currently holds for datastore-per-VM stats.
        /// </summary>
        internal static MetricStoreBase MetricStore { get { return WMIPerformanceDataProvider.Instance.GetRepositoryForClass<DatastoreVmStatsMetric>(); } }

        /// <summary>
        /// WMI calls this to list every instance; the repository itself is returned as the
        /// sequence, so MetricStoreBase has to be enumerable.
        /// </summary>
        [ManagementEnumerator]
        public static System.Collections.IEnumerable EnumerateMetrics()
        {
            return MetricStore;
        }

        /// <summary>
        /// WMI calls this to resolve one instance by its key; the repository's GetMetricInst lookup
        /// and the requested id are both handed to the base helper ManagementBing, which produces
        /// the result.
        /// </summary>
        [ManagementBind]
        public static ExportedMetricClass GetInstance(string entityId)
        {
            return ManagementBing(MetricStore.GetMetricInst, entityId);
        }
    }
        
    /// <summary>
    /// Published to WMI as "HostSecurityProfileStats"; all four probes are strings, so every value
    /// imported from the HostSecurityProfile arrives as text.
    /// </summary>
    [Serializable, ManagementEntity(Name = "HostSecurityProfileStats")]
    internal sealed class HostSecurityProfileStats : ExportedMetricClass
    {
        [ManagementProbe]
        public string host;
        [ManagementProbe]
        public string name;
        [ManagementProbe]
        public string value;
        [ManagementProbe]
        public string displayName;

        /// <summary>
        /// Same two-step construction as the datastore class: base setup from the raw profile, then
        /// importData copies the values into the probe fields.
        /// </summary>
        public HostSecurityProfileStats(HostSecurityProfile internalStats) : base(internalStats)
        {
            importData(internalStats, this);
        }

        /// <summary>
        /// No prefix is added here, so the service id and the entity id are the same string.
        /// </summary>
        public override string createServiceId() {
            return EntityId;
        }

        /// <summary>
        /// Resolved per access from the shared provider, keyed by this class's type, the same way
        /// as the other metric classes.
        /// </summary>
        internal static MetricStoreBase MetricStore { get { return WMIPerformanceDataProvider.Instance.GetRepositoryForClass<HostSecurityProfileStats>(); } }

        [ManagementEnumerator]
        public static System.Collections.IEnumerable EnumerateMetrics()
        {
            return MetricStore;
        }

        [ManagementBind]
        public static ExportedMetricClass GetInstance(string entityId)
        {
            return ManagementBing(MetricStore.GetMetricInst, entityId);
        }
    }

    /// <summary>
    /// Published to WMI as "VMSnapshotStats", one instance per snapshot wrapped from a
    /// VMwareVMSnapshot.
    /// </summary>
    [Serializable, ManagementEntity(Name = "VMSnapshotStats")]
    internal sealed class VMSnapshotStats : ExportedMetricClass
    {
        [ManagementProbe]
        public string vmName;
        [ManagementProbe]
        public string vmSnapshotId;
        [ManagementProbe]
        public string vmSnapshotName;
        [ManagementProbe]
        public string vmId;
        /// <summary>
        /// The creation time is published as a string rather than a date type, so WMI clients
        /// receive it as text.
        /// </summary>
        [ManagementProbe]
        public string createTime;
        [ManagementProbe]
        public double size;
        [ManagementProbe]
        public string description;

        /// <summary>
        /// Base setup from the raw snapshot comes first, then importData fills the probe fields.
        /// </summary>
        public VMSnapshotStats(VMwareVMSnapshot internalStats) : base(internalStats)
        {
            importData(internalStats, this);
        }

        /// <summary>
        /// The service id is the entity id unchanged.
        /// </summary>
        public override string createServiceId() {
            return EntityId;
        }

        internal static MetricStoreBase MetricStore { get { return WMIPerformanceDataProvider.Instance.GetRepositoryForClass<VMSnapshotStats>(); } }

        [ManagementEnumerator]
        public static System.Collections.IEnumerable EnumerateMetrics()
        {
            return MetricStore;
        }

        [ManagementBind]
        public static ExportedMetricClass GetInstance(string entityId)
        {
            return ManagementBing(MetricStore.GetMetricInst, entityId);
        }
    }

    /// <summary>
    /// Holds one collection cycle's metrics as flat lists of exported metric objects, one list per
    /// kind of statistic, plus the vem tag and interval taken from the source.
    /// </summary>
    [Serializable]
    internal class ExportedStatsCollection
    {
        public String vem;
        public String clusterName;
        public int interval;
        /// <summary>
        /// Left null when the source cycle has no cluster; ToString checks for this before using
        /// it.
        /// </summary>
        public ClusterMetric cluster;
        public List<ResourcePoolMetric> resourcePool;
        public List<HostPropertiesMetric> hostProps;
        public List<HostStatsMetric> hostStats;
        public List<DatastoreStatsMetric> hostDSS;
        public List<DatastoreClusterMetric> hostDSCluster;
        public List<SensorStatsMetric> sensorStats;
        public List<HostAdapterStatsMetric> hostAdapterStats;
        public List<HostDiskStatsMetric> hostDisks;
        public List<DatastoreHostStatsMetric> datastoreHostStats;
        public List<HostNetStatsMetric> hostNets;
        public List<VMPropertiesMetric> vmProps;
        public List<VMStatsMetric> vmStats;
        public List<VMDiskPropertiesMetric> vmDiskProps;
        public List<VMDiskStatsMetric> vmDisks;
        public List<VMNetStatsMetric> vmNets;
        public List<DatastoreVmStatsMetric> datastoreVmStats;
        public List<HostSecurityProfileStats> hostSecurityProfile;
        public List<VMSnapshotStats> vmSnapshotStats;

        /// <summary>
        /// Starts with an empty vem, a zero interval and empty lists for the metric kinds assigned
        /// here, ready to be filled by callers.
        /// </summary>
        public ExportedStatsCollection()
        {
            vem = "";
            interval = 0;
            resourcePool = new List<ResourcePoolMetric>();
            hostProps = new List<HostPropertiesMetric>();
            hostStats = new List<HostStatsMetric>();
            hostAdapterStats = new List<HostAdapterStatsMetric>();
            hostDisks = new List<HostDiskStatsMetric>();
            hostNets = new List<HostNetStatsMetric>();
            datastoreHostStats = new List<DatastoreHostStatsMetric>();
            hostDSS = new List<DatastoreStatsMetric>();
            sensorStats = new List<SensorStatsMetric>();
            vmProps = new List<VMPropertiesMetric>();
            vmStats = new List<VMStatsMetric>();
            vmDiskProps = new List<VMDiskPropertiesMetric>();
            vmDisks = new List<VMDiskStatsMetric>();
            vmNets = new List<VMNetStatsMetric>();
            datastoreVmStats = new List<DatastoreVmStatsMetric>();
            hostSecurityProfile = new List<HostSecurityProfileStats>();
            vmSnapshotStats = new List<VMSnapshotStats>();
        }

        /// <summary>
        /// Each source collection is optional: a null one produces an empty list rather than null,
        /// so consumers can iterate every list without checking. Entries are wrapped in the order
        /// the source's Values enumerates them. stats itself is read at once, so it must not be
        /// null.
        /// </summary>
        public ExportedStatsCollection(VMwareStatsCollection stats)
        {
            vem = stats.vem;
            interval = stats.interval;

            // The cluster is wrapped only when the source has one; otherwise this field stays
            // null.
            if (stats.cluster != null)
            {
                cluster = new ClusterMetric(stats.cluster);
            }
            resourcePool = new List<ResourcePoolMetric>();
            if (stats.resourcePool != null)
            {
                foreach (VMwareResourcePool obj in stats.resourcePool.Values)
                {
                    resourcePool.Add(new ResourcePoolMetric(obj));
                }
            }
            hostProps = new List<HostPropertiesMetric>();
            if (stats.hostProps != null)
            {
                foreach (VMwareHostProperties obj in stats.hostProps.Values)
                {
                    hostProps.Add(new HostPropertiesMetric(obj));
                }
            }
            hostStats = new List<HostStatsMetric>();
            if (stats.hostStats != null)
            {
                foreach (VMwareHostStats obj in stats.hostStats.Values)
                {
                    hostStats.Add(new HostStatsMetric(obj));
                }
            }
            hostAdapterStats = new List<HostAdapterStatsMetric>();
            if (stats.hostAdapterStats != null)
            {
                foreach (VMwareHostAdapterStats obj in stats.hostAdapterStats.Values)
                {
                    hostAdapterStats.Add(new HostAdapterStatsMetric(obj));
                }
            }
            hostDisks = new List<HostDiskStatsMetric>();
            if (stats.hostDisks != null)
            {
                foreach (VMwareHostDiskStats obj in stats.hostDisks.Values)
                {
                    hostDisks.Add(new HostDiskStatsMetric(obj));
                }
            }
            hostNets = new List<HostNetStatsMetric>();
            if (stats.hostNets != null)
            {
                foreach (VMwareHostNetStats obj in stats.hostNets.Values)
                {
                    hostNets.Add(new HostNetStatsMetric(obj));
                }
            }
            datastoreHostStats = new List<DatastoreHostStatsMetric>();
            if (stats.datastoreHostStats != null)
            {
                foreach (VMwareDatastoreHostStats obj in stats.datastoreHostStats.Values)
                {
                    datastoreHostStats.Add(new DatastoreHostStatsMetric(obj));
                }
            }
            hostDSS = new List<DatastoreStatsMetric>();
            if (stats.hostDSS != null)
            {
                foreach (VMwareDatastoreStats obj in stats.hostDSS.Values)
                {
                    hostDSS.Add(new DatastoreStatsMetric(obj));
                }
            }
            // Datastore clusters are converted like every other kind: each value is wrapped in a
            // DatastoreClusterMetric.
            hostDSCluster = new List<DatastoreClusterMetric>();
            if (stats.hostDSCluster!= null)
            {
                foreach (VMwareDatastoreCluster dsCluster in stats.hostDSCluster.Values)
                {
                    hostDSCluster.Add(new DatastoreClusterMetric(dsCluster));
                }
            }
            sensorStats = new List<SensorStatsMetric>();
            if (stats.sensorStats != null)
            {
                foreach (VMwareSensorStats obj in stats.sensorStats.Values)
                {
                    sensorStats.Add(new SensorStatsMetric(obj));
                }
            }
            vmProps = new List<VMPropertiesMetric>();
            if (stats.vmProps != null)
            {
                foreach (VMwareVMProperties obj in stats.vmProps.Values)
                {
                    vmProps.Add(new VMPropertiesMetric(obj));
                }
            }
            vmStats = new List<VMStatsMetric>();
            if (stats.vmStats != null)
            {
                foreach (VMwareVMStats obj in stats.vmStats.Values)
                {
                    vmStats.Add(new VMStatsMetric(obj));
                }
            }
            vmDiskProps = new List<VMDiskPropertiesMetric>();
            if (stats.vmDiskProps != null)
            {
                foreach (VMwareVMDiskProperties obj in stats.vmDiskProps.Values)
                {
                    vmDiskProps.Add(new VMDiskPropertiesMetric(obj));
                }
            }
            vmDisks = new List<VMDiskStatsMetric>();
            if (stats.vmDisks != null)
            {
                foreach (VMwareVMDiskStats obj in stats.vmDisks.Values)
                {
                    vmDisks.Add(new VMDiskStatsMetric(obj));
                }
            }
            vmNets = new List<VMNetStatsMetric>();
            if (stats.vmNets != null)
            {
                foreach (VMwareVMNetStats obj in stats.vmNets.Values)
                {
                    vmNets.Add(new VMNetStatsMetric(obj));
                }
            }
            datastoreVmStats = new List<DatastoreVmStatsMetric>();
            if (stats.datastoreVmStats != null)
            {
                foreach (VMwareDatastoreVmStats obj in stats.datastoreVmStats.Values)
                {
                    datastoreVmStats.Add(new DatastoreVmStatsMetric(obj));
                }
            }
            hostSecurityProfile = new List<HostSecurityProfileStats>();
            if (stats.hostSecurityProfile != null)
            {
                foreach (HostSecurityProfile obj in stats.hostSecurityProfile.Values)
                {
                    hostSecurityProfile.Add(new HostSecurityProfileStats(obj));
                }
            }
            // The source field is named vmSnapshot, while the list here is vmSnapshotStats.
            vmSnapshotStats = new List<VMSnapshotStats>();
            if (stats.vmSnapshot != null)
            {
                foreach (VMwareVMSnapshot obj in stats.vmSnapshot.Values)
                {
                    vmSnapshotStats.Add(new VMSnapshotStats(obj));
                }
            }
        }

        /// <summary>
        /// Writes an opening VMwareStatsCollection tag, then each metric's own ToString in a fixed
        /// order (cluster, resource pools, host kinds, datastores, sensors, VM kinds,
        /// datastore-per-VM, security profile, snapshots), then a closing tag. Lines end in CRLF.
        /// </summary>
        public override String ToString()
        {
            StringBuilder builder = new StringBuilder();
            // clusterName passes through MetricClass.encode and falls back to the empty string
            // when there is no cluster; vem is appended as is.
            builder.Append("<VMwareStatsCollection " +
                "clusterName='" + MetricClass.encode(cluster != null ? cluster.clusterName : "") + "' " +
                "vem='" + vem + "' " +
                ">\r\n");
            if (cluster != null) {
                builder.Append(cluster.ToString());
            }
            foreach (ResourcePoolMetric metric in resourcePool) {
                builder.Append(metric.ToString());
            }
            foreach (HostPropertiesMetric metric in hostProps) {
                builder.Append(metric.ToString());
            }
            foreach (HostStatsMetric metric in hostStats) {
                builder.Append(metric.ToString());
            }
            foreach (HostDiskStatsMetric metric in hostDisks)
            {
                builder.Append(metric.ToString());
            }
            foreach (HostNetStatsMetric metric in hostNets)
            {
                builder.Append(metric.ToString());
            }
            foreach (DatastoreHostStatsMetric metric in datastoreHostStats)
            {
                builder.Append(metric.ToString());
            }
            foreach (DatastoreStatsMetric metric in hostDSS) {
                builder.Append(metric.ToString());
            }
            foreach (SensorStatsMetric metric in sensorStats) {
                builder.Append(metric.ToString());
            }
            foreach (VMPropertiesMetric metric in vmProps) {
                builder.Append(metric.ToString());
            }
            foreach (VMStatsMetric metric in vmStats) {
                builder.Append(metric.ToString());
            }
            foreach (VMDiskPropertiesMetric metric in vmDiskProps) {
                builder.Append(metric.ToString());
            }
            foreach (VMDiskStatsMetric metric in vmDisks) {
                builder.Append(metric.ToString());
            }
            foreach (VMNetStatsMetric metric in vmNets) {
                builder.Append(metric.ToString());
            }
            foreach (DatastoreVmStatsMetric metric in datastoreVmStats)
            {
                builder.Append(metric.ToString());
            }
            foreach (HostSecurityProfileStats metric in hostSecurityProfile)
            {
                builder.Append(metric.ToString());
            }
            foreach (VMSnapshotStats metric in vmSnapshotStats)
            {
                builder.Append(metric.ToString());
            }
            builder.Append("</VMwareStatsCollection>\r\n");
            return builder.ToString();
        }
    }

    /// <summary>
    /// Registries are keyed by the listener object itself, so registering the same object twice
    /// replaces its name instead of adding a second entry. Signal methods copy the entries under
    /// the lock and invoke outside it, so a callback may add or remove listeners without
    /// deadlocking or changing a table while it is being enumerated; a listener removed after the
    /// copy is still signalled once.
    /// </summary>
    public static class Notify
    {
        /// <summary>
        /// Trace tag put on every message this class posts.
        /// </summary>
        const string TID = "NOTFY";
        /// <summary>
        /// One lock guards all four tables; a Monitor lock is reentrant, so removeAll can call the
        /// other remove methods while holding it.
        /// </summary>
        static private object _lock = new Object();
        static private Hashtable _settingsListeners = new Hashtable();
        static private Hashtable _intervalListeners = new Hashtable();
        static private Hashtable _shutdownListeners = new Hashtable();
        /// <summary>
        /// Keyed like _shutdownListeners; add and remove update both tables together, so every
        /// shutdown listener has a priority entry.
        /// </summary>
        static private Hashtable _priority = new Hashtable();

        /// <summary>
        /// Settings removal is attempted for any object, since that table accepts plain objects;
        /// the interval and shutdown tables are touched only when the caller implements the
        /// matching interface. Removing an unregistered caller does nothing.
        /// </summary>
        static public void removeAll(object caller)
        {
            lock (_lock)
            {
                removeSettingsListener(caller);
                if (caller is IntervalListener)
                {
                    deleteIntervalListener((IntervalListener)caller);
                }
                if (caller is ShutdownListener)
                {
                    removeShutdownListener((ShutdownListener)caller);
                }
            }
        }

        /// <summary>
        /// The indexer overwrites any existing entry for caller. A null name or null caller throws
        /// before anything is stored, since Clone is called on the name and Hashtable rejects null
        /// keys.
        /// </summary>
        static public void addSettingsListener(String name, Object caller) {
            lock (_lock)
            {
                _settingsListeners[caller] = name.Clone();
                NTrace.post(3, TID, String.Format("addSettingsListener: name={0}, type={1}. Size of _settingsListeners cache = {2}.", name, caller.GetType().ToString(), _settingsListeners.Count));
            }
        }

        /// <summary>
        /// A caller that is not registered is ignored without logging.
        /// </summary>
        static public void removeSettingsListener(Object caller) {
            lock (_lock)
            {
                if (_settingsListeners.ContainsKey(caller))
                {
                    String name = (String)_settingsListeners[caller];
                    _settingsListeners.Remove(caller);
                    NTrace.post(3, TID, String.Format("removeSettingsListener: name={0}, type={1}. Size of _settingsListeners cache = {2}.", name, caller.GetType().ToString(), _settingsListeners.Count));
                }
            }
        }

        /// <summary>
        /// The copy step casts every key to SettingsListener, so each object passed to
        /// addSettingsListener must implement it. Call order follows Hashtable enumeration, which
        /// is not registration order.
        /// </summary>
        static public void signalSettingsListeners() {
            ArrayList settingsListenersCopy = new ArrayList();
            lock (_lock) {
                foreach (SettingsListener caller in _settingsListeners.Keys) {
                    String name = (String)_settingsListeners[caller];
                    settingsListenersCopy.Add(new object[] { caller, name });
                }
            }
            foreach (object[] tuple in settingsListenersCopy)
            {
                SettingsListener caller = (SettingsListener)tuple[0];
                String name = (String)tuple[1];
                try
                {
                    NTrace.post(3, TID, "Signal: Settings Change: " + name);
                    // A throwing listener is logged at level 2 with its stack trace and the loop
                    // carries on to the next one.
                    caller.onSettingsChange();
                }
                catch (Exception e)
                {
                    NTrace.post(2,TID, "Signal: failure signaling " + name 
                        + ", " + e.Message + ", " + e.StackTrace);
                }
            }
            NTrace.post(3, TID, "Signal: finished SettingsListeners");
        }

        /// <summary>
        /// Re-adding the same listener replaces its name; there is never more than one entry per
        /// object.
        /// </summary>
        static public void addIntervalListener(String name, IntervalListener caller) {
            lock (_lock)
            {
                _intervalListeners[caller] = name.Clone();
                NTrace.post(3, TID, String.Format("addIntervalListener: name={0}, type={1}. Size of _intervalListeners cache = {2}.", name, caller.GetType().ToString(), _intervalListeners.Count));
            }
        }

        /// <summary>
        /// Missing listeners are ignored, so calling this twice is harmless.
        /// </summary>
        static public void deleteIntervalListener(IntervalListener caller) {
            lock (_lock)
            {
                if (_intervalListeners.ContainsKey(caller)) {
                    String name = (String)_intervalListeners[caller];
                    _intervalListeners.Remove(caller);
                    NTrace.post(3, TID, String.Format("deleteIntervalListener: name={0}, type={1}. Size of _intervalListeners cache = {2}.", name, caller.GetType().ToString(), _intervalListeners.Count));
                }
            }
        }

        /// <summary>
        /// atBegin picks which callback each listener gets: true calls beginInterval, false calls
        /// endInterval. Every listener in the copy gets the same one.
        /// </summary>
        static public void signalIntervalListeners(Boolean atBegin) {
            ArrayList intervalListenersCopy = new ArrayList();
            lock (_lock) {
                foreach (IntervalListener caller in _intervalListeners.Keys) {
                    String name = (String) _intervalListeners[caller];
                    intervalListenersCopy.Add(new object[] { caller, name });
                }
            }
            foreach (object[] tuple in intervalListenersCopy)
            {
                IntervalListener caller = (IntervalListener)tuple[0];
                String name = (String)tuple[1];
                try
                {
                    // Each call is traced at level 3 before it is made, so a listener that hangs
                    // can be spotted by its last trace line.
                    if (atBegin) {
                        NTrace.post(3, TID, "Signal: beginning performance interval: " + name);
                        caller.beginInterval();
                    } else {
                        NTrace.post(3, TID, "Signal: end performance interval: " + name);
                        caller.endInterval();
                    }
                }
                catch (Exception e) {
                    NTrace.post(2, TID,"Signal: failure signaling " + name + ", " + e.Message
                        + ", " + e.StackTrace);
                }
            }
            NTrace.post(3, TID,"Signal: finished IntervalListeners");
        }

        /// <summary>
        /// Both the name and the priority are overwritten when an already registered listener is
        /// added again, so its last priority wins.
        /// </summary>
        static public void addShutdownListener(String name, ShutdownListener  caller, Int32 priority) {
            lock (_lock)
            {
                _shutdownListeners[caller] = name.Clone();
                _priority[caller] = priority;
                NTrace.post(3, TID, string.Format("addShutdownListener: name={0}, type={1}. Size of _shutdownListeners cache = {2}. Size of _priority cache = {3}.", name, caller.GetType().ToString(), _shutdownListeners.Count, _priority.Count));
            }
        }

        /// <summary>
        /// Removes from both tables inside one lock, so no signal can see a listener with a name
        /// but no priority.
        /// </summary>
        static public void removeShutdownListener(ShutdownListener caller) {
            lock (_lock)
            {
                if (_shutdownListeners.ContainsKey(caller))
                {
                    String name = (String)_shutdownListeners[caller];
                    _shutdownListeners.Remove(caller);
                    _priority.Remove(caller);
                    NTrace.post(3, TID, string.Format("removeShutdownListener: name={0}, type={1}. Size of _shutdownListeners cache = {2}. Size of _priority cache = {3}.", name, caller.GetType().ToString(), _shutdownListeners.Count, _priority.Count));
                }
            }
        }

        /// <summary>
        /// Tuples are built as {priority, listener, name} and sorted ascending by priority, so
        /// lower numbers shut down first; e.g. priorities 10, 1 and 5 run in the order 1, 5, 10.
        /// Equal priorities have no guaranteed order.
        /// </summary>
        static public void signalShutdownListeners() {
            ArrayList shutdownListenersCopy = new ArrayList();
            lock (_lock) {
                foreach (ShutdownListener caller in _shutdownListeners.Keys) {
                    String name = (String)_shutdownListeners[caller];
                    shutdownListenersCopy.Add(new object[]{_priority[caller],caller,name});
                }
            }

            TupleSorter sorter = new TupleSorter();

            shutdownListenersCopy.Sort(sorter);
            for (int i = 0; i < shutdownListenersCopy.Count; i++) {
                object[] tuple = (object[])shutdownListenersCopy[i];
                // The priority was stored as a boxed Int32, so this unboxing cast matches the
                // stored type.
                int priority = (int)tuple[0];
                ShutdownListener caller = (ShutdownListener)tuple[1];
                String name = (String) tuple[2];
                try {
                    NTrace.post(3, TID, "Signal: shutting down: " + priority + "-" + name);
                    caller.shutdown();
                }
                catch (Exception e) {
                    // Failures here log only the message, without the stack trace the other signal
                    // methods include, and shutdown continues with the next listener.
                    NTrace.post(2, TID, "Signal: shutdown failed on " + name +", "+ e.Message );
                }
            }
            NTrace.post(3, TID, "Signal: finished ShutdownListeners");
        }
    }

    /// <summary>
    /// Orders the object-array tuples used by signalShutdownListeners by their first element, which
    /// must be a boxed int.
    /// </summary>
    public class TupleSorter : System.Collections.IComparer
    {
        int System.Collections.IComparer.Compare(object x, object y)
        {
            object[] tupleX = (object[])x;
            object[] tupleY = (object[])y;
            // Subtraction gives the sign the sort needs: comparing priority 3 with 7 returns -4,
            // placing 3 first.
            return (int)tupleX[0] - (int)tupleY[0];
        }
    }

    /// <summary>
    /// A directed link between two node ids, from FromNodeId to ToNodeId.
    /// </summary>
    [Serializable]
    public class TopologyAssociation
    {
        private string fromNodeId;
        private string toNodeId;

        /// <summary>
        /// Both ids start as empty strings rather than null.
        /// </summary>
        public TopologyAssociation()
        {
            fromNodeId = string.Empty;
            toNodeId = string.Empty;
        }

        /// <summary>
        /// Values are stored as given; nothing checks them, so null or empty ids are kept.
        /// </summary>
        public TopologyAssociation(string fromNodeId, string toNodeId)
        {
            this.fromNodeId = fromNodeId;
            this.toNodeId = toNodeId;
        }

        public string FromNodeId
        {
            get { return fromNodeId; }
            set { fromNodeId = value; }
        }

        public string ToNodeId
        {
            get { return toNodeId; }
            set { toNodeId = value; }
        }
    }

}
