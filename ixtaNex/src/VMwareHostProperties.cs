/*
 * Describes one host's configuration: CPU layout, version and build, connection and maintenance
 * state, vendor and model, and custom tags, as public fields filled and dumped through
 * MetricClass's reflection helpers. Identity is the bare host name. The service ID "VMHOST:" plus
 * host name is the same string VMwareHostStats builds, so both records for one host carry one
 * service ID.
 */
using ixtaNex;
using System;

namespace ixtaNex
{
    [Serializable]
    public class VMwareHostProperties : MetricClass
    {
        public string       clusterId;
        public string       hostName;
        public string       apiType;
        public string       apiVersion;
        public int          build;
        public string       connectionState;
        public int          cpuCores;
        public int          cpuMhz;
        public string       cpuModel;
        public int          cpuPkgs;
        public int          cpuThreads;
        public string       customTag0;
        public string       customTag1;
        public string       customTag2;
        public string       fullName;
        public bool         inMaintenanceMode;
        public int          numHBAs;
        public int          numNICs;
        public int          platform;
        public int          product;
        public string       systemModel;
        public string       uuId;
        public string       vendor;
        public string       vmwareVersion;
        public string       vcName;

        /// <summary>
        /// Every field is assigned, strings to empty, so a fresh object's EntityID and service ID
        /// are empty text rather than null.
        /// </summary>
        public VMwareHostProperties()
        {            
            clusterId        = "";
            hostName         = "";
            apiType          = "";
            apiVersion       = "";
            build            = 0;
            connectionState  = "";
            cpuCores         = 0;
            cpuMhz           = 0;
            cpuModel         = "";
            cpuPkgs          = 0;
            cpuThreads       = 0;
            customTag0       = "";
            customTag1       = "";
            customTag2       = "";
            fullName         = "";
            inMaintenanceMode = false;
            numHBAs          = 0;
            numNICs          = 0;
            platform         = 0;
            product          = 0;
            systemModel      = "";
            uuId             = "";
            vendor           = "";
            vmwareVersion    = "";
            vcName           = "";
        }

        public override string EntityID
        {
            get{ return makeEntityID(hostName); }
        }

        /// <summary>
        /// Static so callers can build the key from a host name alone; the name is returned
        /// unchanged, e.g. "esx1" gives "esx1".
        /// </summary>
        public static string makeEntityID(string hostName)
        {
            return hostName; 
        }

        public override string createServiceId()
        {
            // Example: host "esx1" gives "VMHOST:esx1".
            return  "VMHOST:" + EntityID;
        }

        public void calculateDelta(VMwareHostProperties oldStats)
        { 
        }
    }
}
