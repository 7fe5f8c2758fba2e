/*
 * Holds the free, used and total space of one guest file system of a virtual machine. It is keyed
 * by the VM's unique id and the disk path, joined with a colon.
 */
using System;

namespace ixtaNex
{
    /// <summary>
    /// Guest file system of one virtual machine, keyed by VM and disk path.
    /// </summary>
    [Serializable]
    public class VMwareVMDiskProperties : MetricClass
    {
        public string vmName = "";
        public string diskPath = "";
        public double freeSpace;
        public double freePct;
        public string powerState = "";
        public string DiskFreePctNames = "";
        public string DiskFreeMB = "";
        public string DiskFreePct = "";
        public string vmUniqueId = "";
        public string hostName = "";

        public double capacity;
        public double usedPct;
        public string guestHostName = "";
        public string vcName = "";

        public override string EntityID
        {
            get { return vmUniqueId + ":" + diskPath; }
        }

        /// <summary>
        /// Prefixes EntityID, e.g. id "id1" and path "C:\" give "VMGUEST:DISK:id1:C:\";
        /// VMwareVMDiskStats uses the same prefix.
        /// </summary>
        public override string createServiceId()
        {
            return "VMGUEST:DISK:" + EntityID;
        }
    }
}
