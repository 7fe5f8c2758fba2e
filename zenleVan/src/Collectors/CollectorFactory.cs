/*
 * Chooses and builds the collector for one target. The first overload asks Identify for the
 * target's system type string and passes it to the second overload. The second overload checks the
 * target and the front end. It returns a PlayBack collector when a recorded interval file exists
 * for the hostname. Otherwise it maps ESX/ESXi type ids to EsxPerfCollector and VC type ids to
 * VcPerfCollector.
 */
using ixtaNex;
using ixtaNex.Collectors;
using ixtaNex.FrontEnds;
using System;
using System.IO;

namespace zenleVan.Collectors
{
    public class CollectorFactory
    {
        /// <summary>
        /// Static, so it is shared by every caller in the process. It is set to true when a
        /// PlayBack collector is returned, and nothing here sets it back to false.
        /// </summary>
        public static bool playbackMode;
        public ixtaNex.Collectors.Target theTarget;
        public BaseFE frontEnd;
        public string installedDirectory;
        public Configuration config;
        public CapabilityMgmt capabilityList;
        private const string TID = "CFACT";

        public static Collector factory(ixtaNex.Collectors.Target t, BaseFE frontEnd, Configuration config, CapabilityMgmt capabilityList)
        {
            Identify identify = new Identify((IdentifyCallback)null);
            string systemType = identify.getSystemType(t, false);
            return CollectorFactory.factory(systemType, t, frontEnd, config, capabilityList);
        }

        public static Collector factory(string typeId, ixtaNex.Collectors.Target t, BaseFE frontEnd, Configuration config, CapabilityMgmt capabilityList)
        {
            if (t == null || t.hostname == null)
                throw new ArgumentException("Invalid or empty target");
            if (frontEnd == null)
                throw new ArgumentException("Front end is null");
            string workingDirectory = Branding.getInstance().getWorkingDirectory();
            // The file for interval 0 decides playback. If it exists, typeId is not checked
            // against the known ids and is simply stored on the PlayBack collector.
            string filename = PlayBack.intervalPath(0, workingDirectory, t.hostname);
            NTrace.post(TL.DEBUG, "CFACT", "Checking file '" + filename + "'");
            if (File.Exists(filename))
            {
                NTrace.error("CF100", "CFACT", t, "PlayBack collector created for " + t.hostname);
                ixtaNex.Collectors.Collector collector = new ixtaNex.Collectors.PlayBack(t, frontEnd, config, capabilityList);
                collector.setTargetType(typeId);
                CollectorFactory.playbackMode = true;
                return collector;
            }
            try
            {
                ixtaNex.Collectors.Collector collector;
                // Only these exact strings are accepted. For example, "ESXi:api6" gives an
                // EsxPerfCollector, "VC:api1" is rejected outright, and a value such as
                // "ESXi:api8" falls through to the unknown-type exception.
                if (typeId == "ESX:api2" || typeId == "ESX:api25" || (typeId == "ESXi:api25" || typeId == "ESX:api4") || (typeId == "ESXi:api4" || typeId == "ESX:api5") || (typeId == "ESXi:api5" || typeId == "ESXi:api6" || typeId == "ESX:api6") || typeId == "ESXi:api7" || typeId == "ESX:api7")
                    collector = new EsxPerfCollector(t, frontEnd, config, capabilityList);
                else if (typeId == "VC:api1")
                    throw new ArgumentException("Performance collection not supported for this type of target, '" + typeId + "'");
                else if (typeId == "VC:api2" || typeId == "VC:api25" || (typeId == "VC:api4" || typeId == "VC:api5") || (typeId == "VC:api6" || typeId == "VC:api7"))
                    collector = new VcPerfCollector(t, frontEnd, config, capabilityList);
                else
                    throw new ArgumentException("Unknown target type, '" + typeId + "'");
                // The type id is stored on the collector before it is returned, on both the
                // playback and the live path.
                collector.setTargetType(typeId);
                string name = collector.GetType().Name;
                NTrace.post(TL.DEBUG, "CFACT", name + " collector [" + typeId + "] created for " + t.hostname);
                return collector;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
