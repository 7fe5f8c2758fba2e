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

        public override string EntityID
        {
            get { return vmUniqueId; }
        }

        public override string createServiceId()
        {
            return "VMGUEST:" + EntityID;
        }
    }
}
