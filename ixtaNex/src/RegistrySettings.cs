/*
 * Exposes global collector settings as properties that read from, and in a few cases write to, the
 * registry through RegistryAccess on every access, so nothing is cached and a changed value is
 * seen on the next read. The one shared object comes from Singleton<RegistrySettings>.Instance,
 * which is created under a lock on first use. License-server values are read from MC_CONTAINER,
 * the downtime and polling limits from VIC_CONTAINER, and the collector flags from the
 * "Collector/GlobalSettings" path. Values kept under SEC_CONTAINER go through Crypto.EncryptData
 * before they are written and through Crypto.DecryptData after they are read, and an empty value
 * is treated as unset.
 */
using System;
using ixtaNex.Utils;

namespace ixtaNex
{
    /// <summary>
    ///  This is a container for all global registry keys and values. It is a singleton. 
    ///	 Each collector will sepcify it's own setting container for it's own registry key
    ///	 values.
    /// </summary>
    public class RegistrySettings : Singleton<RegistrySettings>
    {
        /// <summary>
        /// The three value names below are only used with SEC_CONTAINER, and their getters always
        /// pass a non-empty stored string to DecryptData, so a plain-text value written there by
        /// other means would still be decrypted on read.
        /// </summary>
        private const string SEC_CONTAINER = "S";
        private const string VNAME_CAPABILITIES = "Capabilities";
        private const string VNAME_FIRSTERRORTIME = "FirstErrorTime";
        private const string VNAME_LASTERROREVENT = "LastErrorEvent";

        private const string VIC_CONTAINER = "";

        private const string MC_CONTAINER = @"..\\";

        //SETTINGS
        //Key name that hosts the licenseserver name and port
        private const string VNAME_LS = "LicenseServer";

        //LicenseServer Port
        private const string VNAME_LS_PORT = "LicenseServerPort";

        //LicenseServer default port
        private const int VDEF_LS_PORT = 8084;

        //Key name of the setting that controls how long the collector will continue to collect data when
        //the license server cannot be reached, in days.
        private const string VNAME_MAXLSDOWNTIME = "MaxLsDowntime";
        /// <summary>
        /// This is also the upper bound: MaxLsDowntime replaces any configured value above it, or
        /// below zero, with this value.
        /// </summary>
        private const int VDEF_MAXLSDOWNTIME = 21;

        //the max number of milliseconds a call to license server has to return.
        private const string VNAME_POLLING_TIMEOUT = "PollingTimeout";//polling timeout
        private const int VDEF_POLLING_TIMEOUT = 60000; //60 seconds


        //Gets the URI of the License Service
        public String Uri
        {
            get
            {
                RegistryAccess reg = RegistryAccess.getInstance();
                String strServer = reg.getString(MC_CONTAINER, VNAME_LS, "");
                int nPort = reg.getInt(MC_CONTAINER, VNAME_LS_PORT, VDEF_LS_PORT);
                return string.Format("tcp://{0}:{1}/Cyleno/LicenseServer", strServer, nPort);
            }
        }

        /// <summary>
        /// Returns the same value as GetLicenseServerName, since both read VNAME_LS from
        /// MC_CONTAINER.
        /// </summary>
        public string VESName
        {
            get
            {
                RegistryAccess reg = RegistryAccess.getInstance();
                String strServer = reg.getString(MC_CONTAINER, VNAME_LS, "");
                return strServer;
            }
        }

        public int Port
        {
            get
            {
                RegistryAccess reg = RegistryAccess.getInstance();
                int nPort = reg.getInt(MC_CONTAINER, VNAME_LS_PORT, VDEF_LS_PORT);
                return nPort;
            }
        }

        //Gets the license server name
        public string GetLicenseServerName
        {
            get
            {
                RegistryAccess registry = RegistryAccess.getInstance();
                return registry.getString(MC_CONTAINER, VNAME_LS, "");
            }
        }

        //Gets the timeout applied when the license enforcement fails
        public TimeSpan MaxLsDowntime
        {
            get
            {
                int nLsWaitDays = RegistryAccess.getInstance().getInt(VIC_CONTAINER, VNAME_MAXLSDOWNTIME,
                    VDEF_MAXLSDOWNTIME);
                // Clamps the value into 0..21: a stored 30 or -1 both become 21 days, while 7
                // stays 7.
                if (nLsWaitDays > VDEF_MAXLSDOWNTIME || nLsWaitDays < 0)
                {
                    nLsWaitDays = VDEF_MAXLSDOWNTIME;
                }
                // The four-argument TimeSpan constructor takes days, hours, minutes and seconds,
                // so the result is always a whole number of days.
                return new TimeSpan(nLsWaitDays, 0, 0, 0);
            }
        }

        //Get the registry timeout setting
        public int PollingTimeout
        {
            get
            {
                RegistryAccess reg = RegistryAccess.getInstance();
                // Returned without a range check, unlike MaxLsDowntime, so a zero or negative
                // stored value reaches callers unchanged.
                int nPollingTimeout = reg.getInt(VIC_CONTAINER, VNAME_POLLING_TIMEOUT, VDEF_POLLING_TIMEOUT);
                return nPollingTimeout;
            }
        }

