/*
 * Holds the I/O counts, rates, outstanding I/O and latency of one virtual disk of a virtual
 * machine, along with its datastore and host disk names. It is keyed by the VM's unique id and the
 * disk name, joined with a colon.
 */
using System;

namespace ixtaNex
{
    /// <summary>
    /// Virtual disk statistics of one virtual machine, keyed by VM and disk name.
    /// </summary>
    [Serializable]
    public class VMwareVMDiskStats : MetricClass
    {
        public string diskName = "";
        public string datastoreName = "";
        public long   outstandingIOs;
        public long   commands;
        public long   usageRateKB;
        public long   readLatency;
        public long   writeLatency;
        public string vmUniqueId = "";
        public string hostName = "";

        public long   kbRead;
        public long   kbWritten;
        public long   reads;
        public long   writes;
        public long   readOIO;
        public long   writeOIO;
        public string hostDiskName = "";
        public string vmName = "";
        public string guestHostName = "";

        public override string EntityID
        {
            get { return vmUniqueId + ":" + diskName; }
        }

        /// <summary>
        /// Builds the same string as "VMGUEST:DISK:" + EntityID, e.g. "VMGUEST:DISK:id1:scsi0:0".
        /// </summary>
        public override string createServiceId()
        {
            return "VMGUEST:DISK:" + vmUniqueId + ":" + diskName;
        }
    }
}
