/*
 * Records one resource pool's CPU, memory and VM-count usage. Identity is the pool ID; parentId
 * and clusterId are kept as data but play no part in sorting or in the service ID.
 */
using ixtaNex;
using System;

namespace ixtaNex
{
    [Serializable]
    public class VMwareResourcePool : MetricClass
    {
        public string       clusterId;
        public string       poolName;
        public string       poolId;
        public string       parentId;

        public long         cpuUsageMhz;
        public double       cpuUsedPct;
        
        public long         memoryUsed;
        public double       memoryUsedPct;
        
        public long         vmActive;
        public long         vmShutdown;
        public long         vmSuspended;
        public long         vmTotal;

        public VMwareResourcePool()
        {
            clusterId       = "";
            poolName        = "";
            poolId          = "";
            parentId        = ""; 
            
            cpuUsageMhz     = 0;
            cpuUsedPct      = 0.0;
          
            memoryUsed      = 0;
            memoryUsedPct   = 0.0;
      
            vmActive        = 0;
            vmShutdown      = 0;
            vmSuspended     = 0;
            vmTotal         = 0;
        }

        public override string EntityID
        {
            get { return makeEntityID(poolId); }
        }

        public static string makeEntityID(string poolId)
        {
            return poolId;
        }

        public override string createServiceId()
        {
            // IDs that already start with "VMPOOL:" or "VMVAPP:" are returned as they are; others
            // get "VMPOOL:". Example: "pool-8" becomes "VMPOOL:pool-8", while "VMVAPP:pool-9"
            // stays unchanged.
            string ID = EntityID;
            if (ID.StartsWith("VMPOOL:") || ID.StartsWith("VMVAPP:"))
            {
                return ID;
            }
            return "VMPOOL:" +  ID;
        }
    }
}
