/*
 * Carries one sample of a virtual machine's network adapter counters and addresses as a
 * serializable MetricClass record, identified by the VM's unique id together with the adapter
 * name.
 */
using System;

namespace ixtaNex
{
    /// <summary>
    /// Network adapter statistics of one virtual machine, keyed by VM and adapter name.
    /// </summary>
    [Serializable]
    public class VMwareVMNetStats : MetricClass
    {
        public string netName = "";
        public long   transmitRate;
        public long   receiveRate;
        public long   droppedRx;
        public long   droppedTx;
        public string vmUniqueId = "";
        public string hostName = "";

        public long   packetsRx;
        public long   packetsTx;
        public string ipAddress = "";
        public string macAddress = "";
        public string vmName = "";
        public string vcName = "";

        public override string EntityID
        {
            // Example: vmUniqueId "vm-7" and netName "eth0" give the key "vm-7:eth0" and the
            // service id "VMGUEST:NET:vm-7:eth0"; with both left unset the key is just ":".
            get { return vmUniqueId + ":" + netName; }
        }

        public override string createServiceId()
        {
            return "VMGUEST:NET:" + EntityID;
        }
    }
}
