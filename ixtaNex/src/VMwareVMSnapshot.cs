using System;

namespace ixtaNex
{
    /// <summary>
    /// One snapshot of a virtual machine, keyed by VM id and snapshot id.
    /// </summary>
    [Serializable]
    public class VMwareVMSnapshot : MetricClass
    {
        public string vmName = "";
        public string vmSnapshotId = "";
        public string vmSnapshotName = "";
        public string vmId = "";
        public string createTime = "";
        public double size;
        public string description = "";

        public override string EntityID
        {
            get { return vmId + ":" + vmSnapshotId; }
        }

        public override string createServiceId()
        {
            return EntityID;
        }
    }
}
