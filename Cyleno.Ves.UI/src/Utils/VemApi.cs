/*
 * Wraps a client session to a remote management service for the UI. It loads monitoring groups,
 * collectors, targets and servers on first use and keeps them, along with per-key lookup caches,
 * until Clear runs. Node lists, job lists and statuses are built by walking each target's Topology
 * (clusters, their hosts, then datastores) and filtering by collector GUID or monitoring group.
 * Settings are resolved through a collector, then monitoring group, then root chain when a level
 * is not overridden. The shared session is created from registry connection values and rebuilt
 * whenever it is not connected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyleno.EMS.ClientAPI;
using Cyleno.EMS.ClientApi.Ext.View;
using Microsoft.Win32;
using log4net;
using System.Net.Sockets;

namespace Cyleno.Ves.UI.Utils
{
    #region Class: VemApi

    /// <summary>
    /// Cached lists and dictionaries belong to each instance and have no locking. Only the static
    /// VemClientSession getter is serialized by the static Lock.
    /// </summary>
    public class VemApi
    {

        #region Init

        public VemApi()
        {
            // Clear creates the Lazy list fields, so without this call MonitoringGroups,
            // Collectors, Targets and HypervServers would dereference null.
            Clear();
        }

        #endregion

        #region Public

        #region Topology nodes

        public List<ITopologyNode> GetTopologyNodesByTarget(string targetName)
        {
            // GetTarget may throw ObjectNotFoundException before any node is gathered.
            VemTarget target = GetTarget(targetName);
            return GetTopologyNodesByTarget(target);
        }

        /// <summary>
        /// Flattens one target in a fixed order: each non-virtual cluster, then that cluster's
        /// hosts, and finally the datastores node. Virtual clusters add only their hosts. Example:
        /// a virtual cluster with 2 hosts, then a real cluster with 1 host, plus datastores gives
        /// host, host, cluster, host, datastores (5 nodes).
        /// </summary>
        public List<ITopologyNode> GetTopologyNodesByTarget(VemTarget target)
        {
            List<ITopologyNode> nodesList = new List<ITopologyNode>();
            foreach (Cluster cluster in target.Topology.Clusters)
            {
                if (!cluster.IsVirtual)
                    nodesList.Add(cluster);

                nodesList.AddRange(cluster.Hosts);
            }

            // A target may have no Datastores node; it is then left out instead of adding null.
            if (target.Topology.Datastores != null)
                nodesList.Add(target.Topology.Datastores);

            return nodesList;
        }

        public List<ITopologyNode> GetTopologyNodes()
        {
            // Reading Targets loads the full target list from the server on first use.
            List<ITopologyNode> nodesList = new List<ITopologyNode>();
            foreach (VemTarget target in Targets)
                nodesList.AddRange(GetTopologyNodesByTarget(target));

            return nodesList;
        }

        /// <summary>
        /// Results are memoized per collector GUID until Clear, empty lists included, so later
        /// calls make no server query.
        /// </summary>
        public List<VemTarget> GetTargetsByCollector(string collectorGuid)
        {
            List<VemTarget> result = null;
            if (!_collectorId_Targets_Dict.TryGetValue(collectorGuid, out result))
            {
                VemClientSession session = VemClientSession;
                ProviderConnector<TopologyElementDataContract> connector = session.GetConnector<TopologyElementDataContract>();
                // The GUID is passed through StringLiteralEncoder.Encode because it sits inside a
                // quoted literal of the filter expression.
                IEnumerable<TopologyElementDataContract> nodesData = connector.Enumerate("CollectorGuid='" + StringLiteralEncoder.Encode(collectorGuid) + "'");
                // Many topology elements share one target, so the HashSet reduces them to distinct
                // ids. For example, three hosts of one target yield a single id and a single
                // GetTarget call.
                HashSet<string> targetIds = new HashSet<string>(nodesData.Select(nodeData => nodeData.TargetId));
                result = targetIds.Select(id => GetTarget(id)).ToList();
                _collectorId_Targets_Dict.Add(collectorGuid, result);
            }

            return result;
        }

        /// <summary>
        /// Uses the same walk as GetTopologyNodesByTarget but keeps only nodes whose CollectorGuid
        /// matches. A host can be included even when its cluster is not.
        /// </summary>
        public List<ITopologyNode> GetTopologyNodesByCollector(string collectorGuid)
        {
            List<ITopologyNode> nodesList = new List<ITopologyNode>();

            List<VemTarget> targets = GetTargetsByCollector(collectorGuid);
            foreach (VemTarget target in targets)
            {
                foreach (Cluster cluster in target.Topology.Clusters)
                {
                    if (!cluster.IsVirtual && cluster.CollectorGuid == collectorGuid)
                        nodesList.Add(cluster);

                    foreach (Host host in cluster.Hosts)
                        if (host.CollectorGuid == collectorGuid)
                            nodesList.Add(host);
                }

                // Datastores count for a collector only when the target is also a VC target
                // (IsVC).
                if (target.Topology.Datastores != null
                    && target.Topology.Datastores.CollectorGuid == collectorGuid
                    && target.IsVC())
                {
                    nodesList.Add(target.Topology.Datastores);
                }
            }

            return nodesList;
        }

        /// <summary>
        /// Mirrors GetTargetsByCollector, but filters on MonitoringGroup and caches by group name.
        /// </summary>
        public List<VemTarget> GetTargetsByMonGroup(string monGroupName)
        {
            List<VemTarget> result = null;
            if (!_monGroupId_Targets_Dict.TryGetValue(monGroupName, out result))
            {
                VemClientSession session = VemClientSession;
                ProviderConnector<TopologyElementDataContract> connector = session.GetConnector<TopologyElementDataContract>();
                IEnumerable<TopologyElementDataContract> nodesData = connector.Enumerate("MonitoringGroup='" + StringLiteralEncoder.Encode(monGroupName) + "'");
                HashSet<string> targetIds = new HashSet<string>(nodesData.Select(nodeData => nodeData.TargetId));
                result = targetIds.Select(id => GetTarget(id)).ToList();
                _monGroupId_Targets_Dict.Add(monGroupName, result);
            }

            return result;
        }

        public List<ITopologyNode> GetTopologyNodesByMonGroup(string monGroupName)
        {
            List<VemTarget> targets = GetTargetsByMonGroup(monGroupName);
            List<ITopologyNode> nodesList = new List<ITopologyNode>();
            foreach (VemTarget target in targets)
            {
                foreach (Cluster cluster in target.Topology.Clusters)
                {
                    if (!cluster.IsVirtual && cluster.MonitoringGroup == monGroupName)
                        nodesList.Add(cluster);

                    foreach (Host host in cluster.Hosts)
                        if (host.MonitoringGroup == monGroupName)
                            nodesList.Add(host);
                }

                // Unlike the collector variant, datastores here are not restricted to VC targets.
                if (target.Topology.Datastores != null
                    && target.Topology.Datastores.MonitoringGroup == monGroupName)
                {
                    nodesList.Add(target.Topology.Datastores);
                }
            }

            return nodesList;
        }

        public List<ITopologyNode> GetTopologyNodesByCluster(Cluster cluster)
        {
            // Returns a new list of the cluster's hosts only; the cluster node itself is not
            // included.
            return new List<Host>(cluster.Hosts).ConvertAll(h => (ITopologyNode)h);
        }

        #endregion

        #region Collectors


        public IEnumerable<VemCollector> GetLiveCollectors()
        {
            // Deferred query: each enumeration re-reads Available on the cached collector objects,
            // so the result reflects their current flags.
            return Collectors.Where(c => c.Available);
        }

        public bool HasLiveCollectors
        {
            // True when at least one collector is available.
            get { return GetLiveCollectors().Count() > 0; }
        }

        public IEnumerable<VemCollector> GetLiveCollectorsInMonGroup(string groupName)
        {
            // Group names are compared with ==, which is ordinal and case-sensitive.
            return Collectors.Where(c => c.MonitoringGroup == groupName && c.Available);
        }

        public bool HasLiveCollectorsInMonGroup(string groupName)
        {
            return GetLiveCollectorsInMonGroup(groupName).Count() > 0;
        }

        public IList<VemCollector> GetCollectorsByMonGroup(string groupName)
        {
            return Collectors.Where(c => c.MonitoringGroup == groupName).ToList();
        }


        /// <summary>
        /// Returns true on the first match across the group's targets. A VC target whose own group
        /// matches counts, as does a VC target's datastores in the group; both comparisons ignore
        /// case. A cluster in the group also counts, compared case-sensitively. Hosts are not
        /// examined.
        /// </summary>
        public bool HasJobsInMonGroup(string groupName)
        {
            List<VemTarget> targets = GetTargetsByMonGroup(groupName);
            foreach (VemTarget target in targets)
            {
                if (target.MonitoringGroup.Equals(groupName, StringComparison.OrdinalIgnoreCase)
                    && target.IsVC())
                    return true;

                if (target.Topology.Datastores != null
                    && target.IsVC()
                    && target.Topology.Datastores.MonitoringGroup.Equals(groupName, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                foreach (Cluster cluster in target.Topology.Clusters)
                {
                    if (cluster.MonitoringGroup == groupName)
                        return true;
                }
            }
            return false;
        }

        public bool HasJobsInMonGroup(VemMonGroup group)
        {
            return HasJobsInMonGroup(group.Name);
        }

        /// <summary>
        /// Only clusters and hosts are checked; datastores assigned to the collector do not make
        /// this return true.
        /// </summary>
        public bool HasJobsInCollector(string collectorGuid)
        {
            List<VemTarget> targets = GetTargetsByCollector(collectorGuid);
            foreach (VemTarget target in targets)
            {
                foreach (Cluster cluster in target.Topology.Clusters)
                {
                    if (cluster.CollectorGuid == collectorGuid)
                        return true;

                    foreach (Host host in cluster.Hosts)
                        if (host.CollectorGuid == collectorGuid)
                            return true;
                }
            }
            return false;
        }

        public IList<ITopologyNode> GetJobsByCollector(string collectorGuid)
        {
            // Keeps every node that is not exactly of type Host, such as clusters and datastores,
            // plus hosts whose parent cluster is split or virtual. && binds tighter than ||.
            // Example: a normal cluster C with hosts H1 and H2, plus host H3 in a virtual cluster,
            // gives [C, H3].
            return GetTopologyNodesByCollector(collectorGuid).Where(n => n.GetType() != typeof(Host)
                                    || n.GetType() == typeof(Host)
                                    && (((Host)n).ParentCluster.IsSplit
                                    || ((Host)n).ParentCluster.IsVirtual)).ToList();
        }

        /// <summary>
        /// Availability is checked first, so an unavailable collector is Unavailable even when it
        /// has jobs. An available one is Active with at least one job and Free with none.
        /// </summary>
        public CollectorStatus GetCollectorStatus(VemCollector collector, IList<ITopologyNode> jobs)
        {
            if (collector.Available)
                return jobs.Count > 0 ? CollectorStatus.Active : CollectorStatus.Free;

            return CollectorStatus.Unavailable;
        }

        public CollectorStatus GetCollectorStatus(VemCollector collector)
        {
            // Computing the jobs may query the server through GetTargetsByCollector on a cold
            // cache.
            return GetCollectorStatus(collector, GetJobsByCollector(collector.Guid));
        }

        #endregion

        #region Status
        /// <summary>
        /// Reachability of the owning target wins over monitoring, so a monitored host on an
        /// unavailable target reports Unreachable.
        /// </summary>
        public TopologyNodeStatus GetHostStatus(Host host)
        {
            if (!host.Target.Available)
                return TopologyNodeStatus.Unreachable;

            if (host.Monitored)
                return TopologyNodeStatus.Monitored;

            return TopologyNodeStatus.Unmonitored;
        }

        public TopologyNodeStatus GetClusterStatus(Cluster cluster)
        {
            if (!cluster.Target.Available)
                return TopologyNodeStatus.Unreachable;

            if (cluster.Monitored())
                return TopologyNodeStatus.Monitored;

            return TopologyNodeStatus.Unmonitored;
        }

        public TopologyNodeStatus GetDatastoreStatus(Datastores datastore)
        {
            if (!datastore.Target.Available)
                return TopologyNodeStatus.Unreachable;

            if (datastore.Monitored())
                return TopologyNodeStatus.Monitored;

            return TopologyNodeStatus.Unmonitored;
        }

        public TopologyNodeStatus GetTargetStatus(VemTarget target)
        {
            if (!target.Available)
                return TopologyNodeStatus.Unreachable;

            if (target.Monitored())
                return TopologyNodeStatus.Monitored;

            return TopologyNodeStatus.Unmonitored;
        }

        /// <summary>
        /// Depends only on the target's AutoBalance flag, not on any existing node.
        /// </summary>
        public TopologyNodeStatus GetNewJobStatus(VemTarget target)
        {
            if (target.AutoBalance)
                return TopologyNodeStatus.Monitored;

            return TopologyNodeStatus.Unmonitored;
        }

        /// <summary>
        /// Checked in priority order. A group with a live collector is Active even with no jobs;
        /// one with jobs but no live collector is Inactive; one with neither is Offline.
        /// </summary>
        public MonGroupStatus GetMonGroupStatus(VemMonGroup group)
        {
            if (HasLiveCollectorsInMonGroup(group.Name))
                return MonGroupStatus.Active;

            if (HasJobsInMonGroup(group))
                return MonGroupStatus.Inactive;

            return MonGroupStatus.Offline;
        }
        #endregion

        #region UpdateableList

        /// <summary>
        /// Shared by all instances through SessionData.Current. Under the static Lock, it reuses
        /// the stored session while its State is Connected. Otherwise it builds a new one from the
        /// registry host and port and the current Windows identity, connects it and stores it. Each
        /// read re-checks the state, so two reads in one method can return different sessions.
        /// </summary>
        public static VemClientSession VemClientSession
        {
            get
            {
                lock (Lock)
                {
                    VemClientSession session = SessionData.Current.VemClientSession;
                    try
                    {
                        bool needReconnect = session == null || session.State != SessionState.Connected;
                        if (needReconnect)
                        {
                            session = new VemClientSession(GetVemServer(), GetVemServerPort(), SessionData.Current.WindowsIdentity)
                            {
                                ClientUUId = "{C4BB87C9-D5FE-4DEC-AB9E-4C4904F345F5}"
                            };
                            session.Connect();
                            // The session is stored only after Connect returns, so a failed
                            // connect leaves the previous value in place.
                            SessionData.Current.VemClientSession = session;
                        }

                        return session;
                    }
                    catch (SocketException ex)
                    {
                        // Only socket failures become VemConnectionException; registry errors from
                        // GetVemServer or GetVemServerPort propagate as plain Exception.
                        throw new VemConnectionException(ex);
                    }
                }
            }
        }

        public IList<VemMonGroup> MonitoringGroups
        {
            get
            {
                // Lazy runs the repository ReadAll on first access and returns that same list
                // afterwards. With the default Lazy mode, a failed load rethrows the cached
                // exception until Clear replaces the Lazy.
                return _lstMonGroups.Value;
            }
        }

        public IList<VemCollector> Collectors
        {
            get
            {
                return _lstCollectors.Value;
            }
        }

        public IList<VemTarget> Targets
        {
            get
            {
                return _lstTargets.Value;
            }
        }

        public IList<VemHypervServer> HypervServers
        {
            get
            {
                return _lstHypervServers.Value;
            }
        }


        #endregion

        #region Object by id or name

        /// <summary>
        /// Lookup order: the name cache, then the loaded target list matched by HostName, then a
        /// repository fetch whose result is cached. A target found in the list is not added to the
        /// name cache. SingleOrDefault throws if two loaded targets share a host name.
        /// </summary>
        public VemTarget GetTarget(string name)
        {
            VemTarget target;
            if (_name_TargetDict.TryGetValue(name, out target))
                return target;

            //We can use cached list of targets if it was initialized
            if (_lstTargets.IsValueCreated)
                target = _lstTargets.Value.SingleOrDefault(t => t.HostName == name);

            if (target != null)
                return target;

            try
            {
                var repo = new TargetClassRepository(VemClientSession);
                target = repo.GetByHostName(name);
                _name_TargetDict[name] = target;
                return target;
            }
            catch (ClApiException<InstanceNotFound> ex)
            {
                // The repository's InstanceNotFound error is rewrapped so callers see
                // ObjectNotFoundException.
                throw new ObjectNotFoundException("VMware server \"" + name + "\" not found.", ex);
            }
        }

        /// <summary>
        /// Once the collector list is loaded, Single is used, so an unknown GUID throws
        /// InvalidOperationException instead of querying the server.
        /// </summary>
        public VemCollector GetCollector(string guid)
        {
            if (_guid_CollectorDict.ContainsKey(guid))
                return _guid_CollectorDict[guid];

            //We can use cached list of collectors if it was initialized
            if (_lstCollectors.IsValueCreated)
                return _lstCollectors.Value.Single(c => c.Guid == guid);

            try
            {
                var repo = new CollectorClassRepository(VemClientSession);
                VemCollector collector = repo.GetCollector(guid);
                _guid_CollectorDict[guid] = collector;
                return collector;
            }
            catch (ClApiException<InstanceNotFound> ex)
            {
                throw new ObjectNotFoundException("Collector with GUID: \"" + guid + "\" not found.", ex);
            }
        }

        /// <summary>
        /// Same lookup order as GetCollector. A name missing from a loaded list throws from Single.
        /// </summary>
        public VemMonGroup GetMonGroup(string name)
        {
            if (_name_MonGroupDict.ContainsKey(name))
                return _name_MonGroupDict[name];

            //We can use cached list of groups if it was initialized
            if (_lstMonGroups.IsValueCreated)
                return _lstMonGroups.Value.Single(g => g.Name == name);

            try
            {
                var data = new MonGroupClassRepository(VemClientSession).GetByName(name);
                _name_MonGroupDict[name] = data;
                return data;
            }
            catch (ClApiException<InstanceNotFound> ex)
            {
                throw new ObjectNotFoundException("Monitoring Group \"" + name + "\" not found.", ex);
            }
        }

        /// <summary>
        /// Unlike the other lookups, a hit in the loaded list is also stored in the id cache.
        /// </summary>
        public VemHypervServer GetHypervServer(string id)
        {
            VemHypervServer result = null;
            _id_HypervServerDict.TryGetValue(id, out result);

            if (result != null)
                return result;

            if (_lstHypervServers.IsValueCreated)
            {
                result = _lstHypervServers.Value.Single(hs => hs.Id == id);
                _id_HypervServerDict[id] = result;
                return result;
            }


            try
            {
                var repo = new HypervServerRepository(VemClientSession);
                result = repo.GetHypervServerById(id);
                _id_HypervServerDict[id] = result;
                return result;
            }
            catch (ClApiException<InstanceNotFound> ex)
            {
                throw new ObjectNotFoundException("Hyper-V Server with ID: \"" + id + "\" not found.", ex);
            }
        }

        /// <summary>
        /// In the cached path, null and empty are treated as equal for both vmm and cluster. The
        /// repository path passes the arguments unchanged.
        /// </summary>
        public List<VemHypervServer> GetHypervServers(string vmm, string cluster)
        {
            //We can use cached list of hypervservers if it was initialized
            if (_lstHypervServers.IsValueCreated)
                return _lstHypervServers.Value.Where(hs => (hs.Vmm ?? String.Empty) == (vmm ?? String.Empty)
                    && (hs.Cluster ?? String.Empty) == (cluster ?? String.Empty)).ToList();


            return new HypervServerRepository(VemClientSession).GetHypervServers(vmm,cluster).ToList();
        }

        public List<VemHypervServer> GetHypervServers(string vmm)
        {
            //We can use cached list of hypervservers if it was initialized
            if (_lstHypervServers.IsValueCreated)
                return _lstHypervServers.Value.Where(hs => (hs.Vmm ?? String.Empty) == (vmm ?? String.Empty)).ToList();


            return new HypervServerRepository(VemClientSession).GetHypervServers(vmm).ToList();
        }

        public VemMonGroup GetDefaultMonGroup()
        {
            // Loads the monitoring groups if needed. First throws InvalidOperationException when
            // no group has Contract.Default set.
            return MonitoringGroups.First(monGroup => monGroup.Contract.Default);
        }

        #endregion

        #region Settings

        /// <summary>
        /// Queries the server on every call without caching. SingleOrDefault throws if the name
        /// matches more than one configuration, and no match becomes ObjectNotFoundException.
        /// </summary>
        public ManagerConfigurationWrapper GetVemSetting(string name)
        {
            var connSession = VemClientSession;

            var connector = connSession.GetConnector<ManagerConfigurationDataContract>();
            ManagerConfigurationWrapper result = connector.Enumerate("Name = '" + StringLiteralEncoder.Encode(name) + "'")
                                                          .Select(c => new ManagerConfigurationWrapper(connSession, c))
                                                          .SingleOrDefault();
            if (result == null)
                throw new ObjectNotFoundException(string.Format("Cannot get VES setting: \"{0}\"", name));

            return result;
        }

        /// <summary>
        /// The root level is selected by Level 'EnterpriseManager'. The same one-or-none rule
        /// applies as in GetVemSetting.
        /// </summary>
        public SettingDataWrapper GetSettingOfRootLevel(string name)
        {
            var connSession = VemClientSession;

            var connector = connSession.GetConnector<ObjectSettingDataContract>();
            SettingDataWrapper result = connector.Enumerate("Level='EnterpriseManager' and Name='" + StringLiteralEncoder.Encode(name) + "'")
                                                 .Select(c => new SettingDataWrapper(connSession, c))
                                                 .SingleOrDefault();
            if (result == null)
                throw new ObjectNotFoundException(string.Format("Cannot get Collector Settings \"{0}\" of Manager level.", name));

            return result;
        }

        /// <summary>
        /// The owner of a monitoring-group-level setting is the group name.
        /// </summary>
        public SettingDataWrapper GetSettingOfMonGroupLevel(string name, string groupName)
        {
            var connSession = VemClientSession;

            var connector = connSession.GetConnector<ObjectSettingDataContract>();
            SettingDataWrapper result = connector.Enumerate("Level='MonitoringGroup' and Name='" + StringLiteralEncoder.Encode(name)
                                                            + "' and Owner='" + StringLiteralEncoder.Encode(groupName) + "'")
                                                 .Select(c => new SettingDataWrapper(connSession, c))
                                                 .SingleOrDefault();
            if (result == null)
                throw new ObjectNotFoundException(
                            string.Format("Cannot get Collector Settings \"{0}\" of MonitoringGroup level. Group name: {1}",
                                            name, groupName));

            return result;
        }

        /// <summary>
        /// The owner of a collector-level setting is the collector GUID.
        /// </summary>
        public SettingDataWrapper GetSettingOfCollectorLevel(string name, string guid)
        {
            var connSession = VemClientSession;

            var connector = connSession.GetConnector<ObjectSettingDataContract>();
            SettingDataWrapper result = connector.Enumerate("Level='Collector' and Name='" + StringLiteralEncoder.Encode(name) + "' and Owner='" + StringLiteralEncoder.Encode(guid) + "'")
                                                 .Select(c => new SettingDataWrapper(connSession, c))
                                                 .SingleOrDefault();
            if (result == null)
                throw new ObjectNotFoundException(
                            string.Format("Cannot get Collector Settings \"{0}\" of Collector level. Collector GUID: {1}",
                                            name, guid));

            return result;
        }

        /// <summary>
        /// The group-level setting is always read first, so it must exist even when the root value
        /// is returned. Example: if the group entry is not Overriden and includeOverride is true,
        /// the root value is returned. The (T) cast unboxes, so T must match the stored type
        /// exactly; a boxed int read as long throws InvalidCastException.
        /// </summary>
        public T GetSettingValueOfMonGroupLevel<T>(string name, string groupName, bool includeOverride = true)
        {
            SettingDataWrapper result = GetSettingOfMonGroupLevel(name, groupName);

            //Returns setting of whole VES if the group level setting is not overridden
            if (includeOverride && !result.Overriden)
                result = GetSettingOfRootLevel(name);

            return (T)result.Value;
        }


        /// <summary>
        /// Falls back through GetCollector(guid).MonitoringGroup to the group level, which in turn
        /// may fall back to root because includeOverride defaults to true there. Example: neither
        /// collector nor group overridden gives the root value.
        /// </summary>
        public T GetSettingValueOfCollectorLevel<T>(string name, string guid, bool includeOverride = true)
        {
            SettingDataWrapper result = GetSettingOfCollectorLevel(name, guid);

            //Returns setting of whole MonitoringGroup if the collector level setting is not overridden
            if (includeOverride && !result.Overriden)
                return GetSettingValueOfMonGroupLevel<T>(name, GetCollector(guid).MonitoringGroup);

            return (T)result.Value;
        }

        /// <summary>
        /// Reads all server contracts directly, bypassing _lstHypervServers, and wraps each one
        /// with the current session.
        /// </summary>
        public List<HypervServerWrapper> GetHypervServers()
        {
            var connector = VemClientSession.GetConnector<HyperVServerDataContract>();
            
            return connector.Enumerate().Select(data => new HypervServerWrapper(VemClientSession,data)).ToList();
        }

        #endregion


        #endregion

        #region Private
        /// <summary>
        /// Replaces the Lazy instances, so loaded lists are dropped, and empties every lookup
        /// cache. The next access reloads from the server. The static session is left untouched.
        /// </summary>
        public void Clear()
        {
            _lstMonGroups = new Lazy<IList<VemMonGroup>>(() => new MonGroupClassRepository(VemClientSession).ReadAll().ToList());
            _lstCollectors = new Lazy<IList<VemCollector>>(() => new CollectorClassRepository(VemClientSession).ReadAll().ToList());
            _lstTargets = new Lazy<IList<VemTarget>>(() => new TargetClassRepository(VemClientSession).ReadAll().ToList());
            _lstHypervServers = new Lazy<IList<VemHypervServer>>(() => new HypervServerRepository(VemClientSession).ReadAll().ToList());
            _name_TargetDict.Clear();
            _guid_CollectorDict.Clear();
            _name_MonGroupDict.Clear();
            _id_HypervServerDict.Clear();
            _collectorId_Targets_Dict.Clear();
            _monGroupId_Targets_Dict.Clear();
        }
        #endregion

        #region Fields

        /// <summary>
        /// Creates the shared lock and logger before any static member runs.
        /// </summary>
        static VemApi()
        {
            Lock = new object();
            Logger = LogManager.GetLogger(typeof(VemApi).Name);
        }

        private const string KEY_PATH = @"SOFTWARE\Cyleno\Cyleno Virtualization Extensions for VMware";
        private const string VES_REGISTER_ERROR = "Cannot obtain Cyleno Virtualization Extensions service connection settings. Cyleno Virtualization Extensions UI installation is corrupted. Repair or reinstall the component or contact Cyleno Support assistance.";
        private static readonly object Lock;
        private static ILog Logger;

        /// <summary>
        /// Created only by Clear and replaced on each Clear call.
        /// </summary>
        private Lazy<IList<VemMonGroup>> _lstMonGroups;
        private Lazy<IList<VemCollector>> _lstCollectors;
        private Lazy<IList<VemTarget>> _lstTargets;
        private Lazy<IList<VemHypervServer>> _lstHypervServers;

        /// <summary>
        /// Lookup caches filled by the Get methods and emptied by Clear. A key maps to the object
        /// or target list first resolved for it.
        /// </summary>
        private Dictionary<string, VemTarget> _name_TargetDict = new Dictionary<string, VemTarget>();
        private Dictionary<string, VemCollector> _guid_CollectorDict = new Dictionary<string, VemCollector>();
        private Dictionary<string, VemMonGroup> _name_MonGroupDict = new Dictionary<string, VemMonGroup>();
        private Dictionary<string, VemHypervServer> _id_HypervServerDict = new Dictionary<string, VemHypervServer>();
        private Dictionary<string, List<VemTarget>> _collectorId_Targets_Dict = new Dictionary<string, List<VemTarget>>();
        private Dictionary<string, List<VemTarget>> _monGroupId_Targets_Dict = new Dictionary<string, List<VemTarget>>();

        #endregion

        public static string GetVemServer()
        {
            string value;
            using (var key = RegistryLocalMachine.OpenRegKey(KEY_PATH, false))
            {
                // Fails when the key is absent, or when LicenseServer is missing, not a string or
                // empty. The full value path is logged before throwing.
                if (key == null || string.IsNullOrEmpty(value = (key.GetValue("LicenseServer") as string)))
                {
                    Logger.ErrorFormat("{0} Path: {1}\\{2}.", VES_REGISTER_ERROR, KEY_PATH, "LicenseServer");
                    throw new Exception(VES_REGISTER_ERROR);
                }

                return value;
            }
        }

        public static int GetVemServerPort()
        {
            using (var key = RegistryLocalMachine.OpenRegKey(KEY_PATH, false))
            {
                object value;
                // The port must be stored as a DWORD, which the registry API returns as int. A
                // string value fails the is int test and throws.
                if (key == null || (!((value = (key.GetValue("LicenseServerPort"))) is int)))
                {
                    Logger.ErrorFormat("{0} Path: {1}\\{2}.", VES_REGISTER_ERROR, KEY_PATH, "LicenseServerPort");
                    throw new Exception(VES_REGISTER_ERROR);
                }
                return (int)value;
            }
        }
    }

    #endregion

}
