/*
 * Models a Hyper-V host as a topology node whose data lives in its management stub, placed under
 * the topology root, a VMM server or a cluster. An ownership token is rebuilt from the stub's
 * LSig, VEServer and VEversion fields at construction and after every commit or reject. Monitoring
 * changes are delegated to the nested state machine, and the resulting status is written back to
 * the stub as a state property, which Bind reads to restore monitoring. A data contract exposes
 * stub fields to clients, and a comparer orders servers by stub state, then socket count.
 */
using Microsoft.EnterpriseManagement.Common;
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using Cyleno.EMS.ClientAPI;
using Cyleno.EMS.Core;
using Cyleno.EMS.Core.Helpers;
using Cyleno.EMS.Core.HyperV;
using Cyleno.EMS.Core.Licensing;
using Cyleno.ZentaRia.HyperV.Licensing;

namespace Cyleno.ZentaRia.HyperV.Topology
{
    public sealed partial class HyperVServer : TopologyNode
    {
        internal readonly DataContract HyperVServerDataContract;

        /// <summary>
        /// Counted-resource consumer taken by the state machine when monitoring is enabled;
        /// released on disabling or Dispose.
        /// </summary>
        private CountedResourceToken m_crt;

        private OwnershipToken m_ownershipToken;

        private MonitoringStatusAutomat m_monitoringStatusAutomat;

        internal HyperVServer(HVManagementStub stub, TopologyRoot topologyRoot) : 
            this(stub.Id, topologyRoot, stub)
        {            
        }

        internal HyperVServer(HVManagementStub stub, VMMServer vmmServer) : 
            this(stub.Id, vmmServer, stub)
        {
        }

        internal HyperVServer(HVManagementStub stub, HyperVCluster cluster) :
            this(stub.Id, cluster, stub)
        {            
        }

        private HyperVServer(string id, TopologyNode parent, HVManagementStub stub) :
            base(id, parent, stub)
        {
            HyperVServerDataContract = new DataContract(this);

            // Every server starts NotMonitored; Bind or EnableMonitoring moves it on.
            m_monitoringStatusAutomat = new MonitoringStatusAutomat(typeof(NotMonitoredState), this);

            InitOwnership();
        }        

        private void InitOwnership()
        {
            // A missing LSig or VEServer yields the empty token; a missing version yields 0.0,
            // otherwise VEversion is parsed and a malformed value throws.
            if (string.IsNullOrEmpty(HVStubObject.LSig) ||
                string.IsNullOrEmpty(HVStubObject.VEServer))
            {
                m_ownershipToken = OwnershipToken.Empty;
            }
            else if (string.IsNullOrEmpty(HVStubObject.VEversion))
            {
                m_ownershipToken = new OwnershipToken(HVStubObject.LSig, HVStubObject.VEServer, new Version());
            }
            else 
            {
                m_ownershipToken = new OwnershipToken(HVStubObject.LSig, HVStubObject.VEServer, Version.Parse(HVStubObject.VEversion));
            }
        }

        public OwnershipToken OwnershipToken => m_ownershipToken;

        internal void ChangeOwnership(OwnershipToken token)
        {
            // The stub is written only when the token compares unequal, so setting the same token
            // costs no write.
            if (m_ownershipToken != token)
            {
                HVStubObject.SetOwnership(token);
                m_ownershipToken = token;
            }
        }

        internal override void Bind(OwnershipToken token, IHVLicense lic, bool enableMonitoringByDefault)
        {
            // Monitoring is re-enabled when the stored state has the Licensed flag, which
            // SetStateProperty writes only for Monitored, or when the state is exactly NotLicensed
            // and enableMonitoringByDefault is set.
            if ((HVStubObject.State.HasFlag(OMStateProperty.Licensed)) ||
                (HVStubObject.State == OMStateProperty.NotLicensed && enableMonitoringByDefault))
            {
                MonitoringStatusState.EnableMonitoring();
            }

            // Writes the status back after the licence checks, so a server that ended in Exceed or
            // Expired is stored as Managed only.
            SetStateProperty(MonitoringStatus);

            ChangeOwnership(token);

            UpdateTimeStamp();

            return;
        }

        public override string Name => HVStubObject.HostName;

        public string ParentHeathService => HVStubObject.ParentHealthService;

        public bool HasOwnership => OwnershipToken == HVRoot.OwnershipToken;

