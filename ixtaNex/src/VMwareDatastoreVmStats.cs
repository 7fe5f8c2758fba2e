using System;

namespace ixtaNex
{
    /// <summary>
    /// Use of one datastore by one virtual machine, keyed by VM and datastore id.
    /// </summary>
    [Serializable]
    public class VMwareDatastoreVmStats : MetricClass
    {
        public string datastoreName = "";
        public double usedStorageGB;
        public string vmUniqueId = "";
        public string hostName = "";
        public string vmName = "";
        public long   commands;
        public long   readLatency;
        public long   writeLatency;
        public string datastoreId = "";
        public long   maxDiskLatency;
        public long   usageRate;

        public override string EntityID
        {
            get { return vmUniqueId + ":" + datastoreId; }
        }

        public override string createServiceId()
        {
            return "VMGUEST:DSVM:" + EntityID;
        }
    }
}
