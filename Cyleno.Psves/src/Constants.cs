/*
 * Shared literals: topology node type names matched against node data, the localhost alias,
 * default ports for the EMS server and for VMware, a PowerShell session variable name, and a
 * megabyte size constant.
 */
using Cyleno.EMS.ClientAPI;

namespace Cyleno.Psves
{
    internal static class Constants
    {
        internal static class ServerConfigyration
        {
            internal const string SplitClustersProperty = "SplitClusters";
        }

        internal static class TopologyNodeType
        {
            internal const string Cluster = "Cluster";

            internal const string Host = "Host";

            internal const string Datastores = "DatastoreContainer";
        }

        internal const string ClApiClientUUid = "{011E1794-C34B-4E05-A181-2B2F89ADB1C6}";
        internal const string Localhost = "localhost";
        internal const string VEShellConnectionSessionPSVariableName = "__@VEShellClientConnectionSession";
        internal const int SERVER_PORT_DEFAULT = 8084;
        internal const int VMWARE_DEFAULT_PORT = 443;
        internal const long BytesInMb = 1024000;
    }
}
