/*
 * Holds one performance sample of a virtual machine (CPU, memory, disk, network, snapshot and
 * guest state) as a serializable MetricClass record keyed by vmUniqueId alone. Its service id
 * takes the same "VMGUEST:" form as VMwareVMProperties, so a sample and the VM's configuration can
 * land on one service id. Per-adapter figures are held in VMwareVMNetStats under their own key.
 */
using System;

namespace ixtaNex
{
    /// <summary>
    /// Performance sample of one virtual machine, keyed by its unique id.
    /// </summary>
    [Serializable]
    public class VMwareVMStats : MetricClass
    {
        public long   cpuAllocLimit;
        public int    cpuCount;
        public double cpuLatency;
        public double cpuReadyPct;
        public long   cpuUsageMhz;
        public double cpuUsedPct;
        public double cpuWaitPct;
        public double cpuSwapWaitPct;
        public double cpuCoStopPct;
        public double cpuIdlePct;
        public long   diskMaxTotalLatency;
        public string hostName = "";
        public double memoryActiveMB;
        public double memoryActivePct;
        public long   memoryAllocLimit;
        public long   memoryAllocReservation;
        public long   memoryAllocation;
        public double memoryBalloonPct;
        public double memoryLatency;
        public long   memoryMaximum;
        public long   memoryShared;
        public double memorySwapRate;
        public double memoryUsedPct;
        public long   totalDiskUsageRate;
        public long   totalNetUsageRate;
        public long   totalDiskIOPS;
        public string powerState = "";
        public double snapshotsSize;
        public string vmName = "";
        public int    snapshotAge;
        public long   outstandingIOs;
        public int    hostCpuMGz;
        public long   droppedPacketsTotal;
        public string poolId = "";
        public double usedStorage;
        public string switchName = "";
        public string toolsVersion = "";
        public long   commandsFailed;
        public string vmUniqueId = "";

        // Written by the collector service (023); the counters add up into the long and double ones.
        public long   cpuAllocReservation;
        public int    cpuShares;
        public double cpuSystemPct;
        public long   idleSec;
        public long   usedSec;
        public long   memoryMinimum;
        public long   memoryOverhd;
        public long   memoryOverhdFromProperties;
        public double memoryConfigMaximum;
        public int    memoryShares;
        public long   memorySwapped;
        public long   memorySwapin;
        public long   memorySwapout;
        public long   memoryCompressed;
        public long   memoryCompressionRate;
        public long   memoryDecompressionRate;
        public long   memoryZipped;
        public long   memoryZipSaved;
        public long   memoryllSwapInRate;
        public long   memoryllSwapOutRate;
        public string DiskFreeMB = "";
        public string DiskFreePct = "";
        public string DiskFreePctNames = "";
        /// <summary>
        /// The only field with a non-default start value: -1 instead of 0, so a sample in which no
        /// disk figure was set stays distinct from one that reports 0 percent free.
        /// </summary>
        public long   minFreePct = -1;
        public string minFreePctDiskName = "";
        public bool   guestHeartbeat;
        public string guestHeartbeatStatus = "";
        public string guestHostName = "";
        public string htSharing = "";
        public string overallStatus = "";
        public string procAffinity = "";
        public bool   toolsActive;
        public long   upTime;
        public string vmState = "";
        /// <summary>
        /// Left at DateTime.MinValue when never assigned, so a reader cannot assume every record
        /// carries a real sample time.
        /// </summary>
        public DateTime sample;
        public int    sampleSecs;

        public override string EntityID
        {
            // Unlike VMwareVMNetStats, which appends the adapter name, the key is the VM id on its
            // own; an unset vmUniqueId gives the key "" and the service id "VMGUEST:".
            get { return vmUniqueId; }
        }

        public override string createServiceId()
        {
            return "VMGUEST:" + EntityID;
        }
    }
}
