/*
 * Holds one datastore's capacity, I/O rate, latency and storage-scheduler counters, plus the hosts
 * that saw the highest device read and write latency. It is keyed only by datastoreId, and its
 * service id prefixes that key with "DS:".
 */
using System;

namespace ixtaNex
{
    /// <summary>
    /// Capacity and latency of one datastore, keyed by its datastore id.
    /// </summary>
    [Serializable]
    public class VMwareDatastoreStats : MetricClass
    {
        public string datastoreName = "";
        public string datastoreClusterId = "";
        public double free;
        public double usedPct;
        public double provisioned;
        public double pressure;
        public long   totalIOPS;
        public long   totalReadRate;
        public long   totalWriteRate;
        public double maxDeviceLatency;
        public double maxDeviceReadLatency;
        /// <summary>
        /// Names the host behind maxDeviceReadLatency, since the figure alone does not say where it
        /// came from; the write pair works the same way.
        /// </summary>
        public string maxDeviceReadLatencyHost = "";
        public double maxDeviceWriteLatency;
        public string maxDeviceWriteLatencyHost = "";
        public double sdrsNormalizedWriteLatency;
        public double sdrsNormalizedReadLatency;
        public double sdrsOutstandingWriteRequests;
        public double sdrsOutstandingReadRequests;
        public double sdrsWriteIOPS;
        public double sdrsReadIOPS;
        public double siocMaxQueueDepth;
        public double siocNormalizedLatency;
        public double siocAggregatedIOPS;
        public double diskSize;
        public double unknownFilesGB;
        public double VMObservedLatency;
        public int    vmTotal;
        /// <summary>
        /// The sole key: vcName and hostName are not part of EntityID, so equal ids from different
        /// vCenters map to one entity.
        /// </summary>
        public string datastoreId = "";
        public string hostName = "";

        public long   totalDiskUsageRate;
        public double diskUse;
        public string datastoreClusterName = "";
        public string fsType = "";
        public string iormConfiguration = "";
        public string mountPoint = "";
        public string url = "";
        public string vcName = "";

        public override string EntityID
        {
            get { return datastoreId; }
        }

        /// <summary>
        /// Built from EntityID, so it follows any change to the key, e.g. datastoreId "ds-12" gives
        /// "DS:ds-12".
        /// </summary>
        public override string createServiceId()
        {
            return "DS:" + EntityID;
        }
    }
}
