using System;
using System.Linq;
using System.Threading.Tasks;
using Cyleno.EMS.Core.Data.Model;
using System.Threading;

namespace Cyleno.EMS.Core
{
    /// <summary>
    /// Provides API for managed reciving of data from VI-SDK
    /// </summary>
    public interface IVIConnector : IDisposable
	{
        /// <summary> Provides not blocking reciving of topology from data source with runtime id mapping </summary>
		Task<ConnectorResult<Topology>> GetTopologyAsync(CancellationToken ct);
        /// <summary> Provides check of current connection availability state </summary>
		Task<ConnectorResult<int>> CheckConnectionAvailable(CancellationToken ct);
    }
}
