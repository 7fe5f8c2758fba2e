/*
 * Holds one cluster's aggregate CPU, memory, VM-count, disk, network and storage figures as public
 * fields, filled and dumped by MetricClass's reflection helpers. The cluster ID serves as the sort
 * key and, with no prefix added, as the service ID.
 */
using ixtaNex;
using System;

namespace ixtaNex
{
    [Serializable]
    public class VMwareCluster : MetricClass
    {
        public string clusterId;    
        public string clusterName;  
        public double cpuUsedPct;     
        public long cpuUsageMHz;    
        public double memoryPressure;
        public double memoryUsedPct;  
        public long memoryUsedMB;   
        public long vmActive;       
        public long vmShutdown;     
        public long vmSuspended;    
        public long vmTotal;   
        public long totalvMotions;   
        public double totalDiskUsageRate;     
        public double totalNetUsageRate;
        public long kbRead;
        public long kbWritten;    
        public long kbRx;    
        public long kbTx;
        public double freeStorage;
        public double cpuPressure;
        public long vCpuCount;
        public long totalvCpuPowerOnVm;
        public int cpuCount;

        /// <summary>
        /// Strings start empty, not null, so EntityID and createServiceId return non-null text on a
        /// fresh object. Fields not assigned here, such as kbRx, kbTx and totalvMotions, still
        /// start at 0 by default.
        /// </summary>
        public VMwareCluster(){

            clusterId	    = "";
            clusterName	    = "";   
            cpuUsedPct	    = 0.0;  
            cpuUsageMHz	    = 0;    
            memoryPressure  = 0.0;  
            memoryUsedPct	= 0.0;  
            memoryUsedMB	= 0;    
            vmActive	    = 0;    
            vmShutdown	    = 0;    
            vmSuspended	    = 0;    
            vmTotal		    = 0;    
            kbRead 		    = 0;
            kbWritten 	    = 0;
            totalDiskUsageRate = 0.0;
            totalNetUsageRate  = 0.0;
            freeStorage = 0.0;
            cpuPressure = 0.0;
            vCpuCount = 0;
            totalvCpuPowerOnVm = 0;
            cpuCount = 0;
        }

        public override string EntityID
        {
            get{ return clusterId; }
        }
        
        /// <summary>
        /// Unlike the host and pool classes, no type prefix is added, so the service ID is
        /// clusterId as given.
        /// </summary>
        public override string createServiceId()
        {
            return EntityID;
        } 
    }
}
