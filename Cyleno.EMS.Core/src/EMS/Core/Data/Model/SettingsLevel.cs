using System;
using Cyleno.EMS.Core.Data.Repository;

namespace Cyleno.EMS.Core.Data.Model
{
    /// <summary>
    /// Describes the supported levels for override settings. 
    /// </summary>
    [Flags]
    public enum SettingsLevel
    {
        /// <summary>
        /// Single bits 1, 2 and 4, so levels combine as flags; EnterpriseManager | Collector = 5.
        /// </summary>
        EnterpriseManager = (1 << 0),
        MonitoringGroup = (EnterpriseManager << 1),
        Collector = (MonitoringGroup << 1),
    }
}
