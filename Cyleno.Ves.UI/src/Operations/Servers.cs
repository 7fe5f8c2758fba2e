/*
 * Builds the JSON data a web UI shows for monitored servers, and carries out the server commands
 * that UI sends. The JSON data covers four levels (root, target, cluster, host), each with its
 * counters and tables, plus the changes to a navigation tree. The tree is built by three
 * CreateNode overloads that nest targets, clusters and hosts. Changes are worked out against the
 * tree held in SessionData.ServersTree, and GetServersTreeChanges replaces that stored tree on
 * each call. The commands enable or disable host monitoring, remove targets, and register or
 * unregister a client plugin. Connection tests take three calls that share
 * SessionData.TestConnections: StartTestConnections stores the jobs, GetTestConnections polls them
 * and drops finished ones, and StopTestConnections cancels and closes whatever is still stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;

using Cyleno.EMS.ClientApi.Ext.View;
using Cyleno.Ves.UI.Utils;
using Cyleno.EMS.ClientAPI;

namespace Cyleno.Ves.UI.Operations
{
    public class Servers : WebServerOperations
    {
        /// <summary>
        /// Diffs the tree the client last received against a freshly built one, then stores the
        /// fresh tree, so the next call compares against this tree rather than the older one.
        /// </summary>
        public JsonCompareTrees GetServersTreeChanges()
        {
            List<ExtTreeNodeView> prevTree = SessionData.ServersTree;
            List<ExtTreeNodeView> actTree = GetTree();
            // The stored tree must be read into prevTree before this line overwrites it; reversing
            // the two steps would compare the new tree with itself.
            SessionData.ServersTree = actTree;

            // Target nodes sit directly under the root, so the root's id is the string form of
            // ItemType.Root, the same parent key GetTargetTreeChanges uses.
            return CompareTrees(prevTree, actTree, ItemType.Root.ToString());
        }

        /// <summary>
        /// Root-level summary; because it ends by calling GetServersTreeChanges, it also replaces
        /// the session's stored tree.
        /// </summary>
        public JsonServersData GetServersData()
        {
            JsonServersData data = new JsonServersData();

            // GetCounters works on topology nodes, so cluster, host, VM and socket counts come
            // from the whole topology, while server counts come from the target list through
            // GetServers.
            JsonCounters counters = GetCounters(VemApi.GetTopologyNodes());
            JsonCounter servers = GetServers(VemApi.Targets);
            data.serverCount.total = servers.total;
            data.serverCount.monitored = servers.monitored;
            data.clusters.total = counters.clusters.total;
            data.clusters.monitored = counters.clusters.monitored;
            data.hosts.total = counters.hosts.total;
            data.hosts.monitored = counters.hosts.monitored;
            data.vms.total = counters.vms.total;
            data.vms.monitored = counters.vms.monitored;

            data.socketCount = counters.sockets.total;

            ProviderConnector<LicenseDataContract> connector = VemClientSession.GetConnector<LicenseDataContract>();
            // Single() throws unless the license connector enumerates exactly one contract, so a
            // missing or duplicate license record fails the whole request.
            LicenseDataContract license = connector.Enumerate().Single();
            data.total = license.CpuNumber;
            // total is the licensed socket count from the contract and used comes from
            // GetCheckedSockets, so used can exceed total, for example 18 used against 16
            // licensed.
            data.used = GetCheckedSockets();
            data.expired = license.Expired;

            data.servers = GetServersTable();

            data.treeChanges = GetServersTreeChanges();

            return data;
        }

        /// <summary>
        /// The name doubles as the tree node id, since CreateNode(VemTarget) uses the target's
        /// HostName as its id.
        /// </summary>
        public JsonTargetData GetTargetData(string name)
        {
            JsonTargetData data = new JsonTargetData();

            VemTarget target = VemApi.GetTarget(name);
            JsonCounters counters = GetCounters(VemApi.GetTopologyNodesByTarget(name));

            //General
            data.name = name;
            data.available = target.Available;
            data.notes = target.Notes;

            data.clusters.total = counters.clusters.total;
            data.clusters.monitored = counters.clusters.monitored;
            data.hosts.total = counters.hosts.total;
            data.hosts.monitored = counters.hosts.monitored;
            data.vms.total = counters.vms.total;
            data.vms.monitored = counters.vms.monitored;

            data.jobs = GetJobsTable(target);
            // isESX is simply the negation of IsVC(), so every target that is not a VC counts as
            // ESX here.
            data.isESX = !target.IsVC();

            data.treeChanges = GetTargetTreeChanges(name, target);

            return data;
        }

        private JsonCompareTrees GetTargetTreeChanges(string treeNodeId, VemTarget target)
        {
            // The target's subtree is rebuilt from current data and passed with its parent id to
            // GetTreeChanges, which compares it with the stored tree.
            ExtTreeNodeView newNode = CreateNode(target);
            string parentNodeId = ItemType.Root.ToString();

            return GetTreeChanges(treeNodeId, newNode, parentNodeId);
        }

        public JsonClusterData GetClusterData(string treeNodeId)
        {
            JsonClusterData data = new JsonClusterData();

            // The tree node id is resolved back to a Cluster by GetCluster, and that object drives
            // every following lookup.
            Cluster cluster = GetCluster(treeNodeId);
            JsonCounters counters = GetCounters(VemApi.GetTopologyNodesByCluster(cluster));

            data.name = cluster.Name;
            data.monitored = cluster.Monitored();

            data.hosts.total = counters.hosts.total;
            data.hosts.monitored = counters.hosts.monitored;
            data.vms.total = counters.vms.total;
            data.vms.monitored = counters.vms.monitored;

            data.socketCount = counters.sockets.total;

            data.hostTable = GetHostsTable(cluster);

            data.treeChanges = GetClusterTreeChanges(treeNodeId, cluster);

            return data;
        }

        private JsonCompareTrees GetClusterTreeChanges(string treeNodeId, Cluster cluster)
        {
            ExtTreeNodeView newNode = CreateNode(cluster);
            // A cluster node's parent is its target, whose tree id is the target's HostName.
            string parentNodeId = cluster.Target.HostName;

            return GetTreeChanges(treeNodeId, newNode, parentNodeId);
        }

        public JsonHostData GetHostData(string treeNodeId)
        {
            JsonHostData data = new JsonHostData();

            Host host = GetHost(treeNodeId);
            // The single host is wrapped in a list so that the same GetCounters used for targets
            // and clusters yields its VM and socket counts.
            JsonCounters counters = GetCounters(new List<ITopologyNode>() { host });

            data.name = host.Name;
            data.monitored = host.Monitored;

            data.vms.total = counters.vms.total;
            data.vms.monitored = counters.vms.monitored;

            data.socketCount = counters.sockets.total;

            data.treeChanges = GetHostTreeChanges(treeNodeId, host);

            return data;
        }

        private JsonCompareTrees GetHostTreeChanges(string treeNodeId, Host host)
        {
            ExtTreeNodeView newNode = CreateNode(host);
            string parentNodeId = null;

            // A virtual cluster has no node of its own: CreateNode(Cluster) returns its host's
            // node in its place, so the host hangs directly under the target. Otherwise the parent
            // is the cluster's tree node id.
            if (host.ParentCluster.IsVirtual)
            {
                parentNodeId = host.Target.HostName;
            }
            else
            {
                parentNodeId = GetTreeNodeId(host.ParentCluster);
            }

            return GetTreeChanges(treeNodeId, newNode, parentNodeId);
        }

        /// <summary>
        /// Each requested host is sorted by its monitoring group, and each group's live-collector
        /// check is made at most once. groupList caches groups known to have live collectors.
        /// hostsByGroup maps each group without live collectors to a comma-joined list of host
        /// names. For example, hosts A and B in group g with no live collectors: A leads to the
        /// collector check, which fails, so g maps to "A"; B then finds g already present, so g
        /// maps to "A, B" with no second check.
        /// </summary>
        public JsonObjectListChanges AddToMonitoring(JsonCheckedData data)
        {
            string[] hostNames = data.ids;
            JsonObjectListChanges sessionData = new JsonObjectListChanges();
            string message = "";
            List<string> groupList = new List<string>();
            Dictionary<string, string> hostsByGroup = new Dictionary<string, string>();
            List<ITopologyNode> availableHosts = new List<ITopologyNode>();

            for (int i = 0; i < hostNames.Length; i++)
            {
                Host host = GetHost(hostNames[i]);

                string groupName = host.MonitoringGroup;
                // The failed-group check comes first, so once a group is known to have no
                // collectors its later hosts skip both the cache and the remote check.
                if (hostsByGroup.ContainsKey(groupName))
                {
                    hostsByGroup[groupName] += ", " + host.Name;
                }
                else if (groupList.Contains(groupName))
                {
                    availableHosts.Add(host);
                }
                else if (VemApi.HasLiveCollectorsInMonGroup(groupName))
                {
                    groupList.Add(groupName);
                    availableHosts.Add(host);
                }
                else
                {
                    hostsByGroup.Add(host.MonitoringGroup, host.Name);
                }
            }

            // Only hosts in groups with live collectors are passed to Balance, and the repository
            // is not created at all when there are none.
            if (availableHosts.Count > 0)
            {
                TargetClassRepository repo = new TargetClassRepository(VemApi.VemClientSession);
                repo.Balance(availableHosts);
            }

            ProviderConnector<LicenseDataContract> connector = VemClientSession.GetConnector<LicenseDataContract>();
            LicenseDataContract license = connector.Enumerate().Single();

            // The license is checked after Balance runs. An excess only adds a warning to the
            // message; no host is rolled back.
            if (GetCheckedSockets() > license.CpuNumber)
            {
                message = "You have exceeded your license socket count.";
            }

            // The message is built as HTML, with <br> between the license warning, the per-group
            // sentences and the closing advice.
            if (hostsByGroup.Count > 0)
            {
                if (message != "")
                {
                    message += "<br>";
                }

                foreach (KeyValuePair<string, string> entry in hostsByGroup)
                {
                    message += "There are no available Collectors in monitoring group \"" + entry.Key + "\" to ";
                    // A plural "s" is added when the joined host list contains ", ", meaning more
                    // than one host; the closing advice pluralises "group" when more than one
                    // group failed.
                    message += "start monitoring host" + ((entry.Value.Contains(", ")) ? "s" : "") + " " + entry.Value + ".";
                }

                message += "<br>Ensure you have operational collectors in the group" + ((hostsByGroup.Count > 1) ? "s" : "") + ", or ";
                message += "specify other groups for the monitoring jobs - for that, select the connected server, click Edit Connection and ";
                message += "go to the Monitoring Load step of the server connection wizard.";
            }

            // VemApi.Clear() comes before the tree and the selected node's data are rebuilt, so
            // both are read after the clear rather than before it.
            VemApi.Clear();

            sessionData.nodes = GetServersTreeChanges();
            sessionData.errorMessage = message;
            // The client's selected node is reloaded as well; GetItemData returns null for node
            // types it does not handle.
            sessionData.selectedNodeData = GetItemData(data.selectedNode);

            return sessionData;
        }

        /// <summary>
        /// Each host's topology contract is converted into a management class so that one batched
        /// DisableMonitoring call covers all hosts. Unlike AddToMonitoring, there is no collector
        /// or license check and errorMessage is left unset.
        /// </summary>
        public JsonObjectListChanges RemoveFromMonitoring(JsonCheckedData data)
        {
            string[] hostNames = data.ids;
            List<ManagementClass> hostObjects = new List<ManagementClass>(hostNames.Length);

            for (int i = 0; i < hostNames.Length; i++)
            {
                Host host = GetHost(hostNames[i]);
                hostObjects.Add(host.TopologyNode.Contract.ContractInst2ManagementClass());
            }

            DynamicInvoker<TopologyElementDataContract> elementInvoker = new DynamicInvoker<TopologyElementDataContract>(VemClientSession);
            elementInvoker.Scripting.DisableMonitoring(hostObjects.ToArray());

            VemApi.Clear();

            return new JsonObjectListChanges()
            {
                nodes = GetServersTreeChanges(),
                selectedNodeData = GetItemData(data.selectedNode)
            };
        }

        /// <summary>
        /// Dispatches on the node type to the matching detail builder, passing node.id as the name
        /// or tree id. Any other type, such as Datastore or NewJob, returns null, and a null node
        /// throws NullReferenceException.
        /// </summary>
        private object GetItemData(ExtTreeNodeView node)
        {
            switch (node.type)
            {
                case ItemType.Root:
                    return GetServersData();

                case ItemType.Target:
                    return GetTargetData(node.id);

                case ItemType.Cluster:
                    return GetClusterData(node.id);

                case ItemType.Host:
                    return GetHostData(node.id);
            }

            return null;
        }

        /// <summary>
        /// Only InstanceNotFound is translated, into ObjectNotFoundException carrying the server
        /// name; other client API errors propagate unchanged.
        /// </summary>
        public void RemoveTarget(string name)
        {
            try
            {
                DynamicInvoker<TargetDataContract> targetInvoker = new DynamicInvoker<TargetDataContract>(VemClientSession);
                targetInvoker.Scripting.RemoveTarget(name);
            }
            catch (ClApiException<InstanceNotFound> ex)
            {
                throw new ObjectNotFoundException("VMware server \"" + name + "\" not found.", ex);
            }
        }

        /// <summary>
        /// A null or empty argument means every target's HostName is tested; otherwise only the
        /// named server is tested. The jobs array is matched to servers by index.
        /// </summary>
        public void StartTestConnections(string server)
        {
            string[] servers;

            if (string.IsNullOrEmpty(server))
            {
                servers = VemApi.Targets.Select(target => target.HostName).ToArray();
            }
            else
            {
                servers = new string[] { server };
            }

            IClApiJob[] jobs = null;

            // With no servers, no job call is made and jobs stays null; the loop below then does
            // nothing, and SessionData.TestConnections becomes an empty dictionary.
            if (servers.Length > 0)
            {
                DynamicInvoker<TargetDataContract> targetInvoker = new DynamicInvoker<TargetDataContract>(VemClientSession);

                try
                {
                    jobs = targetInvoker.Scripting.CreateTestConnectionJob(servers);
                }
                catch (ClApiException<MethodFault> ex)
                {
                    // Fault reason code 1000 becomes an InvalidOperationException with a readable
                    // message; any other MethodFault is rethrown with "throw;" so its stack trace
                    // is kept.
                    if (ex.Args.FaultReasonCode == 1000)
                    {
                        throw new InvalidOperationException("Cannot test connections as there are too many monitoring targets registered.", ex);
                    }
                    else 
                    {
                        throw;
                    }
                }
            }

            Dictionary<string, IClApiJob> testConnections = new Dictionary<string,IClApiJob>();

            // A server whose job came back null is only logged, so it is missing from later polls.
            // Dictionary.Add throws ArgumentException if the same server name appears twice.
            for (int i = 0; i < servers.Length; i++)
            {
                if (jobs[i] != null)
                {
                    testConnections.Add(servers[i], jobs[i]);
                }
                else
                {
                    log4net.LogManager.GetLogger(GetType()).WarnFormat("StartTestConnections. Job for {0} hasn't been created.", servers[i]);
                }
            }

            // This replaces any previously stored dictionary of jobs.
            SessionData.TestConnections = testConnections;
        }

        /// <summary>
        /// Walks the stored jobs from the last index down, removing finished entries as it goes, so
        /// the indexes still to be visited are the lower ones. Results therefore come out in
        /// reverse index order.
        /// </summary>
        public JsonTestResult[] GetTestConnections()
        {
            List<JsonTestResult> result = new List<JsonTestResult>();
            Dictionary<string, IClApiJob> testConnections = SessionData.TestConnections;

            for (int i = testConnections.Count - 1; i >= 0; i--)
            {
                KeyValuePair<string, IClApiJob> pair = testConnections.ElementAt(i);
                JsonTestResult state = new JsonTestResult();

                state.server = pair.Key;
                IClApiJob job = pair.Value;

                try
                {
                    // A running job reports complete = false and stays stored for the next poll.
                    if (job.Status == ClApiJobStatus.Running)
                    {
                        state.complete = false;
                    }
                    else
                    {
                        if (job.Status == ClApiJobStatus.Result)
                        {
                            // A Result status with a null string means success; a non-null string
                            // is the failure reason shown to the user.
                            string reason = (string)job.GetResult();
                            if (reason == null)
                            {
                                state.success = true;
                            }
                            else
                            {
                                state.success = false;
                                state.message = reason;
                            }
                        }
                        else
                        {
                            // Any other status is reported as failed, using the job's error
                            // message.
                            state.success = false;
                            state.message = job.GetError().Message;
                        }

                        state.complete = true;
                        // Finished jobs are closed and removed, so each completed result is
                        // reported once.
                        job.Close();
                        testConnections.Remove(pair.Key);
                    }

                    result.Add(state);
                }
                catch (Exception ex)
                {
                    // If reading or closing the job throws, the server is reported as complete and
                    // failed. The entry is not removed, so later polls visit it again.
                    state.complete = true;
                    state.success = false;
                    state.message = ex.Message;
                    result.Add(state);
                }
            }

            return result.ToArray();
        }

        /// <summary>
        /// Each stored non-null job is cancelled (argument 1) and closed. A RemotingException is
        /// logged and the loop moves on; other exceptions propagate. Entries are left in the
        /// dictionary.
        /// </summary>
        public void StopTestConnections()
        {
            foreach (KeyValuePair<string, IClApiJob> entry in SessionData.TestConnections)
            {
                IClApiJob job = entry.Value;
                if (job != null)
                {
                    try
                    {
                        job.Cancel(1);
                        job.Close();
                    }
                    catch (System.Runtime.Remoting.RemotingException ex)
                    {
                        log4net.LogManager.GetLogger(GetType()).Error("StopTestConnections error.", ex);
                    }
                }
            }
        }

        /// <summary>
        /// The registration URL has the form {application url}/Plugin.aspx?key=K&amp;version=V. K
        /// is the client plugin key, and V is the first element of the version info asked for this
        /// single name.
        /// </summary>
        public string RegisterPlugin(string name)
        {
            string webRootUrl = Common.GetApplicationUrl();

            DynamicInvoker<TargetDataContract> targetInvoker = new DynamicInvoker<TargetDataContract>(VemClientSession);
            string key = targetInvoker.Scripting.GetViClientPluginKey();
            string version = targetInvoker.Scripting.GetVersionInfo(new string[] { name })[0];

            string xmlUrl = string.Format("{0}/{1}?key={2}&version={3}", webRootUrl, "Plugin.aspx", key, version);

            // RegisterViClientPlugin returns false when the plugin was already registered, hence
            // the negation.
            bool alreadyRegistered = !targetInvoker.Scripting.RegisterViClientPlugin(name, xmlUrl);
            LogManager.GetLogger(GetType()).DebugFormat("Register plugin to \"{0}\". XML URL: {1}", name, xmlUrl);

            if (alreadyRegistered)
            {
                return "Plugin is already registered.";
            }
            else
            {
                return "Plugin has been registered.";
            }
        }

        public string UnregisterPlugin(string name)
        {
            DynamicInvoker<TargetDataContract> targetInvoker = new DynamicInvoker<TargetDataContract>(VemClientSession);

            // A false result means no plugin was registered for this name, which produces the
            // second message.
            bool unregistered = targetInvoker.Scripting.UnregisterViClientPlugin(name);

            if (unregistered)
            {
                return "Plugin has been unregistered.";
            }
            else
            {
                return "Cannot unregister vCenter Server plugin, as plugin has not been registered yet.";
            }
        }

        /// <summary>
        /// Builds one row per target. A target for which FailedVc() is true gets an empty host
        /// list, so its host count and socket count are both 0. Otherwise sockets are the sum of
        /// the hosts' CpuPackages; for example, hosts with 2 and 4 packages give 6.
        /// </summary>
        private List<JsonServersTableRow> GetServersTable()
        {
            List<JsonServersTableRow> servers = new List<JsonServersTableRow>();

            foreach (VemTarget target in VemApi.Targets)
            {
                int socketCount = 0;
                IList<Host> hosts;

                if (target.FailedVc())
                {
                    hosts = new List<Host>();
                }
                else
                {
                    hosts = target.GetHosts();
                }

                foreach (Host host in hosts)
                {
                    socketCount += host.Counters.CpuPackages;
                }

                JsonServersTableRow server = new JsonServersTableRow();
                server.name = target.HostName;
                server.available = target.Available;
                server.hostCount = hosts.Count;
                server.socketCount = socketCount;
                servers.Add(server);
            }

            return servers;
        }

        /// <summary>
        /// Builds one row per job on a target. Hosts in split or virtual clusters get their own
        /// rows with their own socket counts. Hosts in other clusters add their sockets to the
        /// cluster row instead; for example, two hosts with 2 packages each give one cluster row
        /// with socketCount 4.
        /// </summary>
        private List<JsonJobsTableRow> GetJobsTable(VemTarget target)
        {
            List<JsonJobsTableRow> jobTable = new List<JsonJobsTableRow>();
            JsonJobsTableRow row;

            if (!target.FailedVc())
            {
                foreach (Cluster cluster in target.Topology.Clusters)
                {
                    int socketCount = 0;

                    foreach (Host host in cluster.Hosts)
                    {
                        if (cluster.IsSplit || cluster.IsVirtual)
                        {
                            row = new JsonJobsTableRow();
                            row.jobName = host.Name;
                            row.jobType = ItemType.Host;
                            row.group = cluster.MonitoringGroup;
                            row.socketCount = host.Counters.CpuPackages;
                            row.showSockets = true;
                            row.jobStatus = VemApi.GetHostStatus(host);
                            row.licensed = host.Licensed;
                            jobTable.Add(row);
                        }
                        else
                        {
                            socketCount += host.Counters.CpuPackages;
                        }
                    }

                    // Virtual clusters get no cluster row. A split cluster still gets one, but its
                    // socketCount stays 0 because its hosts went to their own rows, and
                    // showSockets is false.
                    if (!cluster.IsVirtual)
                    {
                        row = new JsonJobsTableRow();
                        row.jobName = cluster.Name;
                        row.jobType = ItemType.Cluster;
                        row.group = cluster.MonitoringGroup;
                        row.socketCount = socketCount;
                        row.showSockets = !cluster.IsSplit;
                        row.jobStatus = VemApi.GetClusterStatus(cluster);
                        row.licensed = cluster.Licensed();
                        jobTable.Add(row);
                    }
                }

                // The datastore row is added only for VC targets that have datastores in their
                // topology.
                if (target.Topology.Datastores != null && target.IsVC())
                {
                    row = new JsonJobsTableRow();
                    row.jobName = target.Topology.Datastores.Name;
                    row.jobType = ItemType.Datastore;
                    row.group = target.Topology.Datastores.MonitoringGroup;
                    row.socketCount = 0;
                    row.showSockets = false;
                    row.jobStatus = VemApi.GetDatastoreStatus(target.Topology.Datastores);
                    row.licensed = target.Topology.Datastores.Licensed();
                    jobTable.Add(row);
                }
            }

            // The NewJob placeholder row is added for every VC target, even one for which
            // FailedVc() is true, with fixed values: Monitored status, licensed, no sockets.
            if (target.IsVC())
            {
                row = new JsonJobsTableRow();
                row.jobName = NEW_JOB_NAME;
                row.jobType = ItemType.NewJob;
                row.group = target.MonitoringGroup;
                row.socketCount = 0;
                row.showSockets = false;
                row.jobStatus = TopologyNodeStatus.Monitored;
                row.licensed = true;
                jobTable.Add(row);
            }

            return jobTable;
        }

        private List<JsonHostsTableRow> GetHostsTable(Cluster cluster)
        {
            List<JsonHostsTableRow> hostTable = new List<JsonHostsTableRow>();

            foreach (Host host in cluster.Hosts)
            {
                // A collector is looked up only for enabled hosts. When none is found, the
                // collector fields of the row keep their default values.
                VemCollector collector = host.Enabled ? VemApi.GetCollector(host.CollectorGuid) : null;
                JsonHostsTableRow row = new JsonHostsTableRow();
                row.name = host.Name;
                row.monitored = host.Monitored;
                row.socketCount = host.Counters.CpuPackages;
                row.hostStatus = VemApi.GetHostStatus(host);
                row.licensed = host.Licensed;
                if (collector != null)
                {
                    row.collector = collector.Name;
                    row.collectorStatus = VemApi.GetCollectorStatus(collector);
                    row.collectorObsolete = IsCollectorObsolete(collector);
                }

                hostTable.Add(row);
            }

            return hostTable;
        }

        /// <summary>
        /// The new node goes through the same SortTreeNodes and CompareTreeNodes call that GetTree
        /// uses before it is compared with SessionData.ServersTree. Unlike GetServersTreeChanges,
        /// this path does not update the stored tree.
        /// </summary>
        private JsonCompareTrees GetTreeChanges(string oldNodeId, ExtTreeNodeView newNode, string parentNodeId)
        {
            List<ExtTreeNodeView> newNodes = new List<ExtTreeNodeView>(1);
            newNodes.Add(newNode);
            SortTreeNodes(newNodes, CompareTreeNodes);
            return GetTreeChanges(oldNodeId, newNode, parentNodeId, SessionData.ServersTree);
        }

        /// <summary>
        /// Builds one node per target, sorted with CompareTreeNodes; this is the full tree that
        /// GetServersTreeChanges stores in the session.
        /// </summary>
        private List<ExtTreeNodeView> GetTree()
        {
            List<ExtTreeNodeView> nodes = new List<ExtTreeNodeView>();

            foreach (VemTarget target in VemApi.Targets)
            {
                nodes.Add(CreateNode(target));
            }

            SortTreeNodes(nodes, CompareTreeNodes);
            return nodes;
        }

        /// <summary>
        /// A target is Checked when any child node is checked, and Grayed when any child is
        /// unchecked or grayed. For example, one checked and one unchecked cluster give Checked =
        /// true and Grayed = true, while all checked and ungrayed give only Checked. A target with
        /// no clusters, or one for which FailedVc() is true, has no children and both flags false.
        /// </summary>
        private ExtTreeNodeView CreateNode(VemTarget target)
        {
            bool hasChecked = false;
            bool hasNotChecked = false;
            List<ExtTreeNodeView> nodes = new List<ExtTreeNodeView>();

            if (!target.FailedVc())
            {
                foreach (Cluster cluster in target.Topology.Clusters)
                {
                    // For a virtual cluster, the node returned here is its host's node, so a
                    // target's children can be host nodes.
                    ExtTreeNodeView clusterNode = CreateNode(cluster);
                    nodes.Add(clusterNode);
                    if (clusterNode.Checked && !hasChecked)
                    {
                        hasChecked = true;
                    }

                    if (!clusterNode.Checked || (clusterNode.Grayed && !hasNotChecked))
                    {
                        hasNotChecked = true;
                    }
                }
            }

            return new ExtTreeNodeView()
            {
                id = target.HostName,
                text = target.HostName,
                type = ItemType.Target,
                expanded = true,
                topologyNodeStatus = VemApi.GetTargetStatus(target),
                children = nodes,
                Checked = hasChecked,
                Grayed = hasNotChecked,
                vc = target.IsVC()
            };
        }

        /// <summary>
        /// A virtual cluster is replaced by its first host's node, so Hosts must not be empty.
        /// Otherwise Checked comes from cluster.Enabled, not from the hosts, and Grayed is set when
        /// any host node is unchecked.
        /// </summary>
        private ExtTreeNodeView CreateNode(Cluster cluster)
        {
            if (cluster.IsVirtual)
            {
                return CreateNode(cluster.Hosts[0]);
            }

            bool hasNotChecked = false;
            List<ExtTreeNodeView> nodes = new List<ExtTreeNodeView>();

            foreach (Host host in cluster.Hosts)
            {
                ExtTreeNodeView hostNode = CreateNode(host);
                nodes.Add(hostNode);
                if (!hostNode.Checked && !hasNotChecked)
                {
                    hasNotChecked = true;
                }
            }

            return new ExtTreeNodeView()
            {
                id = GetTreeNodeId(cluster),
                text = cluster.Name,
                type = ItemType.Cluster,
                expanded = false,
                topologyNodeStatus = VemApi.GetClusterStatus(cluster),
                licensed = cluster.Licensed(),
                Checked = cluster.Enabled,
                children = nodes,
                Grayed = hasNotChecked
            };
        }

        /// <summary>
        /// Hosts are leaf nodes, and their check state is host.Enabled.
        /// </summary>
        private ExtTreeNodeView CreateNode(Host host)
        {
            return new ExtTreeNodeView()
            {
                id = GetTreeNodeId(host),
                text = host.Name,
                type = ItemType.Host,
                expanded = false,
                topologyNodeStatus = VemApi.GetHostStatus(host),
                licensed = host.Licensed,
                Checked = host.Enabled,
                leaf = true
            };
        }

        /// <summary>
        /// Counts every target in total and only those for which Monitored() is true in monitored;
        /// an empty list gives 0 and 0.
        /// </summary>
        private JsonCounter GetServers(IList<VemTarget> targets)
        {
            JsonCounter counter = new JsonCounter();

            foreach (VemTarget target in targets)
            {
                counter.total++;

                if (target.Monitored())
                {
                    counter.monitored++;
                }
            }

            return counter;
        }

        /// <summary>
        /// Asks the target scripting interface whether a client plugin exists for the given name.
        /// </summary>
        private bool IsPluginExist(string name)
        {
            DynamicInvoker<TargetDataContract> targetInvoker = new DynamicInvoker<TargetDataContract>(VemClientSession);
            return targetInvoker.Scripting.IsViClienPluginExist(name);
        }
    }
}
