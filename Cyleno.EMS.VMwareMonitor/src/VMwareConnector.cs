using System;
using System.Net;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Cyleno.EMS.Core;
using Cyleno.EMS.Core.Data.Model;
using Cyleno.EMS.VMwareMonitor.Connector;

namespace Cyleno.EMS.VMwareMonitor
{
    /// <summary>
    /// Main incapsulation class for independend operations with VMware instance
    /// </summary>
    public sealed class VMwareConnector : IVIConnector, IDisposable
    {
        internal ConnectorSettings Settings { get; private set; }

        public VMwareConnector(string host, int port, string username, SecureString pass, WebProxy proxy)
        {
            // Blank or whitespace-only values are rejected, not just null.
            if (string.IsNullOrWhiteSpace(host)) { throw new ArgumentNullException("host"); }
            if (string.IsNullOrWhiteSpace(username)) { throw new ArgumentNullException("username"); }
            // The accepted range is 1 to 32766, both inclusive.
            if ( port <= 0 || port >= 32767 ) { throw new ArgumentException("port"); }
            Settings = new ConnectorSettings(host, port, username, pass, proxy);
        }

        /// <summary>
        /// Builds and returns topology of VMware instance, which contains 
        /// data about VMs inventory paths, relations between them, and other data about VMs states
        /// </summary>
        /// <returns>Data model of VMware instance </returns>
        public Task<ConnectorResult<Topology>> GetTopologyAsync(CancellationToken ct)
        {
            // Creating the task object starts the retrieval. Each call sends a new request, and
            // nothing is cached.
            var topologyRetrativeTask = new GetTopologyTask(Settings, ct);            
            return topologyRetrativeTask.Task;
        }

        /// <summary>
        /// Validates connection and returnes supported VMware Api version in response
        /// </summary>
        /// <returns>Imultaneuosly executable Task object, which returnes API version as return value</returns>
        public Task<ConnectorResult<int>> CheckConnectionAvailable(CancellationToken ct)
        {
            // Each call builds a fresh check from the current settings.
            var checkConnectionTask = new CheckConnectionTask(Settings, ct);
            return checkConnectionTask.Task;
        }

        #region Dispose Pattern Support
        /// <summary>
        /// Holds no unmanaged resources. It exists to satisfy IDisposable.
        /// </summary>
        public void Dispose()
        {
        }
        #endregion
    }
}
