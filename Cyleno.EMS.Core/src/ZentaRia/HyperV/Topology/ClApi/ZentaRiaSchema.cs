/*
 * Holds the operation and parameter names the Hyper-V provider accepts as constants, so the
 * dispatching code and its callers share the same strings. The names are grouped by operation:
 * CP_X_Name names an operation and CP_X_Param_Y names its parameters. GetScomGateway takes no
 * parameters.
 */
namespace Cyleno.ZentaRia.HyperV.Topology.ClApi
{
    /// <summary>
    /// Method and parameter names of the Hyper-V provider, as the clients call them.
    /// </summary>
    internal static class ZentaRiaSchema
    {
        public const string CP_GetScomGateway_Name = "GetScomGateway";

        public const string CP_SaveScomGateway_Name = "SaveScomGateway";
        /// <summary>
        /// Parameter names are lower camel case while operation names are Pascal case, and callers
        /// must use both spellings exactly as written here.
        /// </summary>
        public const string CP_SaveScomGateway_Param_Enabled = "enabled";
        public const string CP_SaveScomGateway_Param_Host = "host";
        public const string CP_SaveScomGateway_Param_User = "user";
        public const string CP_SaveScomGateway_Param_Password = "password";

        public const string CP_SetMonitoringState_Name = "SetMonitoringState";
        public const string CP_SetMonitoringState_Param_HyperVServers = "hypervServers";
        public const string CP_SetMonitoringState_Param_EnableMonitoring = "enableMonitoring";

        public const string CP_DiscoverHyperVData_Name = "DiscoverHyperVData";
        public const string CP_DiscoverHyperVData_Param_UpdateTopology = "updateTopology";
        public const string CP_DiscoverHyperVData_Param_Options = "options";
    }
}
