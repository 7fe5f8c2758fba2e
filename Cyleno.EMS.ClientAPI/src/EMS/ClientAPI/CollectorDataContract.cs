/*
 * Binds a collector record to its server-side class through attributes: Guid is the key, read from
 * the remote "Id" property, and only MonitoringGroup is writable.
 */
using System;

namespace Cyleno.EMS.ClientAPI
{
    [DataContractClass("RALVOVEL_Collector")]
    public interface CollectorDataContract : IContract
    {
        [Id("Id")]
        string Guid { get; }

        [Property("Name")]
        string Name { get; }

        [Property("Version")]
        string Version { get; }

        [Property("InstallDir")]
        string InstallDir { get; }

        [Property("Available")]
        bool Available { get; }

        [Property("MonitoringGroup")]
        string MonitoringGroup { get; set; }
    }
}
