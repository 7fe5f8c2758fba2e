/*
 * Holds one host's performance sample: CPU, memory, swap, compression, disk, network, latency,
 * replication and VM-count figures, plus boot, server and sample times. Values arrive as strings
 * through MetricClass.setField, which converts each one by its field's declared type, so a field's
 * type decides what text it accepts. Identity is the host name alone, and the service ID matches
 * the one VMwareHostProperties gives the same host. Records sort by host name ignoring case
 * through the base CompareTo.
 */
using ixtaNex;
using System;
using ixtaNex.Utils;

namespace ixtaNex
{
    [Serializable]
    public class VMwareHostStats : MetricClass
    {
        public string   clusterId;
        public string   hostName;                 // vmHostName

        /// <summary>
        /// Like every DateTime field here, ToString writes it as ticks and setField restores it
        /// from ticks.
        /// </summary>
        public DateTime bootTime;
        public long     cpuFairness;
        public double   cpuGuestUsedPct;
        public long     cpuReservedCapacity;     // cpu.reservedCapacity
        /// <summary>
        /// Long fields such as this reject fractional text like "812.5" in setField, because
        /// Convert.ToInt64 throws and the error is logged. Double fields such as cpuUsedPct accept
        /// that text.
        /// </summary>
        public long     cpuUsageMhz;
        public double   cpuUsedPct;
        public long     cpuTotalGuestUsed;
        public long     memoryFree;
        public long     memoryOverhd;
        public double   memoryPressure;
        public long     memoryReservedCapacity;
        public double   memoryShared;
        public long     memorySharedCommon;
        public long     memorySwapin;
        public long     memorySwapout;
        public long     memorySwapped;
        public long     memorySwapRate;
        public long     memorySysHeapSize;
        public long     memoryTotalMem;
        public long     memoryUsageMb;
        public double   memoryUsedPct;
        public string   overallStatus;
        public DateTime sample;
        public long     serverDelta;
        public DateTime serverTime;
        public long     sysCpuIdle;
        public long     sysCpuUsed;
        public string   uuId;
        public double   vmMemoryTotal;

        public long memoryCompressed;
        public long memoryCompressionRate;
        public long memoryDecompressionRate;
        public double memoryBalloonPct;
        public long totalDiskUsageRate;
        public long totalNetUsageRate;
        public long totalDiskIOPS;
        public long totalCommandsPS;
        public long totalNumPaths;

        public long vmActive;
        public long vmShutdown;
        public long vmSuspended;
        public long vmTotal;
        
        //added for diskstat conversion from api2 to api25
        public long totalDiskKb; //diskUsage
        public long totalNetKb; //netUsage

        public long maxDiskIops;
        public long maxTotalReadLatency;

        public string vcName;
        public string clusterName;
        public double cpuCoStopPct;

        public long droppedPacketsTotal;

        public long maxKernelLatency;
        public string maxKernelLatencyType;
        public long commandsFailed;
        public bool maintenanceModeEnabled;
        public long totalvCpuPowerOnVm;
        public double cpuPressure;
		public long vCpuCount;

        // Added during VC/ESX update
        public int cpuMhz;                     //cpuMhz
        public double cpuReadyPct;
        public double cpuIdlePct;
        public double cpuLatency;
        public long diskMaxTotalLatency;
        public long hbrNetRx;
        public long hbrNetTx;
        public long hbrNumVms;
        public double memoryActive;
        public double memoryAvail;
        public double memoryAvailPct;
        public long memoryFairness;
        public double memoryLatency;
        public long memoryllSwapInRate;
        public long memoryllSwapOutRate;

        /// <summary>
        /// Fields not named here, e.g. totalDiskUsageRate, totalNetUsageRate, totalCommandsPS,
        /// totalNumPaths, memoryBalloonPct, cpuIdlePct and memoryFairness, start at 0 by default.
        /// Strings start empty, so EntityID is never null on a fresh object.
        /// </summary>
        public VMwareHostStats()
        {
            clusterId                = "";
            hostName                 = "";
            // One DateTimeUtil.Now() reading is taken here and serverTime copies it below, so the
            // two times match until either is set.
            bootTime                 = DateTimeUtil.Now() ;
            cpuFairness              = 0;
            cpuGuestUsedPct          = 0.0;
            cpuMhz                   = 0;
            cpuReservedCapacity      = 0;
            cpuTotalGuestUsed        = 0;
            cpuUsageMhz              = 0;
            cpuUsedPct               = 0.0;
            memoryActive             = 0.0;
            memoryAvail              = 0.0;
            memoryAvailPct           = 0.0;
            memoryFree               = 0;
            memoryOverhd             = 0;
            memoryPressure           = 0.0;
            memoryReservedCapacity   = 0;
            memoryShared             = 0.0;
            memorySharedCommon       = 0;
            memorySwapin             = 0;
            memorySwapout            = 0;
            memorySwapped            = 0;
            memorySwapRate           = 0;
            memorySysHeapSize        = 0;
            memoryTotalMem           = 0;
            memoryUsageMb            = 0;
            memoryUsedPct            = 0.0;
            memoryCompressed         = 0;
            memoryCompressionRate    = 0;
            memoryDecompressionRate  = 0;
            overallStatus            = "";
            // DateTime.MinValue is 0 ticks, so an unset sample is dumped by ToString as value '0'.
            sample                   = DateTime.MinValue;
            serverDelta              = 0;
            serverTime               = bootTime;
            sysCpuIdle               = 0;
            sysCpuUsed               = 0;
            uuId                     = "";
            vmMemoryTotal            = 0.0;
            vmActive                 = 0;
            vmShutdown               = 0;
            vmSuspended              = 0;
            vmTotal                  = 0;
            totalDiskKb              = 0;
            totalNetKb               = 0;            
            totalDiskIOPS             = 0;
            cpuReadyPct = 0.0;
            cpuLatency               = 0;
            diskMaxTotalLatency      = 0;
            hbrNetRx                 = 0;
            hbrNetTx                 = 0;
            hbrNumVms                = 0;
            memoryLatency            = 0;
            memoryllSwapInRate       = 0;
            memoryllSwapOutRate      = 0;
            maxDiskIops              = 0;
            maxTotalReadLatency      = 0;
            vcName                   = "";
            clusterName              = "";
            cpuCoStopPct             = 0.0;
            droppedPacketsTotal             = 0;   
            maxKernelLatency         = 0;
            maxKernelLatencyType     = "";
            commandsFailed           = 0;
            maintenanceModeEnabled   = false;
            totalvCpuPowerOnVm       = 0;
            cpuPressure              = 0.0;
            vCpuCount                = 0;
        }
        
        public override string EntityID
        {
            get{ return makeEntityID(hostName); }
        }

        /// <summary>
        /// Static so a key can be built from a host name without an instance; the name is returned
        /// unchanged, equal to EntityID.
        /// </summary>
        public static string makeEntityID(string hostName)
        {
            return hostName;
        }

        public override string createServiceId()
        {
            // Example: host "esx1" gives "VMHOST:esx1", the same service ID VMwareHostProperties
            // builds for that host.
            return "VMHOST:" + EntityID;
        }

        public void calculateDelta(VMwareHostStats oldStats)
        {
        }
    }
}
