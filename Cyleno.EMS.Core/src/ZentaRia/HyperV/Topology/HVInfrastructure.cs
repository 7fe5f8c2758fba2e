/*
 * Maintains an in-memory Hyper-V topology tree under a fixed root node and keeps it in step with
 * data read through ManagementGroupConnector. PerformDiscovery or UpdateTopology take the write
 * lock, drop the old tree and rebuild it from HVManagementStub records. They then bind every
 * server that this instance owns, or that has no owner, to the current ownership token and
 * license. Nodes report back through notification events: attachments fill a NodeId lookup, state
 * changes collect servers for CommitChanges or RejectChanges, and monitoring changes re-evaluate
 * the license alert. Each released write lock schedules a debounced view rebuild on a timer
 * thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.EnterpriseManagement;
using Cyleno.EMS.Core;
using Cyleno.EMS.Core.HealthManagement;
using Cyleno.EMS.Core.HyperV;
using Cyleno.EMS.Core.Helpers;
using Cyleno.EMS.Common.Logging;
using Cyleno.EMS.Common.Utils;
using Cyleno.ZentaRia.HyperV.Licensing;

namespace Cyleno.ZentaRia.HyperV.Topology
{
    /// <summary>
    /// The node itself is the tree's top; the TopologyRoot built during discovery is attached below
    /// it as the first child.
    /// </summary>
    public sealed class HVInfrastructure : TopologyNode
    {
        /// <summary>
        /// Trace source identifier passed to every NTrace.post in this class, including the nested
        /// discovery scheduler.
        /// </summary>
        private static ITid TID = Tid<HVInfrastructure>.Instance;
        /// <summary>
        /// Used by ReadLock and WriteLock: a lock not granted within 60 seconds fails instead of
        /// blocking forever.
        /// </summary>
        private const int LockTimeoutMs = 60000;

        /// <summary>
        /// Shared by ReadLock, TryGetReadLock and WriteLock, and exposed as AccessProvider, so all
        /// tree readers and rebuilders coordinate through this one instance.
        /// </summary>
        readonly ReadWriteLockWrapper m_readWriteLockWrapper = new ReadWriteLockWrapper();
        private const string HyperV_VirtInfrastructureNodeId = "HyperV_Virtual_Infrastructure/C7FFE7DB-61F9-4831-98DB-9FF684361D64";
        private const string HyperV_LicenseHealthStateObjectName = "HyperVLicense";
        
        private IHVLicense m_license;
        private ManagementGroupConnector m_managementGroupConnector;
        private ManagementGroupConnectionSettings m_connectionSettings;
        private IHealthReporter m_healthReporter;
        private OwnershipToken m_ownershipToken;
        private HypervTopologyViewDiscovery m_topologyViewDiscovery;
        //HvInfrastructure is Wrapper around TopologyNode objects.
        //We cannot use TopologyNode implicit counterpart here, 
        //because TopologyNode is d.directed acyclic following graph.
        private VInfrastructureDict m_virtInfrastructure = new VInfrastructureDict();
        /// <summary>
        /// Starts at MinValue so the first discovery can never fall inside the 30-second skip
        /// window in PerformDiscovery.
        /// </summary>
        private DateTime m_lastDiscoveryUtc = DateTime.MinValue;
        /// <summary>
        /// Set once in Dispose through TrySet; CheckNotDisposed reads it to reject use after
        /// disposal.
        /// </summary>
        private readonly InterlockedBoolean m_disposed = new InterlockedBoolean(false);
        
        private bool  m_serviceProviderMode = false;

        /// <summary>
        /// Filled by NodeStateChangedEventHandler and emptied by CommitChanges or RejectChanges;
        /// being a set, a server that changes twice is committed only once.
        /// </summary>
        private HashSet<HyperVServer> m_changedNodes = new HashSet<HyperVServer>();

        /// <summary>
        /// All three reference arguments are required and are checked before any field is assigned;
        /// ServiceProviderMode later filters stubs by parent health service.
        /// </summary>
        internal HVInfrastructure(ManagementGroupConnectionSettings connectionSettings, IHVLicense license, 
            IHealthReporter healthReporter, bool ServiceProviderMode)
            :base(HyperV_VirtInfrastructureNodeId,  null, null)
        {
            if (connectionSettings == null)
            {
                throw new ArgumentNullException("connectionSettings");
            }
            if (license == null)
            {
                throw new ArgumentNullException("license");
            }
            if (healthReporter == null)
            {
                throw new ArgumentNullException("healthReporter");
            }

            EnableMonitoringByDefault = true;
            m_license = license;
            m_healthReporter = healthReporter;

            m_connectionSettings = connectionSettings;
            m_managementGroupConnector = new ManagementGroupConnector(m_connectionSettings);
            // The ownership token combines the license signature with the server name and product
            // version, so a different license yields a different token (see PublishLicense).
            m_ownershipToken = new OwnershipToken(license.Signature, Branding.Instance.VEServerName, Branding.Instance.ProductVersion);
            // Released write locks feed this scheduler, which waits 5000 ms of quiet before
            // rebuilding the topology view.
            m_topologyViewDiscovery = new HypervTopologyViewDiscovery(this, 5000);
            m_serviceProviderMode = ServiceProviderMode;
        }

        /// <summary>  Return root topology node </summary>
        public TopologyRoot Topology
        {
            get
            {
                // Returns null if the first child is not a TopologyRoot; a root exists there only
                // after discovery has run, since ReleaseTopology removes all children.
                return this.GNodeChildren[0] as TopologyRoot;
            }
        }

        public bool EnableMonitoringByDefault
        {
            get; set;
        }

        internal ManagementGroupConnector ManagementGroupConnector
        {
            get
            {
                return m_managementGroupConnector;
            }
        }

        internal IHVLicense Licence
        {
            get
            {
                return m_license;
            }
        }

        internal OwnershipToken OwnershipToken
        {
            get
            {
                return m_ownershipToken;
            }
        }

        internal ManagementGroupConnectionSettings ConnectionSettings
        {
            get
            {
                return m_connectionSettings; 
            }
        }

        public override HVNodeType NodeType
        {
            get { return HVNodeType.Root; }
        }

        internal List<HVManagementStub> ReadHypervData()
        {
            // Reads through the connector without taking a lock; the result can then be handed to
            // UpdateTopology.
            CheckNotDisposed();
            return m_managementGroupConnector.ReadHypervData();
        }

        /// <summary>
        /// Rebuilds from data the caller already read, so it skips the 30-second throttle and the
        /// connection check that PerformDiscovery performs.
        /// </summary>
        internal void UpdateTopology(List<HVManagementStub> hypervData)
        {
            // false skips CheckConnection, as no management server round trip is needed to rebuild
            // from supplied data.
            using (WriteLock(false))
            {
                NTrace.post(Severity.Info, TID, "Update HyperV topology.");
                // The old tree is disposed before the new root is built, so readers waiting on the
                // lock never see a mix of old and new nodes.
                ReleaseTopology();
                var topologyRoot = new TopologyRoot(m_managementGroupConnector.ManagementGroupId, this);
                BuildVirtInfrastructureTree(hypervData, topologyRoot, m_serviceProviderMode);
                try
                {
                    // Publishing follows the tree build because it walks the freshly attached
                    // HyperVServer nodes; a failure is logged as critical and rethrown, leaving
                    // m_lastDiscoveryUtc unchanged.
                    PublishLicense(m_license, EnableMonitoringByDefault);
                }
                catch (Exception ex)
                {
                    NTrace.post(Severity.Critical, TID, ex.ToString());
                    throw;
                }
                m_lastDiscoveryUtc = DateTime.UtcNow;
                NTrace.post(Severity.Info, TID, "HyperV topology was updated.");
            }
        }

        public void PerformDiscovery()
        {
            // m_license is non-null from the constructor on and is only replaced by non-null
            // values, so this overload always rediscovers and never hits the 30-second skip.
            PerformDiscovery(m_license);
        }

        public void PerformDiscovery(IHVLicense license)
        {

            // true makes WriteLock check the management server connection before waiting for the
            // lock.
            using (WriteLock(true))
            {
                NTrace.post(Severity.Info, TID, "Perform discovering HyperV data.");
                // A supplied license forces discovery; with null, discovery runs only when more
                // than 30 seconds have passed. Example: last run 20 s ago gives 20 < 30, so it is
                // skipped; 31 s ago runs it.
                if (license != null || DateTime.UtcNow - m_lastDiscoveryUtc > TimeSpan.FromSeconds(30) )
                {
                    ReleaseTopology();
                    var topologyRoot = new TopologyRoot(m_managementGroupConnector.ManagementGroupId, this);
                    // Unlike UpdateTopology, the stub data is read here while the write lock is
                    // held.
                    BuildVirtInfrastructureTree(m_managementGroupConnector.ReadHypervData(), topologyRoot, m_serviceProviderMode);
                    try
                    {
                        // The license passed in, possibly null, reaches PublishLicense, which
                        // swaps the token only for a non-null license that differs by reference
                        // from the current one.
                        PublishLicense(license, EnableMonitoringByDefault);
                    }
                    catch (Exception ex)
                    {
                        NTrace.post(Severity.Critical, TID, ex.ToString());
                        throw;
                    }
                    m_lastDiscoveryUtc = DateTime.UtcNow;
                    NTrace.post(Severity.Info, TID, "HyperV discovery was completed.");
                }
                else
                {
                    NTrace.post(Severity.Warning, TID, "Skip HyperV discovery interval due to previous interval was completed within last 30 sec.");
                }
            }
        }

        /// <summary>  Commit all change to HyperV object list   </summary>
        public void CommitChanges()
        {
            // The finally clears the set whether every commit succeeds or one throws.
            try
            {
                foreach (var node in m_changedNodes)
                {
                    try
                    {
                        node.CommitData();
                    }
                    catch (Exception ex)
                    {
                        // On the first failing node, every collected node gets RejectData
                        // (including ones already committed in this loop), and the error is
                        // rethrown wrapped in VirtualInfrastructureDataCommitException.
                        RejectChanges();
                        throw new VirtualInfrastructureDataCommitException(ex.Message, ex);
                    }
                }
            }
            finally
            {
                m_changedNodes.Clear();
            }
        }

        /// <summary> Reject all change to Hyper V object   </summary>
        public void RejectChanges()
        {
            try
            {
                foreach (var node in m_changedNodes)
                {
                    // An exception from RejectData stops the loop, but the finally still clears
                    // the set, so the remaining nodes are neither rejected nor retried.
                    node.RejectData();
                }
            }
            finally
            {
                m_changedNodes.Clear();
            }
        }

        /// <summary>
        /// Non-blocking variant: returns null instead of waiting when the lock is not free, so the
        /// caller must check for null and dispose a non-null result.
        /// </summary>
        internal ILock TryGetReadLock()
        {
            CheckNotDisposed();

            ILock readLock = null;
            try
            {
                // A zero timeout makes the lock fail at once with LockTimeoutException if a writer
                // holds or is waiting for it.
                readLock = new ReadLock(m_readWriteLockWrapper, 0, false);
            }
            catch (LockTimeoutException)
            {
                //we can't cancel discovery evaluation.
            }

            return readLock;
        }

        /// <summary>
        /// Blocks up to LockTimeoutMs; the caller owns the returned lock and releases it by
        /// disposing it.
        /// </summary>
        internal ILock ReadLock(bool upgradeable=false)
        {
            CheckNotDisposed();
            return new ReadLock(m_readWriteLockWrapper, LockTimeoutMs, upgradeable);
        }

        /// <summary> Conduct locking access to HyperV Object, it take long time within scom sdk   </summary>
        internal ILock WriteLock(bool checkManagementServerConnected=true)
        {
            // Disposal is checked first, so a disposed instance throws ObjectDisposedException
            // rather than locking a released tree.
            CheckNotDisposed();
            if (checkManagementServerConnected)
            {
                //Evaluates that we have not connection issue.
                m_managementGroupConnector.CheckConnection();
            }
            var result = new WriteLock(m_readWriteLockWrapper, LockTimeoutMs);
            // Every write lock release, including after a failed discovery, calls
            // OnWriteLockReleased and thus schedules a topology view rebuild.
            result.SetDisposeHandler(OnWriteLockReleased, null);
            return result;
        }

        /// <summary>
        /// Gives other components the same lock wrapper so they can synchronize with discovery.
        /// </summary>
        internal IAccessProvider AccessProvider
        {
            get { return m_readWriteLockWrapper; }
        }

        /// <summary>
        /// Each event is tested against three event types and forwarded when it matches; unmatched
        /// events are ignored, and the method returns true in every case.
        /// </summary>
        protected override bool NodeNotificationEventHandle<TEvent>(TEvent notificationEvent)
        {
            (notificationEvent as HyperVServer.MonitoringStatusChangedEvent).IfNotNull(HyperVServerMonitoringStatusChangedEventHandle);
            (notificationEvent as TopologyNode.NodeAttachedEvent).IfNotNull(NodeAttachedEventHandle);
            (notificationEvent as TopologyNode.NodeStateChangedEvent).IfNotNull(NodeStateChangedEventHandler);
            return true;
        }
        /// <summary> Append node to instrument internal collection</summary>
        private void NodeAttachedEventHandle(TopologyNode.NodeAttachedEvent nodeAttachedEvent)
        {
            var node = nodeAttachedEvent.Sender;
            try
            {
                // A second node with the same NodeId makes Dictionary.Add throw ArgumentException;
                // it is traced with the node Id and rethrown.
                m_virtInfrastructure.Add(node.NodeId, node);
            }
            catch (ArgumentException ex)
            {
                NTrace.post(Severity.Error, TID, (ex.Message ?? "<NULL>").TrimEnd('.') + ". Key=" + node.Id);
                throw;
            }
        }

        /// <summary>  Call when monitoring status changed.</summary>
        private void HyperVServerMonitoringStatusChangedEventHandle(HyperVServer.MonitoringStatusChangedEvent monitoringStatusChangedEvent)
        {
            var monitoringStatus = monitoringStatusChangedEvent.CurrentMonitoringStatus;
            // Every status change refreshes the license alert, whichever server changed and
            // whatever its new status.
            EvaluateLicenseHealthState();
            //If new license can managment server we will reciveve all server with not hold type.
            if (monitoringStatus == MonitoringStatus.NotMonitored)
            {
                //Retry monitoring orders by resource count
                var servers = TraverseSubNodes(HVNodeType.HyperVServer).Cast<HyperVServer>()
                                                   .OrderBy(hvServer => hvServer.ResourceCount);
                // Servers are refreshed in ascending ResourceCount order, so when a server stops
                // being monitored the smallest servers are re-evaluated first.
                foreach (var server in servers)
                {
                    server.RefreshMonitoringStatusState();
                }
            }
        }

        /// <summary> Append changed node to collection to update up to date property within commit </summary>
        private void NodeStateChangedEventHandler(TopologyNode.NodeStateChangedEvent stateChangedEvent)
        {
            // Only the sender is recorded; its data stays pending until CommitChanges or
            // RejectChanges.
            m_changedNodes.Add(stateChangedEvent.Sender);
        }

        /// <summary>   Evalueate socket count for hyper v servers witch exceeded and trigger alert  </summary>
        private void EvaluateLicenseHealthState()
        {
            // Adds up the sockets of servers whose status is Exceed. Example: two such servers
            // with 2 and 4 sockets give SocketsRequired = 6 and the exceeded alert; none gives 0
            // and the normal alert.
            var socketsRequired = 0;
            foreach (HyperVServer hyperVServer in TraverseSubNodes(HVNodeType.HyperVServer))
            {
                if (hyperVServer.MonitoringStatus == MonitoringStatus.Exceed)
                {
                    socketsRequired += hyperVServer.HVStubObject.Sockets;

                }
            }
            if (socketsRequired > 0)
            {
                // Both alert types are raised against the same object name, HyperVLicense,
                // together with the license's allocated and total socket counts.
                m_healthReporter.GenerateAlert<HyperVLicenceSocketsExceededAlert>(HyperV_LicenseHealthStateObjectName, alert =>
                {
                    alert.SocketsRequired = socketsRequired;
                    alert.LicSocketsAllocated = m_license.AllocatedSockets;
                    alert.LicSocketsNumber = m_license.TotalSockets;
                });
            }
            else
            {
                m_healthReporter.GenerateAlert<HyperVLicenceNormallAlert>(HyperV_LicenseHealthStateObjectName, alert =>
                {
                    alert.LicSocketsAllocated = m_license.AllocatedSockets;
                    alert.LicSocketsNumber = m_license.TotalSockets;
                });
            }
        }
        
        /// <summary>
        /// Each stub becomes one HyperVServer attached to a VMM, a cluster or the root; parent
        /// nodes are created on first use and found again through m_virtInfrastructure.
        /// </summary>
        private void BuildVirtInfrastructureTree( List<HVManagementStub> virtInfrastructure, TopologyRoot topologyRoot, bool ServiceProviderMode)
        {
            // The per-stub dump is built only at verbose trace level, avoiding formatting work
            // otherwise.
            if (NTrace.GetCurrentTraceLevel() == Severity.Verbose)
            {
                for (int i = 0; i < virtInfrastructure.Count; i++)
                {
                    object[] array = { virtInfrastructure[i].HostName, virtInfrastructure[i].ClusterName, virtInfrastructure[i].VMMName, virtInfrastructure[i].Id, virtInfrastructure[i].ParentHealthService };
                    NTrace.post(Severity.Verbose, TID, string.Format("HostName={0};ClusterName={1};VMMName={2};Id={3};ParentHealthService={4}", array));
                }
            }
            // With a null connector the list stays empty, so no stub qualifies for a VMM parent.
            List<string> vmms = new List<string>();
            if (m_managementGroupConnector != null)
                vmms = m_managementGroupConnector.ReadVMMServers();
            //Create topology tree with root created above.
            for (int i = 0; i < virtInfrastructure.Count; i++)
            {
                var stubObject = virtInfrastructure[i];
                //Detect scom forign server for this server provided.
                if (ServiceProviderMode)
                {
                    NTrace.post(Severity.Verbose, TID, string.Format("ServiceProviderMode is enabled for this server. Now it will filter stub objects by parent. Only stub with MG {0} and parent {1} can be discovered",m_managementGroupConnector.GetManagementGroup().ToString(), Branding.Instance.VEServerName));
                    // In service provider mode a stub is kept only if its parent health service
                    // equals "<management group>:<server name>", compared ignoring case; all
                    // others are skipped.
                    if (string.Equals(stubObject.ParentHealthService, m_managementGroupConnector.GetManagementGroup().ToString() +
                                                                      ":" +
                                                                      Branding.Instance.VEServerName,
                        StringComparison.OrdinalIgnoreCase))
                    {
                        //Let this stub object to be discovered.                        
                    }
                    else
                    {
                        NTrace.post(Severity.Verbose, TID, string.Format("Stub with parent {0} is ignored, because it's managed by other scom server", stubObject.ParentHealthService));
                        continue;
                    }
                }
                else
                {
                    NTrace.post(Severity.Verbose, TID, string.Format("ServiceProviderMode is disabled for this server. Stub objects willn't be filtered by parent and Management Group.")); 
                }
                //Which types of objects will be created, what where :
                //host = direct discovery
                //VMM + cluster
                //VMM + standalone host
                //Cluster + standalone host
                bool vmmChecker = !string.IsNullOrWhiteSpace(stubObject.VMMName) && vmms.Contains(stubObject.VMMName);
                bool clusterChecker = !string.IsNullOrWhiteSpace(stubObject.ClusterName);
                // A VMM counts only when its name is non-blank and appears among the VMM servers
                // read from the management group; a cluster counts whenever its name is non-blank.
                if (vmmChecker && clusterChecker)
                {
                    var temp_stubObject = stubObject;
                    var vmm = TryGetNode<VMMServer>(stubObject.VmmId);
                    // An existing cluster is reused as is; only when the cluster is missing is a
                    // VMM looked up, or created under the root, to become its parent.
                    var cluster = TryGetNode<HyperVCluster>(stubObject.ClusterId) ??
                                  new HyperVCluster(stubObject, vmm ?? new VMMServer(stubObject, topologyRoot));
                    new HyperVServer(temp_stubObject, cluster);
                }
                else if (vmmChecker)
                {
                    // Reuse depends on earlier nodes having reported NodeAttachedEvent, which is
                    // what fills m_virtInfrastructure.
                    var vmm = TryGetNode<VMMServer>(stubObject.VmmId) ?? new VMMServer(stubObject, topologyRoot);
                    new HyperVServer(stubObject, vmm);
                }
                else if (clusterChecker)
                {
                    var cluster = TryGetNode<HyperVCluster>(stubObject.ClusterId) ?? new HyperVCluster(stubObject, topologyRoot);
                    new HyperVServer(stubObject, cluster);
                }
                else
                {
                    // A stub with neither a recognized VMM nor a cluster name becomes a server
                    // directly under the root.
                    new HyperVServer(stubObject, topologyRoot);
                }
            }
        }

        /// <summary>  Push license to all hyper V servers which will require update</summary>
        private void PublishLicense(IHVLicense lic, bool enableMonitoringByDefault)
        {
            // The token is captured before any swap, so servers still carrying the previous token
            // are rebound to the new one below.
            var infrastructureOwnerhipToken = m_ownershipToken;

            // The reference comparison means an equal-valued but different license object also
            // produces a new token.
            if (lic != null && !ReferenceEquals(m_license, lic))
            {
                NTrace.post(Severity.Info, TID, "New license avaliable. Changing ownership token.");
                m_ownershipToken = new OwnershipToken(lic.Signature, Branding.Instance.VEServerName, Branding.Instance.ProductVersion);
                m_license = lic;
            }


            NTrace.post(Severity.Info,"PublishLicense", "Sorting order descending");

            //Primary infrastructure owner must update all monitorings that out of date, if it required.
            var hVServers = TraverseSubNodes(HVNodeType.HyperVServer).Cast<HyperVServer>()
                .OrderByDescending(a => a,new HyperVServer.Comparer())
                .Where(a => a.OwnershipToken == infrastructureOwnerhipToken ||
                     a.OwnershipToken == OwnershipToken.Empty).ToList();
            // Servers owned by this instance (old token) or not owned at all (Empty) are processed
            // in descending order of HyperVServer.Comparer; servers owned by another token are
            // left untouched.
            for(int i=0; i<hVServers.Count;i++)
            {
                NTrace.post(Severity.Info, "PublishLicense is: ", string.Format("Server={0},MonitoringStatus={1},HVStubObjectState={2},VEownerVersion={3},RowNum={4}", 
                    hVServers[i].Name, 
                    hVServers[i].MonitoringStatus, 
                    hVServers[i].HVStubObject.State,
                    hVServers[i].OwnershipToken.VEversion.ToString(),
                    i));
                // Each server is bound and then committed straight away, one by one, instead of
                // being collected for CommitChanges.
                hVServers[i].Bind(m_ownershipToken, lic, enableMonitoringByDefault);
                hVServers[i].CommitData();
            }
        }

        private TNode TryGetNode<TNode>(NodeId id)
            where TNode : TopologyNode
        {
            TNode result;
            // VInfrastructureDict.TryGetValue returns false when the key is absent or the stored
            // node is not a TNode; either way null is returned.
            if (!m_virtInfrastructure.TryGetValue(id, out result))
            {
                result = null;
            }

            return result;
        }

        private void OnWriteLockReleased(object state)
        {
            // Runs on every write lock release; the scheduler merges bursts of calls into one
            // rebuild.
            m_topologyViewDiscovery.SheduleDiscovery();
        }

        public override string ToString()
        {
            return "HyperV Infrastructure";
        }

        private void CheckNotDisposed()
        {
            if (m_disposed)
            {
                throw new ObjectDisposedException(GetType().FullName);
            }
        }

        ~HVInfrastructure()
        {
            // Finalizer path: passes false so GC.SuppressFinalize is not called again for an
            // object already being finalized.
            Dispose(false);
        }

        private void Dispose(bool disposing)
        {
            // TrySet succeeds only for the first caller, so the body runs once even if Dispose and
            // the finalizer race.
            if (m_disposed.TrySet(true))
            {
                try
                {
                    if (disposing)
                    {
                        GC.SuppressFinalize(this);
                    }
                    // The connector is nulled after disconnecting; BuildVirtInfrastructureTree
                    // checks for null before reading VMM servers.
                    m_managementGroupConnector.Disconnect();
                    m_managementGroupConnector = null;
                }
                finally
                {
                    // Runs in finally so the tree is disposed even when Disconnect throws.
                    ReleaseTopology();
                }
            }
        }

        private void ReleaseTopology()
        {
            // Each node below this one is disposed through a null-safe helper that traces failures
            // instead of stopping the loop.
            foreach (TopologyNode node in TraverseSubNodes())
            {
                DisposeHelper.NullSafeDisposeWithTrace<HVInfrastructure>(node);
            }

            // The lookup is cleared along with the children so TryGetNode finds no disposed nodes
            // during the next build.
            m_virtInfrastructure.Clear();
            GNodeChildren.RemoveAll(_ => true);
        }

        public override void Dispose()
        {
            Dispose(true);
        }

        #region dispatching topology discovery

        /// <summary>
        /// Debounces rebuild requests: a counter records requests, a stored id records the count
        /// seen at the last check, and a one-shot timer rebuilds only after one full interval with
        /// no new requests.
        /// </summary>
        private class HypervTopologyViewDiscovery
        {
            private readonly object Sync = new object();
            /// <summary>
            /// Incremented under Sync by SheduleDiscovery and reset to 0 when the timer is retired.
            /// </summary>
            private int m_RequestCount;
            /// <summary>
            /// Count seen at the last check; it is compared with m_RequestCount to detect requests
            /// that arrived during an interval.
            /// </summary>
            private int m_RequestId;
            private Timer m_DiscoverTimer;
            private HVInfrastructure m_VirtInfrastructure;
            private int m_TimeoutMilliseconds;

            public HypervTopologyViewDiscovery(HVInfrastructure virtInfrastructure, int timeoutMilliseconds)
            {
                m_VirtInfrastructure = virtInfrastructure;
                m_TimeoutMilliseconds = timeoutMilliseconds;
            }

            public void SheduleDiscovery()
            {
                // The increment happens under Sync so only one caller sees the count 0 and creates
                // the timer.
                Monitor.Enter(Sync);

                int requestCount;
                int currentRequestCount;
                currentRequestCount = m_RequestCount;
                m_RequestCount = currentRequestCount + 1;
                requestCount = currentRequestCount;
                Monitor.Exit(Sync);

                NTrace.post(Severity.Critical, TID, "HypervTopologyViewDiscovery: SheduleDiscovery requestCount=" + requestCount);
                // Only the first request since the last reset starts a timer; later requests just
                // raise the count, which delays the rebuild. Example: count goes 0→1, id set to 1,
                // timer fires 5000 ms later.
                if (requestCount == 0)
                {
                    // Setting the id to 1 matches the count of 1 after this first request, so if
                    // nothing else arrives the first timer tick finds them equal and rebuilds.
                    Interlocked.Exchange(ref m_RequestId, 1);
                    // Period -1 makes the timer one-shot; later intervals are rearmed with Change.
                    m_DiscoverTimer = new Timer(PreformDiscovery, this, m_TimeoutMilliseconds, -1);
                }
            }

            private void PreformDiscovery(object state)
            {
                NTrace.post(Severity.Critical, TID, "HypervTopologyViewDiscovery: PreformDiscovery enter.");
                var sheduleNextInterval = false;
                // Defaults to the full interval; it is shortened only when the read lock was busy.
                int discoveryIntervalTimeoutMs = m_TimeoutMilliseconds;
                try
                {
                    var discovery = (HypervTopologyViewDiscovery)state;
                    // With count 3 and stored id 1 (two more releases during the wait), this
                    // returns false, records 3 and rearms; the next tick sees 3 = 3 and rebuilds.
                    if (EvalueteDiscoveryRequestSynchronized())
                    {
                        NTrace.post(Severity.Critical, TID, "HypervTopologyViewDiscovery begin.");
                        var topologyDiscovery = new TopologyViewDiscovery(discovery.m_VirtInfrastructure);

                        //check that system is not update topology view at the moment.
                        var readLock = discovery.m_VirtInfrastructure.TryGetReadLock();
                        // Null means a writer is active; instead of waiting, the rebuild is
                        // retried 1000 ms later.
                        if (readLock != null)
                        {
                            using (readLock)
                            {
                                NTrace.post(Severity.Critical, TID, "HypervTopologyViewDiscovery read lock is taken.");
                                topologyDiscovery.BuildTopology();
                            }
                            // Commit runs after the read lock is released, so only BuildTopology
                            // holds the lock.
                            topologyDiscovery.Commit();
                        }
                        else //If we are busy, Reshedule next discovery interval without counting.
                        {
                            sheduleNextInterval = true;
                            discoveryIntervalTimeoutMs = 1000;
                        }
                        NTrace.post(Severity.Critical, TID, "HypervTopologyViewDiscovery end.");
                    }
                    else
                    {
                        // New requests arrived during the interval, so the timer is rearmed for a
                        // full interval.
                        sheduleNextInterval = true;
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions are logged and swallowed so that the finally always rearms or
                    // retires the timer.
                    NTrace.post(Severity.Error, TID, ex.ToString());
                }
                finally
                {
                    try
                    {
                        FinalizeDiscoveryInterval(sheduleNextInterval, discoveryIntervalTimeoutMs);
                    }
                    catch (Exception ex)
                    {
                        NTrace.post(Severity.Error, TID, ex.ToString());
                    }
                    NTrace.post(Severity.Critical, TID, "HypervTopologyViewDiscovery: PreformDiscovery leave.");
                }
            }

            private void FinalizeDiscoveryInterval(bool sheduleNextInterval, int nextIntervalTimeout)
            {
                if (sheduleNextInterval)
                {
                    NTrace.post(Severity.Critical, TID, "HypervTopologyViewDiscovery, shedule next interval." + nextIntervalTimeout);
                    // Rearming goes through Change on the existing one-shot timer, without taking
                    // Sync.
                    m_DiscoverTimer.Change(nextIntervalTimeout, -1);
                }
                else
                {
                    var lockTaken = false;
                    try
                    {
                        Monitor.Enter(Sync, ref lockTaken);
                        // Checked again under Sync so a request arriving during the rebuild keeps
                        // the timer alive instead of being lost.
                        if (EvalueteDiscoveryRequestSynchronized())
                        {
                            DisposeHelper.NullSafeDisposeWithTrace<HVInfrastructure>(m_DiscoverTimer);
                            m_DiscoverTimer = null;
                            // With the count back at 0, the next SheduleDiscovery creates a fresh
                            // timer.
                            m_RequestCount = 0;
                        }
                        else
                        {
                            // Requests arrived while the rebuild ran, so another interval follows
                            // before the next rebuild.
                            m_DiscoverTimer.Change(nextIntervalTimeout, -1);
                        }
                    }
                    finally
                    {
                        if (lockTaken)
                        {
                            Monitor.Exit(Sync);
                        }
                    }
                }
            }

            /// <summary>  Evalueate that interval timer does not expired</summary>
            private bool EvalueteDiscoveryRequestSynchronized()
            {
                // Besides comparing, the call stores the current count as the new id, so each call
                // starts a new window for detecting requests.
                int requestCount = m_RequestCount;
                int storedRequestId = m_RequestId;
                m_RequestId = requestCount;
                return (storedRequestId == requestCount);
            }
        }

        #endregion
        internal class VInfrastructureDict : Dictionary<NodeId, TopologyNode>
        {
            /// <summary>
            /// Returns false, with value null, both when the key is missing and when the stored
            /// node is not of type T.
            /// </summary>
            public bool TryGetValue<T>(NodeId key, out T value) where T : TopologyNode
            {
                value = null;
                TopologyNode tmp;
                if (base.TryGetValue(key, out tmp))
                {
                    return (value = tmp as T) != null;
                }
                return false;
            }
        }
    }
}
