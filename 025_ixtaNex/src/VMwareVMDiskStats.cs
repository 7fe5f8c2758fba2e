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

        public override string EntityID
        {
            get { return vmUniqueId + ":" + diskName; }
        }

        public override string createServiceId()
        {
            return "VMGUEST:DISK:" + vmUniqueId + ":" + diskName;
        }
    }
}
