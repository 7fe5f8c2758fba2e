/*
 * Lists the four supported virtualization platforms. Defines a disposable data source that
 * connects and disconnects, fills a given root container with topology, and reports its connection
 * details and platform.
 */
using System;
using System.Collections.Generic;
using Cyleno.EMS.Core.Data.Model;

namespace Cyleno.EMS.Core
{
    public enum VirtualizationPlatform
    {
        ESX,
        vCenter,
        HypervVMM,
        HyperVStandaloneHost
    }

    public interface IViDataAccess : IDisposable
    {
        void Connect();
        void Disconnect();
        Boolean IsConnected { get; }

        /// <summary> Extracts topology </summary>
        void Fill(TopologyContainer rootDataNode);
        IDictionary<string, string> ConnectionInfo { get; }
        VirtualizationPlatform Platform { get; }
    }
}