        public string Capabilities
        {
            get
            {
                string capabilities = RegistryAccess.getInstance().getString(SEC_CONTAINER, VNAME_CAPABILITIES, string.Empty);
                // A missing value comes back as string.Empty and is returned without calling
                // DecryptData.
                if (!string.IsNullOrEmpty(capabilities))
                {
                    capabilities = Crypto.DecryptData(capabilities);
                }
                return capabilities;
            }
            set
            {
                // A null or empty value deletes the registry value instead of storing an encrypted
                // empty string, so the getter then falls back to string.Empty.
                if (!string.IsNullOrEmpty(value))
                {
                    RegistryAccess.getInstance().setString(SEC_CONTAINER, VNAME_CAPABILITIES, Crypto.EncryptData(value));
                }
                else
                {
                    RegistryAccess.getInstance().removeValue(SEC_CONTAINER, VNAME_CAPABILITIES);
                }
            }
        }

        public DateTime FirstErrorTime
        {
            get
            {
                string firstErrorTime = RegistryAccess.getInstance().getString(SEC_CONTAINER, VNAME_FIRSTERRORTIME, string.Empty);
                if (!string.IsNullOrEmpty(firstErrorTime))
                {
                    firstErrorTime = Crypto.DecryptData(firstErrorTime);
                    // The text must match the setter's "M/d/yyyy h:mm tt" pattern exactly, and the
                    // null provider means the current culture, so the AM/PM designator must be the
                    // one that culture wrote.
                    return DateTime.ParseExact(firstErrorTime, "M/d/yyyy h:mm tt", null);
                }
                // DateTime.MinValue serves as the marker for a value that was never set.
                return DateTime.MinValue;
            }
            set
            {
                // Seconds and fractions are not part of the pattern, so a stored time is cut to
                // the minute: 2:07:45 PM reads back as 2:07 PM.
                string encryptData = Crypto.EncryptData(value.ToString("M/d/yyyy h:mm tt"));
                RegistryAccess.getInstance().setString(SEC_CONTAINER, VNAME_FIRSTERRORTIME, encryptData);
            }
        }

        public DateTime LastErrorEvent
        {
            get
            {
                string lastErrorTime = RegistryAccess.getInstance().getString(SEC_CONTAINER, VNAME_LASTERROREVENT, string.Empty);
                if (!string.IsNullOrEmpty(lastErrorTime))
                {
                    lastErrorTime = Crypto.DecryptData(lastErrorTime);
                    // Uses DateTime.Parse with the current culture to read back what the setter's
                    // default ToString produced; unlike FirstErrorTime, this keeps the seconds.
                    return DateTime.Parse(lastErrorTime);
                }
                return DateTime.MinValue;
            }
            set
            {
                string encryptData = Crypto.EncryptData(value.ToString());
                RegistryAccess.getInstance().setString(SEC_CONTAINER, VNAME_LASTERROREVENT, encryptData);
            }
        }

        public string DefaultMsgNodeName
        {
            get
            {
                return RegistryAccess.getInstance().getString("Collector/GlobalSettings", "DefaultMsgNodeName", String.Empty);
            }
            set
            {
                // Null or empty input is ignored, so this setter cannot clear a name that is
                // already stored.
                if (!String.IsNullOrEmpty(value))
                {
                    RegistryAccess.getInstance().setString("Collector/GlobalSettings", "DefaultMsgNodeName", value);
                }
            }
        }
        /// <summary>
        /// Passes true as the default argument, as EnableMonitors does; the other three flags below
        /// pass false.
        /// </summary>
        public bool UseTargetNameInMsgForwarding
        {
            get
            {
                return RegistryAccess.getInstance().getBoolean("Collector/GlobalSettings", "UseTargetNameInMsgForwarding", true);
            }
        }
        public bool EnableMonitors
        {
            get
            {
                return RegistryAccess.getInstance().getBoolean("Collector/GlobalSettings", "EnableMonitors", true);
            }
        }

        public bool EnableMonitorSegments
        {
            get
            {
                return RegistryAccess.getInstance().getBoolean("Collector/GlobalSettings", "EnableMonitorSegments", false);
            }
        }

        public bool EnableMessageForwarding
        {
            get
            {
                return RegistryAccess.getInstance().getBoolean("Collector/GlobalSettings", "EnableMessageForwarding", false);
            }
        }

        public bool EnableTopologySegments
        {
            get
            {
                return RegistryAccess.getInstance().getBoolean("Collector/GlobalSettings", "EnableTopologySegments", false);
            }
        }

        public int CollectionInterval
        {
            get
            {
                // 900 is passed as the default argument, and the result is returned without any
                // range check.
                int nCollectionInterval = RegistryAccess.getInstance().getInt("Collector/GlobalSettings", "CollectionInterval", 900);
                return nCollectionInterval;
            }
        }
    }
}
