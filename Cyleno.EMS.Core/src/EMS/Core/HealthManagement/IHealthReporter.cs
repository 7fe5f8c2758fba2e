using System;

namespace Cyleno.EMS.Core.HealthManagement
{
    /// <summary>
    /// This is a reporting API exposed to client layer
    /// </summary>
    public interface IHealthReporter
    {
        /// <summary>
        /// InitProc, when given, fills in the new alert's fields; T needs a parameterless
        /// constructor.
        /// </summary>
        void GenerateAlert<T>(string ObjectName, Action<T> InitProc = null) where T : Alert, new();
    }
}
