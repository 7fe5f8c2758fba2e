/*
 * Backs a collectors management page by turning monitoring groups, collectors, their jobs
 * (clusters, hosts, datastores) and VC targets into JSON payloads, and by running management
 * actions through DynamicInvoker scripting calls on VemClientSession. A tree of groups, then
 * collectors and new-job leaves, then each collector's jobs, is built by the CreateNode overloads.
 * GetEMTreeChanges replaces the whole tree kept in SessionData.CollectorsTree and returns a diff
 * against the previous one. Each per-node Get*Data method rebuilds one node and diffs it against
 * that stored tree, so the full tree should be loaded first. Mutating methods rethrow
 * InstanceNotFound faults as ObjectNotFoundException.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Cyleno.EMS.ClientAPI;
using Cyleno.EMS.ClientApi.Ext.View;
using Cyleno.Ves.UI.Utils;

namespace Cyleno.Ves.UI.Operations
{
    /// <summary>
    /// Keeps no fields of its own; the only state shared between calls is the tree held in
    /// SessionData.CollectorsTree.
    /// </summary>
    public class Collectors : WebServerOperations
    {
        /// <summary>
        /// The old tree is read before the new one is stored, so the diff is against the previous
        /// snapshot and the next call diffs against this one. The root id passed as parent matches
        /// the parent used for group nodes in GetMonGroupTreeChanges.
        /// </summary>
        public JsonCompareTrees GetEMTreeChanges()
        {
            var oldTree = SessionData.CollectorsTree;
            var newTree = GetTree();
            SessionData.CollectorsTree = newTree;
            return CompareTrees(oldTree, newTree, ItemType.Root.ToString());
        }

        /// <summary>
        /// The setting values are unboxed with direct casts, so they must be stored as exactly bool
        /// and int.
        /// </summary>
        public JsonCollectorsState GetCollectorsState()
        {
            return new JsonCollectorsState()
            {
                hasLiveCollectors = VemApi.HasLiveCollectors,
                splitClusters = (bool) VemApi.GetVemSetting("SplitClusters").Value,
                collectorHeartbeatTimeout = (int) VemApi.GetVemSetting("CollectorHeartbeatTimeout").Value,
                isSplitSupport = CanSplit()
            };
        }

        public JsonCollector[] GetCollectors()
        {
            // Array.ConvertAll keeps the order of VemApi.Collectors and reduces each collector to
            // its name and guid.
            return Array.ConvertAll(VemApi.Collectors.ToArray(), CollectorInfoToJsonCollector);
        }

        public JsonCollectorsData GetCollectorsData()
        {
            // Counters cover every topology node, and only the monitored figure of each counter
            // group is reported below.
            var counters = this.GetCounters(VemApi.GetTopologyNodes());
            JsonCollectorsData data = default(JsonCollectorsData);
            data.version = this.GetVemVersion();
            data.monGroups = VemApi.MonitoringGroups.Count;
            data.collectors = VemApi.GetLiveCollectors().Count();
            // Integer division by 60 truncates, so a stored 300 gives 5 and a stored 90 gives 1.
            data.colInterval = (int) VemApi.GetSettingOfRootLevel("CollectionInterval").Value / 60;
            data.vmData = (bool) VemApi.GetSettingOfRootLevel("EnableVMDiscovery").Value;
            data.clusters = counters.clusters.monitored;
            data.hosts = counters.hosts.monitored;
            data.vms = counters.vms.monitored;
            data.datastores = counters.datastores.monitored;
            data.sockets = counters.sockets.monitored;
            data.collectorsTable = this.GetCollectorsTable(VemApi.Targets);
            // This also swaps the tree stored in the session, so fetching the overall data resets
            // the baseline for later node diffs.
            data.treeChanges = GetEMTreeChanges();
            // The resource pool value is read by property name through the scripting interface
            // rather than from VemApi.
            data.resourcePool = new DynamicInvoker<ManagerDataContract>(VemClientSession).Scripting.GetPropertyValue("ResourcePool");

            return data;
        }

        /// <summary>
        /// Counts and table rows are limited to the named group; isDefault ignores case, so
        /// "default" and "Default" both match a default group named either way.
        /// </summary>
        public JsonMonGroupData GetMonGroupData(string name)
        {
            var targets = VemApi.GetTargetsByMonGroup(name);
            var counters = this.GetCounters(VemApi.GetTopologyNodesByMonGroup(name));

            return new JsonMonGroupData()
            {
                name = name,
                isDefault = name.Equals(VemApi.GetDefaultMonGroup().Name, StringComparison.OrdinalIgnoreCase),
                availableCollectors = VemApi.GetLiveCollectorsInMonGroup(name).Count(),
                clusters = counters.clusters.monitored,
                hosts = counters.hosts.monitored,
                datastores = counters.datastores.monitored,
                socketCount = counters.sockets.monitored,
                vms = counters.vms.monitored,
                colInterval = VemApi.GetSettingValueOfMonGroupLevel<int>("CollectionInterval", name, true) / 60,
                vmData = VemApi.GetSettingValueOfMonGroupLevel<bool>("EnableVMDiscovery", name, true),
                collectorsTable = this.GetCollectorsTable(targets, name),
                treeChanges = this.GetMonGroupTreeChanges(name)
            };
        }

        /// <summary>
        /// Rebuilds the whole group node, including its collectors and new-job leaves, and places
        /// it under the root id, the same parent GetEMTreeChanges uses.
        /// </summary>
        private JsonCompareTrees GetMonGroupTreeChanges(string groupName)
        {
            var monGroup = VemApi.GetMonGroup(groupName);
            var newNode = this.CreateNode(monGroup);
            string parentNodeId = ItemType.Root.ToString();
            return this.GetTreeChanges(groupName, newNode, parentNodeId);
        }

        /// <summary>
        /// The guid serves both as the lookup key and as the tree node id, matching the id
        /// CreateNode gives collector nodes.
        /// </summary>
        public JsonCollectorData GetCollectorData(string guid)
        {
            var targets = VemApi.GetTargetsByCollector(guid);
            var collector = VemApi.GetCollector(guid);
            var counters = this.GetCounters(VemApi.GetTopologyNodesByCollector(guid));

            return new JsonCollectorData()
            {
                name = collector.Name,
                status = VemApi.GetCollectorStatus(collector),
                obsolete = IsCollectorObsolete(collector),
                version = collector.Version,
                clusters = counters.clusters.monitored,
                hosts = counters.hosts.monitored,
                datastores = counters.datastores.monitored,
                socketCount = counters.sockets.monitored,
                vms = counters.vms.monitored,
                collectorsTable = this.GetCollectorsTable(targets, null, guid),
                treeChanges = this.GetCollectorTreeChanges(guid, collector)
            };
        }

        /// <summary>
        /// The parent id is the collector's group name, which is the id CreateNode gives group
        /// nodes.
        /// </summary>
        private JsonCompareTrees GetCollectorTreeChanges(string treeNodeId, VemCollector collector)
        {
            ExtTreeNodeView newNode = this.CreateNode(collector);
            string parentNodeId = collector.MonitoringGroup;
            return this.GetTreeChanges(treeNodeId, newNode, parentNodeId);
        }

        /// <summary>
        /// Only name, datastore count and tree diff are filled; the count comes from
        /// datastore.Counters rather than from GetCounters.
        /// </summary>
        public JsonCollectorData GetDatastoreData(string treeNodeId)
        {
            var datastore = this.GetDatastore(treeNodeId);
            return new JsonCollectorData()
            {
                name = datastore.Name,
                datastores = datastore.Counters.Count,
                treeChanges = GetDatastoreTreeChanges(treeNodeId, datastore)
            };
        }

        /// <summary>
        /// Datastore jobs sit under their collector in the tree, so the collector guid is the
        /// parent id.
        /// </summary>
        private JsonCompareTrees GetDatastoreTreeChanges(string treeNodeId, Datastores datastore)
        {
            ExtTreeNodeView newNode = this.CreateNode(datastore);
            string parentNodeId = datastore.CollectorGuid;
            return this.GetTreeChanges(treeNodeId, newNode, parentNodeId);
        }

        /// <summary>
        /// The group status is looked up from the target's own monitoring group name.
        /// </summary>
        public JsonNewJobData GetNewJobData(string treeNodeId)
        {
            var target = this.GetNewJob(treeNodeId);

            return new JsonNewJobData()
            {
                server = target.HostName,
                serverStatus = VemApi.GetTargetStatus(target),
                group = target.MonitoringGroup,
                groupStatus = VemApi.GetMonGroupStatus(VemApi.GetMonGroup(target.MonitoringGroup)),
                autoBalance = target.AutoBalance,
                isVC = target.IsVC(),
                treeChanges = this.GetNewJobTreeChanges(treeNodeId, target)
            };
        }

        /// <summary>
        /// New-job leaves sit directly under their group node, so the target's group name is the
        /// parent id.
        /// </summary>
        private JsonCompareTrees GetNewJobTreeChanges(string treeNodeId, VemTarget target)
        {
            var newNode = this.CreateNode(target);
            string parentNodeId = target.MonitoringGroup;
            return this.GetTreeChanges(treeNodeId, newNode, parentNodeId);
        }

        /// <summary>
        /// Counters cover only the topology nodes of this cluster.
        /// </summary>
        public JsonClusterData GetClusterDataOfCollectors(string treeNodeId)
        {
            var cluster = GetCluster(treeNodeId);
            var counters = this.GetCounters(VemApi.GetTopologyNodesByCluster(cluster));           

            // The nested initializers for hosts and vms set members on the objects the new
            // JsonClusterData already holds; they do not create new ones.
            return new JsonClusterData
            {
                name = cluster.Name,
                monitored = cluster.Monitored(),
                hosts =
                {
                    monitored = counters.hosts.monitored
                },
                vms =
                {
                    monitored = counters.vms.monitored
                },
                socketCount = counters.sockets.monitored,
                hostTable = this.GetHostsTable(cluster),
                treeChanges = this.GetClusterTreeChanges(treeNodeId, cluster)
            };
        }

        /// <summary>
        /// Clusters sit under their collector, so the collector guid is the parent id.
        /// </summary>
        private JsonCompareTrees GetClusterTreeChanges(string treeNodeId, Cluster cluster)
        {
            var newNode = this.CreateNode(cluster);
            string parentNodeId = cluster.CollectorGuid;
            return this.GetTreeChanges(treeNodeId, newNode, parentNodeId);
        }

        public JsonHostData GetHostData(string treeNodeId)
        {
            var host = GetHost(treeNodeId);

            // Counting a single-node list gives the figures for this host alone.
            var counters = GetCounters(new List<ITopologyNode> { host });

            // Unlike the other data methods, socketCount uses the total figure, and vms reports
            // both total and monitored.
            return new JsonHostData
            {
                name = host.Name,
                monitored = host.Monitored,
                vms =
                {
                    total = counters.vms.total,
                    monitored = counters.vms.monitored
                },
                socketCount = counters.sockets.total,
                treeChanges = this.GetHostTreeChanges(treeNodeId, host)
            };
        }

        /// <summary>
        /// Hosts sit under their own collector, which can differ from the parent cluster's
        /// collector when the cluster is split.
        /// </summary>
        private JsonCompareTrees GetHostTreeChanges(string treeNodeId, Host host)
        {
            var newNode = this.CreateNode(host);
            string parentNodeId = host.CollectorGuid;
            return this.GetTreeChanges(treeNodeId, newNode, parentNodeId);
        }

        /// <summary>
        /// Rebalances every group; the overload below passes one group name as a single-element
        /// array.
        /// </summary>
        public void Rebalance()
        {
            new DynamicInvoker<MonGroupDataContract>(VemClientSession).Scripting.RebalanceAll();
        }

        public void Rebalance(string groupName)
        {
            new DynamicInvoker<MonGroupDataContract>(VemClientSession).Scripting.Rebalance(new string[] { groupName });
        }

        /// <summary>
        /// Starts a rebuildtopology task for one collector unless one already exists. An existing
        /// task matches when its first argument equals the guid by ordinal comparison. A task with
        /// no arguments yields null from FirstOrDefault and never matches.
        /// </summary>
        public void RebuildTopology(string guid)
        {
            var taskApi = new DynamicInvoker<TaskDataContract>(VemClientSession);
            var task = VemClientSession.GetConnector<TaskDataContract>().Enumerate("TaskName='rebuildtopology'")
                .FirstOrDefault((TaskDataContract t) => guid.Equals(t.Arguments.FirstOrDefault(), StringComparison.Ordinal));

            if (task == null)
            {
                taskApi.Scripting.CreateTask(taskName: "rebuildtopology", arguments: guid);
            }
        }

        /// <summary>
        /// Applies the same duplicate check as the single-collector overload to every collector.
        /// The existing tasks are queried once before the loop.
        /// </summary>
        public void RebuildTopology()
        {
            var taskApi = new DynamicInvoker<TaskDataContract>(VemClientSession);

            var tasks = VemClientSession.GetConnector<TaskDataContract>().Enumerate("TaskName='rebuildtopology'");
            foreach (var collector in VemApi.Collectors)
            {
                var task = tasks.FirstOrDefault((TaskDataContract t) => collector.Guid.Equals(t.Arguments.FirstOrDefault(), StringComparison.Ordinal));

                if (task == null)
                {
                    taskApi.Scripting.CreateTask(taskName: "rebuildtopology", arguments: collector.Guid);
                }
            }
        }

        public void CreateMonGroup(string name)
        {
            new DynamicInvoker<MonGroupDataContract>(VemClientSession).Scripting.CreateGroup(name);
        }

        /// <summary>
        /// The result is built from newName, so the rename must succeed first. Because the data
        /// fetch is inside the try, an InstanceNotFound raised while building the result is also
        /// reported as the old name being missing. GetEMTreeChanges here also replaces the session
        /// tree.
        /// </summary>
        public JsonObjectListChanges RenameMonGroup(string name, string newName)
        {
            try
            {
                new DynamicInvoker<MonGroupDataContract>(VemClientSession).Scripting.ChangeGroupName(name, newName);
                return new JsonObjectListChanges()
                {
                    nodes = GetEMTreeChanges(),
                    selectedNodeData = GetMonGroupData(newName)
                };
            }
            catch (ClApiException<InstanceNotFound> e)
            {
                throw new ObjectNotFoundException("Monitoring Group \"" + name + "\" not found.", e);
            }
        }

        /// <summary>
        /// Only InstanceNotFound is translated; other faults from the removal propagate unchanged.
        /// </summary>
        public void RemoveMonGroup(string name)
        {
            try
            {
                new DynamicInvoker<MonGroupDataContract>(VemClientSession).Scripting.RemoveGroup(name);
            }
            catch (ClApiException<InstanceNotFound> e)
            {
                throw new ObjectNotFoundException("Monitoring Group \"" + name + "\" not found.", e);
            }
        }

        /// <summary>
        /// Group names are compared ignoring case; if no group has the given name, every group name
        /// is returned.
        /// </summary>
        public string[] GetOtherMonGroups(string name)
        {
            return
                VemApi.MonitoringGroups.Where((m) => !m.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).Select(
                    (m) => m.Name).ToArray();
        }

        /// <summary>
        /// Moves everything in group from into group to, then deletes from. Collectors move first,
        /// then each target's clusters with their hosts, its datastore node, and finally the target
        /// itself when it is a VC. Each change is saved as it runs, so a failure part way leaves
        /// earlier moves applied. The final removal throws ObjectNotFoundException if from no
        /// longer exists.
        /// </summary>
        public void ReplaceFromMonGroup(string from, string to)
        {
            IList<VemCollector> collectors = VemApi.GetCollectorsByMonGroup(from);
            foreach (VemCollector collector in collectors)
            {
                collector.MonitoringGroup = to;
                collector.Save();
            }

            foreach (VemTarget target in VemApi.Targets)
            {
                // Collects the element ids of each cluster in the old group plus every host in
                // those clusters, enabled or not, so they move together in one call per target.
                string[] ids =
                    target.Topology.Clusters.Where((cl) => cl.MonitoringGroup.Equals(from, StringComparison.OrdinalIgnoreCase))
                        .SelectMany((cl) =>
                        {
                            var arr = new List<string>();
                            arr.Add(cl.TopologyNode.Contract.ElementId);
                            arr.AddRange(cl.Hosts.Select((h) => h.TopologyNode.Contract.ElementId));
                            return arr;
                        }).ToArray();

                // Runs for every target, even when no cluster matched and ids is empty.
                new DynamicInvoker<TopologyElementDataContract>(VemClientSession).Scripting.SetMonitoringGroup(target.HostName, ids, to);

                // Datastores can be null, so it is checked before comparing the group name; the
                // datastore node moves with its own call.
                if (target.Topology.Datastores != null && target.Topology.Datastores.MonitoringGroup.Equals(from, StringComparison.OrdinalIgnoreCase))
                {
                    new DynamicInvoker<TopologyElementDataContract>(VemClientSession).Scripting.SetMonitoringGroup(target.HostName, new string[] { target.Topology.Datastores.TopologyNode.Contract.ElementId }, to);
                }

                // Only VC targets have their own group changed, the same targets that show up as
                // new-job leaves in the tree.
                if (target.MonitoringGroup.Equals(from, StringComparison.OrdinalIgnoreCase) && target.IsVC())
                {
                    target.MonitoringGroup = to;
                    target.Save();
                }
            }

            // Removal comes last, after nothing should refer to the old group.
            RemoveMonGroup(from);
        }

        /// <summary>
        /// Assigns each item to groupName by type. Topology nodes are saved and collected for
        /// balancing, collectors and new-job targets are saved directly, and other item types are
        /// skipped. Any InstanceNotFound in the loop is reported as the group being missing, even
        /// when an item lookup failed. A failure skips the balancing step, but saves made before it
        /// remain.
        /// </summary>
        public void SetMonGroup(string groupName, JsonItem[] items)
        {
            List<ITopologyNode> nodesToUpdate = new List<ITopologyNode>();
            try
            {
                foreach (JsonItem item in items)
                {
                    if (this.IsTopologyNode(item.itemType))
                    {
                        var node = GetTopologyNode(item.id);
                        node.Node.Contract.MonitoringGroup = groupName;
                        node.Node.Save();

                        nodesToUpdate.Add(node);

                        {
                            // For a moved cluster, its enabled hosts join the balance list too;
                            // their own group is not set here.
                            Cluster cluster = null;

                            if ((cluster = node as Cluster) != null)
                            {
                                foreach (Host host in cluster.Hosts)
                                {
                                    if (host.Enabled)
                                    {
                                        nodesToUpdate.Add(host);
                                    }
                                }
                            }
                        }
                    }
                    else if (item.itemType == ItemType.Collector)
                    {
                        var collector = VemApi.GetCollector(item.id);
                        collector.MonitoringGroup = groupName;
                        collector.Save();
                    }
                    else if (item.itemType == ItemType.NewJob)
                    {
                        var target = GetNewJob(item.id);
                        target.MonitoringGroup = groupName;
                        target.Save();
                    }
                }
            }
            catch (ClApiException<InstanceNotFound> e)
            {
                throw new ObjectNotFoundException("Monitoring Group \"" + groupName + "\" not found.", e);
            }

            // Balancing runs only when at least one topology node changed, and only for those
            // nodes; moved collectors and targets are not balanced.
            if (nodesToUpdate.Count > 0)
            {
                var repo = new TargetClassRepository(VemClientSession);
                repo.Balance(nodesToUpdate);
            }
        }

        /// <summary>
        /// Reassigns topology-node items to the collector; all other item types are skipped without
        /// error, and no balancing follows. Any InstanceNotFound is reported against the collector
        /// guid.
        /// </summary>
        public void SetCollector(string guid, JsonItem[] items)
        {
            try
            {
                foreach (JsonItem item in items)
                {
                    if (this.IsTopologyNode(item.itemType))
                    {
                        var node = GetTopologyNode(item.id);
                        node.Node.Contract.CollectorGuid = guid;
                        node.Node.Save();
                    }
                }
            }
            catch (ClApiException<InstanceNotFound> e)
            {
                throw new ObjectNotFoundException("Collector with GUID: \"" + guid + "\" not found.", e);
            }
        }

        /// <summary>
        /// MethodFault is rethrown as a plain Exception carrying only the original message, not the
        /// original exception. Stop and restart below follow the same pattern.
        /// </summary>
        public void StartCollector(string guid)
        {
            try
            {
                new DynamicInvoker<CollectorDataContract>(VemClientSession).Scripting.StartCollectorService(guid);
            }
            catch (ClApiException<InstanceNotFound> e)
            {
                throw new ObjectNotFoundException("Collector with GUID: \"" + guid + "\" not found.", e);
            }
            catch (ClApiException<MethodFault> e)
            {
                throw new Exception("Cannot start Collector service. " + e.Message);
            }
        }

        public void StopCollector(string guid)
        {
            try
            {
                new DynamicInvoker<CollectorDataContract>(VemClientSession).Scripting.StopCollectorService(guid);
            }
            catch (ClApiException<InstanceNotFound> e)
            {
                throw new ObjectNotFoundException("Collector with GUID: \"" + guid + "\" not found.", e);
            }
            catch (ClApiException<MethodFault> e)
            {
                throw new Exception("Cannot stop Collector service. " + e.Message);
            }
        }

        public void RestartCollector(string guid)
        {
            try
            {
                new DynamicInvoker<CollectorDataContract>(VemClientSession).Scripting.RestartCollectorService(guid);
            }
            catch (ClApiException<InstanceNotFound> e)
            {
                throw new ObjectNotFoundException("Collector with GUID: \"" + guid + "\" not found.", e);
            }
            catch (ClApiException<MethodFault> e)
            {
                throw new Exception("Cannot restart Collector service. " + e.Message);
            }
        }

        /// <summary>
        /// Only InstanceNotFound is translated; other faults propagate unchanged.
        /// </summary>
        public void UnregisterCollector(string guid)
        {
            try
            {
                new DynamicInvoker<CollectorDataContract>(VemClientSession).Scripting.Unregister(guid);
            }
            catch (ClApiException<InstanceNotFound> e)
            {
                throw new ObjectNotFoundException("Collector with GUID: \"" + guid + "\" not found.", e);
            }
        }

        /// <summary>
        /// Writes the same SplitClusters setting that GetCollectorsState reads back.
        /// </summary>
        public void SplitClusters(bool split)
        {
            new DynamicInvoker<ManagerConfigurationDataContract>(VemClientSession).Scripting.SetSettingValue("SplitClusters", split);
        }

        /// <summary>
        /// The new-job node stands for a VC target, so the checkbox toggles that target's
        /// AutoBalance flag.
        /// </summary>
        public void ChangeNewJobChecked(string treeNodeId, bool isChecked)
        {
            var target = this.GetNewJob(treeNodeId);
            target.AutoBalance = isChecked;
            target.Save();
        }

        /// <summary>
        /// Builds one row per job of each target: cluster rows, host rows, a datastore row and a
        /// new-job row. Rows can be narrowed by group name, collector guid or both, with null
        /// meaning no filter. Group names are compared with ==, which is case-sensitive.
        /// </summary>
        private List<JsonCollectorsTableRow> GetCollectorsTable(IList<VemTarget> targets,
            string groupName = null, string collectorGuid = null)
        {
            var rows = new List<JsonCollectorsTableRow>();

            foreach (VemTarget target in targets)
            {
                string host = target.HostName;
                TopologyNodeStatus targetStatus = VemApi.GetTargetStatus(target);
                bool vc = target.IsVC();

                foreach (Cluster cluster in target.Topology.Clusters)
                {
                    // The group filter is applied at cluster level, so host rows inherit their
                    // cluster's group.
                    if (groupName == null || cluster.MonitoringGroup == groupName)
                    {
                        // Virtual clusters and disabled clusters get no row of their own.
                        if (!cluster.IsVirtual && cluster.Enabled)
                        {
                            if (collectorGuid == null || cluster.CollectorGuid == collectorGuid)
                            {
                                // The collector is looked up again for every row to fill in its
                                // name, status and obsolete flag.
                                VemCollector collector = VemApi.GetCollector(cluster.CollectorGuid);
                                rows.Add(new JsonCollectorsTableRow()
                                {
                                    host = cluster.Name,
                                    jobType = ItemType.Cluster,
                                    jobStatus = VemApi.GetClusterStatus(cluster),
                                    licensed = cluster.Licensed(),
                                    target = host,
                                    targetStatus = targetStatus,
                                    vc = vc,
                                    collector = collector.Name,
                                    collectorStatus = VemApi.GetCollectorStatus(collector),
                                    collectorObsolete = IsCollectorObsolete(collector)
                                });
                            }
                        }

                        // Hosts get their own rows only when the cluster is enabled and split or
                        // virtual. For example, an enabled, non-virtual, split cluster with three
                        // enabled hosts gives four rows when unfiltered.
                        if (cluster.Enabled)
                        {
                            if (cluster.IsSplit || cluster.IsVirtual)
                            {
                                foreach (Host hostInHosts in cluster.Hosts)
                                {
                                    if (hostInHosts.Enabled)
                                    {
                                        // Host rows are filtered by the host's own collector, not
                                        // the cluster's.
                                        if (collectorGuid == null || hostInHosts.CollectorGuid == collectorGuid)
                                        {
                                            var collector = VemApi.GetCollector(hostInHosts.CollectorGuid);
                                            rows.Add(new JsonCollectorsTableRow()
                                            {
                                                host = hostInHosts.Name,
                                                jobType = ItemType.Host,
                                                jobStatus = VemApi.GetHostStatus(hostInHosts),
                                                licensed = hostInHosts.Licensed,
                                                target = host,
                                                targetStatus = targetStatus,
                                                vc = vc,
                                                collector = collector.Name,
                                                collectorStatus = VemApi.GetCollectorStatus(collector),
                                                collectorObsolete = IsCollectorObsolete(collector)
                                            });
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // Datastores can be null, so it is checked before its group and collector are
                // read.
                if (target.Topology.Datastores != null)
                {
                    if (groupName == null || target.Topology.Datastores.MonitoringGroup == groupName)
                    {
                        if (collectorGuid == null || target.Topology.Datastores.CollectorGuid == collectorGuid)
                        {
                            // A datastore row appears only for enabled datastores on VC targets.
                            if (target.Topology.Datastores.Enabled() && target.IsVC())
                            {
                                var collector = VemApi.GetCollector(target.Topology.Datastores.CollectorGuid);
                                rows.Add(new JsonCollectorsTableRow()
                                {
                                    host = target.Topology.Datastores.Name,
                                    jobType = ItemType.Datastore,
                                    jobStatus = VemApi.GetDatastoreStatus(target.Topology.Datastores),
                                    licensed = target.Topology.Datastores.Licensed(),
                                    target = host,
                                    targetStatus = targetStatus,
                                    vc = vc,
                                    collector = collector.Name,
                                    collectorStatus = VemApi.GetCollectorStatus(collector),
                                    collectorObsolete = IsCollectorObsolete(collector)
                                });
                            }
                        }
                    }
                }

                // A new-job row is added only when not filtering by collector, since it carries no
                // collector, and only for VC targets. Its status and licensed values are fixed.
                if (collectorGuid == null &&
                    (groupName == null || target.MonitoringGroup == groupName) && target.IsVC())
                {
                    rows.Add(new JsonCollectorsTableRow()
                    {
                        host = NEW_JOB_NAME,
                        jobType = ItemType.NewJob,
                        jobStatus = TopologyNodeStatus.Monitored,
                        licensed = true,
                        target = host,
                        targetStatus = targetStatus,
                        vc = vc,
                        collector = null
                    });
                }
            }

            return rows;
        }

        /// <summary>
        /// Lists only enabled hosts of the cluster, each with its own collector's name and status.
        /// </summary>
        private List<JsonHostsTableRow> GetHostsTable(Cluster cluster)
        {
            var rows = new List<JsonHostsTableRow>();

            foreach (Host host in cluster.Hosts)
            {
                if (host.Enabled)
                {
                    VemCollector collector = VemApi.GetCollector(host.CollectorGuid);
                    JsonHostsTableRow row = new JsonHostsTableRow()
                    {
                        name = host.Name,
                        monitored = host.Monitored,
                        collector = collector.Name,
                        collectorStatus = VemApi.GetCollectorStatus(collector),
                        collectorObsolete = IsCollectorObsolete(collector),
                        hostStatus = VemApi.GetHostStatus(host),
                        licensed = host.Licensed
                    };
                    rows.Add(row);
                }
            }

            return rows;
        }

        /// <summary>
        /// Puts the node in a one-item list so it can go through SortTreeNodes with the same
        /// comparer as the full tree, then diffs it against the tree stored in the session.
        /// </summary>
        private JsonCompareTrees GetTreeChanges(string oldNodeId, ExtTreeNodeView newNode, string parentNodeId)
        {
            var newParentNode = new List<ExtTreeNodeView>(1);
            newParentNode.Add(newNode);
            SortTreeNodes(newParentNode, (x, y) => CompareTreeNodesWithNewJob(x, y));

            return GetTreeChanges(oldNodeId, newNode, parentNodeId, SessionData.CollectorsTree);
        }

        /// <summary>
        /// New-job nodes sort before every other type. Any other pair, including two new jobs, is
        /// ordered by text with culture-sensitive string.Compare. For example, a new job "zeta"
        /// compared with a collector "alpha" returns -1, so the new job comes first.
        /// </summary>
        private int CompareTreeNodesWithNewJob(ExtTreeNodeView x, ExtTreeNodeView y)
        {
            if (x.type == ItemType.NewJob || y.type == ItemType.NewJob)
            {
                if (x.type != y.type)
                {
                    if (x.type != ItemType.NewJob)
                    {
                        return 1;
                    }
                    else
                    {
                        return -1;
                    }
                }
            }

            return string.Compare(x.text, y.text);
        }

        /// <summary>
        /// Builds one node per monitoring group, each with its full subtree, and sorts the top
        /// level with the new-job-first comparer.
        /// </summary>
        private List<ExtTreeNodeView> GetTree()
        {
            var tree = new List<ExtTreeNodeView>();

            var monGroups = VemApi.MonitoringGroups;
            foreach (var monGroup in monGroups)
            {
                tree.Add(CreateNode(monGroup));
            }

            SortTreeNodes(tree, (x, y) => CompareTreeNodesWithNewJob(x, y));
            return tree;
        }

        /// <summary>
        /// Children are the group's collectors followed by its VC targets as new-job leaves, with
        /// group names matched by case-sensitive ==. canRemove requires the group status to be
        /// Offline and no collector in the group to be unavailable; the status is computed twice.
        /// </summary>
        private ExtTreeNodeView CreateNode(VemMonGroup group)
        {
            var children = new List<ExtTreeNodeView>();

            var collectors = VemApi.Collectors.Where((c) => c.MonitoringGroup == group.Name);
            foreach (var collector in collectors)
            {
                children.Add(CreateNode(collector));
            }

            var newJobs = VemApi.Targets.Where((t) => t.MonitoringGroup == group.Name && t.IsVC());
            foreach (var newJob in newJobs)
            {
                children.Add(CreateNode(newJob));
            }

            return new ExtTreeNodeView
            {
                id = group.Name,
                text = group.Name,
                fgStatus = VemApi.GetMonGroupStatus(group),
                canRemove = VemApi.GetMonGroupStatus(group) == MonGroupStatus.Offline &&
                            !VemApi.Collectors.Any((c) => c.MonitoringGroup == group.Name && !c.Available),
                type = ItemType.MonitoringGroup,
                children = children
            };
        }

        /// <summary>
        /// A leaf whose id and text both come from the target's host name.
        /// </summary>
        private ExtTreeNodeView CreateNode(VemTarget target)
        {
            return new ExtTreeNodeView()
            {
                id = GetNewJobId(target.HostName),
                text = GetNewJobPath(target.HostName),
                leaf = true,
                type = ItemType.NewJob,
                topologyNodeStatus = VemApi.GetNewJobStatus(target)
            };
        }

        /// <summary>
        /// The collector's status is computed from its job list, the same list that supplies its
        /// children; versionStatus is fixed at 0.
        /// </summary>
        private ExtTreeNodeView CreateNode(VemCollector collector)
        {
            var jobs = VemApi.GetJobsByCollector(collector.Guid);

            var children = new List<ExtTreeNodeView>();
            foreach (var job in jobs)
            {
                children.Add(CreateNode(job));
            }

            return new ExtTreeNodeView
            {
                id = collector.Guid,
                text = collector.Name,
                collectorStatus = VemApi.GetCollectorStatus(collector, jobs),
                versionStatus = 0,
                isDatastoreSupport = collector.IsDatastoreSupport(),
                obsolete = IsCollectorObsolete(collector),
                type = ItemType.Collector,
                children = children
            };
        }

        /// <summary>
        /// Dispatches on the runtime type in the order Cluster, Host, Datastores; any other
        /// ITopologyNode throws.
        /// </summary>
        private ExtTreeNodeView CreateNode(ITopologyNode job)
        {
            Cluster cluster = null;
            Host host = null;
            Datastores datastore = null;
            if ((cluster = job as Cluster) != null)
            {
                return CreateNode(cluster);
            }

            if ((host = job as Host) != null)
            {
                return CreateNode(host);
            }

            if ((datastore = job as Datastores) != null)
            {
                return CreateNode(datastore);
            }

            throw new Exception(string.Format("Unknone job type {0}", job.GetType()));
        }

        /// <summary>
        /// splitted follows the cluster's IsSplit flag.
        /// </summary>
        private ExtTreeNodeView CreateNode(Cluster cluster)
        {
            return new ExtTreeNodeView
            {
                id = GetTreeNodeId(cluster),
                text = cluster.Path(),
                leaf = true,
                splitted = cluster.IsSplit,
                type = ItemType.Cluster,
                topologyNodeStatus = VemApi.GetClusterStatus(cluster),
                licensed = cluster.Licensed()
            };
        }

        /// <summary>
        /// Host nodes are marked splitted and carry their parent cluster's tree id in clusterID.
        /// </summary>
        private ExtTreeNodeView CreateNode(Host host)
        {
            return new ExtTreeNodeView
            {
                id = GetTreeNodeId(host),
                text = host.Path(),
                leaf = true,
                splitted = true,
                type = ItemType.Host,
                clusterID = GetTreeNodeId(host.ParentCluster),
                topologyNodeStatus = VemApi.GetHostStatus(host),
                licensed = host.Licensed
            };
        }

        /// <summary>
        /// Datastore nodes are never marked splitted.
        /// </summary>
        private ExtTreeNodeView CreateNode(Datastores datastore)
        {
            return new ExtTreeNodeView
            {
                id = GetTreeNodeId(datastore),
                text = datastore.Path(),
                leaf = true,
                splitted = false,
                type = ItemType.Datastore,
                topologyNodeStatus = VemApi.GetDatastoreStatus(datastore),
                licensed = datastore.Licensed()
            };
        }

        /// <summary>
        /// Used by Array.ConvertAll in GetCollectors.
        /// </summary>
        private JsonCollector CollectorInfoToJsonCollector(VemCollector collector)
        {
            return new JsonCollector(collector.Name, collector.Guid);
        }
    }
}
