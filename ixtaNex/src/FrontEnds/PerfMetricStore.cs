/*
 * Keeps one MetricStore per exported metric class and routes incoming metric instances to the
 * store whose ClassType matches the instance's type. The constructor builds a lookup table from
 * each public store's ClassType to the store itself. GetClassRepository and both
 * AddPerformanceData overloads read that table, and Clear empties every store in it. Instances of
 * a type with no store are logged as a warning and dropped instead of raising an error. Disposal,
 * whether explicit or by the finalizer, clears all stores once, guarded by a flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ixtaNex.FrontEnds
{
    internal sealed class PerfMetricStore : IPerfMetricStore, IDisposable
    {
        /// <summary>
        /// Tag passed with each NTrace.post call made by this class.
        /// </summary>
        private const string TID = "WMIMS";

        #region Members
        public readonly MetricStore<ClusterMetric> Cluster = new MetricStore<ClusterMetric>();
        public readonly MetricStore<ResourcePoolMetric> ResourcePool = new MetricStore<ResourcePoolMetric>();
        public readonly MetricStore<HostPropertiesMetric> HostProperties = new MetricStore<HostPropertiesMetric>();
        public readonly MetricStore<HostStatsMetric> HostStats = new MetricStore<HostStatsMetric>();
        public readonly MetricStore<HostDiskStatsMetric> HostDiskStats = new MetricStore<HostDiskStatsMetric>();
        public readonly MetricStore<HostAdapterStatsMetric> HostAdapterStats = new MetricStore<HostAdapterStatsMetric>();
        public readonly MetricStore<HostNetStatsMetric> HostNetStats = new MetricStore<HostNetStatsMetric>();
        public readonly MetricStore<DatastoreHostStatsMetric> DatastoreHostStats = new MetricStore<DatastoreHostStatsMetric>();
        public readonly MetricStore<DatastoreStatsMetric> DatastoreStats = new MetricStore<DatastoreStatsMetric>();
        public readonly MetricStore<DatastoreClusterMetric> DatastoreCluster = new MetricStore<DatastoreClusterMetric>();
        public readonly MetricStore<SensorStatsMetric> SensorStats = new MetricStore<SensorStatsMetric>();
        public readonly MetricStore<VMPropertiesMetric> VMProperties = new MetricStore<VMPropertiesMetric>();
        public readonly MetricStore<VMStatsMetric> VMStats = new MetricStore<VMStatsMetric>();
        public readonly MetricStore<VMDiskStatsMetric> VMDiskStats = new MetricStore<VMDiskStatsMetric>();
        public readonly MetricStore<VMDiskPropertiesMetric> VMDiskProperties = new MetricStore<VMDiskPropertiesMetric>();
        public readonly MetricStore<VMNetStatsMetric> VMNetStats = new MetricStore<VMNetStatsMetric>();
        public readonly MetricStore<DatastoreVmStatsMetric> DatastoreVmStats = new MetricStore<DatastoreVmStatsMetric>();
        public readonly MetricStore<HostSecurityProfileStats> HostSecurityProfile = new MetricStore<HostSecurityProfileStats>();
        public readonly MetricStore<VMSnapshotStats> VMSnapshotStats = new MetricStore<VMSnapshotStats>(); 
        #endregion

        /// <summary>
        /// Keys are matched by exact Type equality, so an instance of a subclass of a registered
        /// type finds no store.
        /// </summary>
        private Dictionary<Type, MetricStoreBase> _classesMetricStoreTable;

        public PerfMetricStore()
        {
            // If two stores reported the same ClassType, the collection initializer's Add would
            // throw ArgumentException here, during construction.
            _classesMetricStoreTable = new Dictionary<Type, MetricStoreBase>()
            {
                { Cluster.ClassType,          Cluster },
                { ResourcePool.ClassType,     ResourcePool },
                { HostProperties.ClassType,   HostProperties },
                { HostStats.ClassType,        HostStats },
                { HostDiskStats.ClassType,    HostDiskStats },
                { HostAdapterStats.ClassType, HostAdapterStats },
                { HostNetStats.ClassType,     HostNetStats },
                { DatastoreHostStats.ClassType,     DatastoreHostStats },
                { DatastoreStats.ClassType,   DatastoreStats },
                { DatastoreCluster.ClassType,   DatastoreCluster },
                { SensorStats.ClassType,      SensorStats },
                { VMProperties.ClassType,     VMProperties },
                { VMStats.ClassType,          VMStats },
                { VMDiskStats.ClassType,      VMDiskStats },
                { VMDiskProperties.ClassType, VMDiskProperties },
                { VMNetStats.ClassType,        VMNetStats },
                { DatastoreVmStats.ClassType,        DatastoreVmStats },
                { HostSecurityProfile.ClassType,        HostSecurityProfile },
                { VMSnapshotStats.ClassType,        VMSnapshotStats },
            };
        }

        #region Methods
        /// <summary>
        /// Returns null when no store is keyed by classType, because TryGetValue leaves the out
        /// value at its default; a null classType throws from the dictionary.
        /// </summary>
        public MetricStoreBase GetClassRepository(Type classType)
        {
            MetricStoreBase metricInst;
            _classesMetricStoreTable.TryGetValue(classType, out metricInst);
            return metricInst;
        }

        public void AddPerformanceData<T>(IEnumerable<T> metricInstList) where T : ExportedMetricClass
        {
            if (metricInstList == null) throw new ArgumentNullException("metricInstList");

            MetricStoreBase store;
            // The lookup uses the compile-time T, not each element's runtime type. For example, a
            // list typed as IEnumerable<ExportedMetricClass> holding registered subclasses matches
            // nothing unless a store is keyed by that declared type, and the whole list is logged
            // and dropped.
            if (_classesMetricStoreTable.TryGetValue(typeof(T), out store))
            {
                foreach (T metricInst in metricInstList)
                {
                    store.AddMetricInst(metricInst);
                }
            }
            else
            {
                // A missing handler is only traced, so callers get no error and the data is
                // silently discarded.
                NTrace.post((int)NTrace.LEVEL_WARN, TID, "No handler found for metric instance. Type: " + typeof(T).FullName + ".");
            }
        }

        public void AddPerformanceData(ExportedMetricClass metricInst)
        {
            if (metricInst == null) throw new ArgumentNullException("metricInst");

            MetricStoreBase store;
            // Uses the runtime type, so this overload routes correctly even when the caller holds
            // the instance through the base type.
            if (_classesMetricStoreTable.TryGetValue(metricInst.GetType(), out store))
            {
                store.AddMetricInst(metricInst);
            }
            else
            {
                NTrace.post((int)NTrace.LEVEL_WARN, TID, "No handler found for metric instance. Type: " + metricInst.GetType().FullName + ".");
            }
        }

        public void Clear()
        {
            // ToList takes a snapshot of the values so ForEach runs over a fixed list of stores.
            _classesMetricStoreTable.Values.ToList().ForEach(m => m.Clear());
        }

        ~PerfMetricStore()
        {
            // Passes false so that SuppressFinalize is not called from within the finalizer; the
            // stores are still cleared.
            Dispose(false);
        }

        protected void Dispose(bool disposing)
        {
            if (!m_disposed)
            {
                // The flag is set before Clear runs, so if Clear throws, later calls do not retry
                // the work; each instance clears its stores at most once.
                m_disposed = true;

                if (disposing)
                {
                    // Only the explicit Dispose path suppresses the finalizer; after that, the
                    // object is not finalized later.
                    GC.SuppressFinalize(this);
                }

                Clear();
            }
        }
        #endregion

        #region IDsiposable Members
        private bool m_disposed;

        public void Dispose()
        {
            try
            {
                // Exceptions from clearing are traced at error level and swallowed, so Dispose
                // never throws to its caller. Because the flag is already set, a failed clear is
                // not attempted again.
                Dispose(true);
            }
            catch (Exception ex)
            {
                NTrace.post((int)NTrace.LEVEL_ERROR, TID, ex.ToString());
            }
        }
        #endregion
    }
}
