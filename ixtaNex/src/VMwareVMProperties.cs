/*
 * Holds one virtual machine's configuration (placement, CPU, memory and disk allocations, guest
 * details and custom tags) as a serializable MetricClass record whose key is the id field alone.
 * Its string fields start as empty strings, so an unset value reads as "" rather than null.
 */
using System;

namespace ixtaNex
{
    /// <summary>
    /// Configuration of one virtual machine, keyed by its unique id.
    /// </summary>
    [Serializable]
    public class VMwareVMProperties : MetricClass
    {
        public string clusterName = "";
        public int    cpuAllocation;
        public long   cpuAllocReservation;
        public int    cpuCount;
        public double cpuSockets;
        /// <summary>
        /// Limits and shares are kept as text in this record, while VMwareVMStats holds cpuShares
        /// and memoryShares as int.
        /// </summary>
        public string cpuLimit = "";
        public string cpuShares = "";
        public string customTag0 = "";
        public string customTag1 = "";
        public string customTag2 = "";
        public string datacenterName = "";
        public double diskAllocation;
        public string diskIOPSLimit = "";
        public string diskShares = "";
        public string guestHostName = "";
        public string guestOSFullName = "";
        public string host = "";
        public string id = "";
        public string ipAddresses = "";
        public long   memoryAllocReservation;
        public double memoryConfigMaximum;
        public string memoryLimit = "";
        public string memoryShares = "";
        public string monitoringGroup = "";
        public string zenleVan = "";
        public string reserved1 = "";
        public string reserved2 = "";
        public string resourcePoolId = "";
        public string toolsVersion = "";
        public string usesDatastores = "";
        public string usesNetworks = "";
        public string vAppId = "";
        public string vCenterName = "";
        public string vmVersion = "";
        public string guestFamily = "";
        public string poolId = "";
        public bool   isTemplate;
        public string vmName = "";
        public string vAppIdForDiscovery = "";
        public string switchId = "";
        public string datastoreServiceId = "";

        public override string EntityID
        {
            get { return id; }
        }

        public override string createServiceId()
        {
            // Uses the same "VMGUEST:" prefix as VMwareVMStats, so when id equals that record's
            // vmUniqueId both give one service id, e.g. "VMGUEST:vm-7"; an unset id yields just
            // "VMGUEST:".
            return "VMGUEST:" + EntityID;
        }
    }
}
