/*
 * Holds one host disk's identity strings and I/O counters as a serializable MetricClass record.
 * The constructor sets every string field to empty and every counter to zero, so a new record has
 * no null strings. EntityID joins hostName with originalDiskName. createServiceId adds a fixed
 * disk prefix to that, so two records with the same host and original disk name share one service
 * ID. The other fields do not affect that ID.
 */
using ixtaNex;
using System;

namespace ixtaNex
{
    /// <summary>
    /// Per-host, per-disk I/O record.
    /// </summary>
    [Serializable]
    public class VMwareHostDiskStats : MetricClass
    {
        /// <summary>
        /// Only hostName takes part in the identity among these first strings. clusterId and
        /// diskName can change without changing EntityID.
        /// </summary>
        public string       clusterId; 
        public string       hostName;
        public string       diskName;
                      
        public string       adapterName;
        public string       datastoreName;
        public string       datastoreId;
        /// <summary>
        /// The identity uses originalDiskName rather than diskName, so renaming diskName for
        /// display does not change the service ID.
        /// </summary>
        public string       originalDiskName;           //might need it 
               
        /// <summary>
        /// All counters are 64-bit longs set to zero in the constructor. None of them is read by
        /// EntityID or createServiceId.
        /// </summary>
        public long       aborts;
        public long       commandsPS;
        public long       deviceReadLatency;
        public long       deviceWriteLatency;
        public long       diskReadRate;
        public long       diskWriteRate;
        public long       diskUsageRate;
        public long       maxQueueDepth;
        public long       reads;
        public long       resets;
        public long       totalReadLatency;
        public long       totalWriteLatency;
        public long       totalReadLatencyMRCmd;
        public long       totalWriteLatencyMWCmd;
        public long       totalLatency;         // Might need to recalculate for API2.5
        public long       diskIOPS;
        public long       deviceLatency;
        public long       writes;
        public long       queueLatency;
        public long       commandsFailed;
        public long       kernelReadLatency;
        public long       kernelWriteLatency;
        public long       kernelCommandLatency;

        /// <summary>
        /// vcName is not part of EntityID. Two records that differ only in vcName therefore produce
        /// the same service ID.
        /// </summary>
        public string vcName;

        public VMwareHostDiskStats()
        {
            clusterId               =   "";
            hostName                =   "";
            diskName                =   "";
            adapterName             =   "";
            datastoreName           =   "";
            datastoreId             =   "";
            originalDiskName        =   "";
            aborts                  =   0;
            commandsPS              =   0;
            deviceReadLatency       =   0;
            deviceWriteLatency      =   0;
            diskReadRate            =   0;
            diskWriteRate           =   0;
            diskUsageRate           =   0;
            maxQueueDepth           =   0;
            reads                   =   0;
            resets                  =   0;
            totalReadLatency        =   0;
            totalWriteLatency       =   0;
            totalReadLatencyMRCmd   =   0;
            totalWriteLatencyMWCmd  =   0;
            totalLatency            =   0;
            diskIOPS                =   0;
            deviceLatency           =   0;
            writes                  =   0;
            queueLatency            =   0;
            commandsFailed          =   0;
            kernelCommandLatency    =   0;
            kernelReadLatency       =   0;
            kernelWriteLatency      =   0;
            vcName                  =   "";
        }
        
        /// <summary>
        /// These two fields are not set in the constructor. They start at zero only because that is
        /// the default for long fields.
        /// </summary>
        public long read;
        public long write;

        public override string EntityID
        {
            // Example: host "esx1" with disk "vmhba1:0:0" gives "esx1:vmhba1:0:0", and service ID
            // "VMHOST:DISK:esx1:vmhba1:0:0". Disk names that contain colons make the parts
            // impossible to split apart again.
            get { return hostName + ":" + originalDiskName; }
        }

        /// <summary>
        /// The ID is computed from EntityID on each call. Changing hostName or originalDiskName
        /// after creation changes what this returns.
        /// </summary>
        public override string createServiceId()
        {
            return "VMHOST:DISK:" + EntityID;
        }

        public void calculateDelta(VMwareHostDiskStats oldStats)
        {
        }
    }
}
