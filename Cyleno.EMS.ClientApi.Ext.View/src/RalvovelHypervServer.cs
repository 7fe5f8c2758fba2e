/*
 * Exposes the fields of a Hyper-V server data contract as read-only properties on a sealed wrapper
 * tied to a connection session.
 */
using Cyleno.EMS.ClientAPI;

namespace Cyleno.EMS.ClientApi.Ext.View
{
    public sealed class RalvovelHypervServer : HypervServerWrapper
    {
        /// <summary>
        /// Adds no state of its own and hands both arguments to the base constructor.
        /// </summary>
        public RalvovelHypervServer(ConnectionSession session, HyperVServerDataContract dataContract) : base(session, dataContract)
        {
        }

        /// <summary>
        /// Each property reads the base class's Contract again on every get.
        /// </summary>
        public string Id => Contract.Id;

        public string Name => Contract.Name;

        public string Cluster => Contract.Cluster;

        public string Vmm => Contract.Vmm;

        public bool Monitored => Contract.Monitored;

        public int State => Contract.State;

        public int Sockets => Contract.Sockets;

        public string VEServer => Contract.VEServer;

        public string LSig => Contract.LSig;
    }
}
