/*
 * Holds one host storage adapter's latency, throughput, queue and path figures. It is keyed by
 * host name and adapter name joined with a colon, so the same adapter name on different hosts
 * stays apart; vcName is not part of the key.
 */
using System;

namespace ixtaNex
{
    /// <summary>
    /// Storage adapter (HBA) statistics of one host, keyed by host and adapter name.
    /// </summary>
    [Serializable]
    public class VMwareHostAdapterStats : MetricClass
    {
        public string hostName = "";
        public string adapterName = "";
        public long   maxTotalLatency;
        public long   commandsPS;
        public long   totalWriteLatency;
        public long   totalReadLatency;
        public double OIOsPct;
        public long   writeRate;
        public long   readRate;
        public long   totalUsageRate;
        public long   commandsFailed;
        public long   maxKernelLatency;
        public string maxKernelLatencyType = "";

        public long   totalReads;
        public long   totalWrites;
        public long   totalNumPaths;
        public string model = "";
        public string type = "";
        public string wwn = "";
        public string vcName = "";

        public override string EntityID
        {
            get { return hostName + ":" + adapterName; }
        }

        /// <summary>
        /// Repeats the EntityID parts instead of calling it, e.g. host "esx1" and adapter "vmhba2"
        /// give "VMHOST:HBA:esx1:vmhba2".
        /// </summary>
        public override string createServiceId()
        {
            return "VMHOST:HBA:" + hostName + ":" + adapterName;
        }
    }
}