        public MonitoringStatus EnableMonitoring(bool enable, bool allowOverrideOwnership = false)
        {
            // Without allowOverrideOwnership a foreign token is left as is and the enable or
            // disable below still runs; with it, ownership is taken and the state reset to
            // NotMonitored first.
            if (OwnershipToken != HVRoot.OwnershipToken)
            {
                if (allowOverrideOwnership)
                {
                    ChangeOwnership(HVRoot.OwnershipToken);

                    MonitoringStatusState.Reset();
                }
            }

            if (enable)
            {
                MonitoringStatusState.EnableMonitoring();
            }
            else
            {
                MonitoringStatusState.DisableMonitoring();
            }

            Notify(new NodeStateChangedEvent(this));

            // If the status cannot be written, the state change is undone and the error rethrown;
            // the event above has already been raised.
            try
            {
                SetStateProperty(MonitoringStatus);
            }
            catch
            {
                MonitoringStatusState.Undo();
                throw;
            }

            return MonitoringStatusState.MonitoringStatus;
        }

        internal void CommitData()
        {
            HVStubObject.Commit();
            // The stub's fields may have changed, so the ownership token is rebuilt from them.
            InitOwnership();
        }

        internal void RejectData()
        {
            HVStubObject.RejectChanges();
            InitOwnership();
        }

        private void UpdateTimeStamp()
        {
            HVStubObject.WriteTimeStamp();
        }

        private bool SetStateProperty(MonitoringStatus monitoringStatus)
        {
            // Monitored maps to Licensed plus Managed; every other status maps to Managed alone.
            return HVStubObject.SetStateProperty((monitoringStatus == MonitoringStatus.Monitored) ? (OMStateProperty.Licensed | OMStateProperty.Managed) : OMStateProperty.Managed);
        }

        public MonitoringStatus MonitoringStatus => MonitoringStatusState.MonitoringStatus;
        public override int ResourceCount => HVStubObject.Sockets;

        public override HVNodeType NodeType => HVNodeType.HyperVServer;

        public override void Dispose()
        {
            DisposeHelper.NullSafeDispose(m_crt);
            // Clearing the field makes a second Dispose pass null.
            m_crt = null;
        }

        private IMonitoringStatusAutomatState MonitoringStatusState => m_monitoringStatusAutomat.MonitoringStatusState;

        internal void RefreshMonitoringStatusState()
        {
            m_monitoringStatusAutomat.MonitoringStatusState.Refresh();
        }

        [DataContractProvider(typeof(HyperVServerDataContract))]
        internal sealed class DataContract : HyperVServerDataContract, IContract
        {
            private readonly HyperVServer HyperVServer;

            internal DataContract(HyperVServer hyperVServer)
            {
                HyperVServer = hyperVServer;
            }

            [DataContractPropertyBinding(nameof(Id))]
            public string Id => HyperVServer.Id;

            [DataContractPropertyBinding(nameof(Name))]
            public string Name => HyperVServer.HVStubObject.HostName;

            [DataContractPropertyBinding(nameof(Cluster))]
            public string Cluster => HyperVServer.HVStubObject.ClusterName;

            [DataContractPropertyBinding(nameof(Vmm))]
            public string Vmm => HyperVServer.HVStubObject.VMMName;

            [DataContractPropertyBinding(nameof(Monitored))]
            public bool Monitored => HyperVServer.MonitoringStatus == MonitoringStatus.Monitored;

            [DataContractPropertyBinding(nameof(Sockets))]
            public int Sockets => HyperVServer.HVStubObject.Sockets;

            [DataContractPropertyBinding(nameof(State))]
            public int State => (int)HyperVServer.HVStubObject.State;

            [DataContractPropertyBinding(nameof(VEServer))]
            public string VEServer => HyperVServer.HVStubObject.VEServer;

            [DataContractPropertyBinding(nameof(LSig))]
            public string LSig => HyperVServer.HVStubObject.LSig;
        }

        public class Comparer : IComparer<HyperVServer>
        {
            public int Compare(HyperVServer x, HyperVServer y)
            {
                // Orders by stub state value, then by socket count: equal states with 2 and 4
                // sockets give -2, so the 2-socket server sorts first.
                var result = (int)x.HVStubObject.State - (int)y.HVStubObject.State;
                if (result == 0)
                {
                    result = x.HVStubObject.Sockets - y.HVStubObject.Sockets;
                }

                return result;
            }
        }
    }
}
