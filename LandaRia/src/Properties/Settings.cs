using System.Configuration;

namespace LsCollectorFrame.Properties
{
    /// <summary>
    /// Application settings of the collector's licence-server client, read from the host's
    /// .config (section applicationSettings/LsCollectorFrame.Properties.Settings).
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("")]
        public string servicePrincipalName
        {
            get { return (string)this["servicePrincipalName"]; }
        }
    }
}
