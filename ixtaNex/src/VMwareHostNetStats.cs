/*
 * Per-host, per-network-adapter traffic and drop counters; identity is the host name plus adapter
 * name, and the service ID adds a "VMHOST:NET:" prefix.
 */
using ixtaNex;
using System;

namespace ixtaNex
{
    [Serializable]
    public class VMwareHostNetStats : MetricClass
    {
        public string   clusterId;

        /// <summary>
        /// setField sets this true only from the exact text "True".
        /// </summary>
        public bool isDVS;
        public string  hostName;
        public string   netName;      // vmnic0
        public int      linkSpeed;
        public long    packetsTx;
        public long    packetsRx;
        public long    receiveRate;
        public long    transmitRate;
        public long    totalUsageRate;
        public long     droppedTx;
        public long     droppedRx;
        public long  droppedPacketsTotal;
        public string   switchName;

        public string vcName;

        public VMwareHostNetStats()
        {
            clusterId                  = "";
            isDVS                      = false;
            hostName                   = "";
            netName                    = "";
            linkSpeed                  = 0; 
            packetsTx                  = 0;
            packetsRx                  = 0;
            receiveRate                = 0;
            transmitRate               = 0;
            totalUsageRate             = 0;
            droppedRx                  = 0;
            droppedTx                  = 0;
            droppedPacketsTotal        = 0;
            switchName                 = "";
            vcName                     = "";
        }
        
        public override string  EntityID
        {
            // Example: "esx1" and "vmnic0" give "esx1:vmnic0" and service ID
            // "VMHOST:NET:esx1:vmnic0". clusterId, switchName and isDVS play no part in identity,
            // so two records differing only in those share one key.
            get { return  hostName + ":" + netName; }
        }

        public override string createServiceId()
        {
            return "VMHOST:NET:" + EntityID;
        }

        public void calculateDelta(VMwareHostNetStats oldStats)
        {
        }
    }
}
