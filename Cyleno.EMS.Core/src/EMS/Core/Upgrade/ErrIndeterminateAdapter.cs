using Cyleno.EMS.Core.Data.Model;

namespace Cyleno.EMS.Core.Upgrade
{
    /// <summary>
    /// Database schema version labels.
    /// </summary>
    enum DbVersionLabel
    {
        // Updated for 1.0 RTM
        V56,

        // Updated for 1.0U1
        V57
    }

    public interface ICollectorSettingsUpgradeAdapter
    {
        /// <summary>
        /// Checks a config item during upgrade.
        /// </summary>
        bool Inspect(ConfigItem confItem);
    }
}
