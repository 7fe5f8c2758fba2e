/*
 * Backs a wizard that adds or edits monitored targets. It turns saved targets and freshly
 * discovered topology into JSON jobs (clusters, hosts, datastore containers and a per-target
 * new-job entry), with monitoring groups and license data. It also writes the user's choices back.
 * CheckConnection runs discovery and stores the topology and its jobs in SessionData, which
 * GetTopology later returns together with the jobs of every saved target. SaveTarget adds the
 * target or updates its settings, saves notes, then calls SetJobs. SetJobs gathers nodes to
 * balance or disable and sends each batch once at the end. Passwords leave as PASSWORD_MASK, and a
 * mask that comes back is turned into null before any server call.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Cyleno.EMS.ClientAPI;
using Cyleno.EMS.ClientApi.Ext.View;
using Cyleno.Ves.UI.Utils;
using System.Net.Sockets;
using log4net;

namespace Cyleno.Ves.UI.Operations
{
    public class TargetWizard : WebServerOperations
    {
        /// <summary>
        /// Builds the data for the job-selection step after a successful CheckConnection: the
        /// session's discovered jobs, then the jobs of all saved targets, plus monitoring groups
        /// and license totals.
        /// </summary>
        public JsonWizardData GetTopology()
        {
            // A copy of the discovered jobs kept in the session, so calling it twice does not
            // repeat the saved targets' jobs.
            List<JsonWizardJob> jobs = new List<JsonWizardJob>(SessionData.Jobs);
            // The cast picks the VemTarget overload with a null edit target, so every saved
            // target's jobs get isNew false. A bare null would be ambiguous with the
            // topology-array overload.
            jobs.AddRange(GetJobs((VemTarget)null));

            var data = new JsonWizardData();
            data.monGroups = GetMonGroups();
            data.jobs = jobs.ToArray();
            
            ProviderConnector<LicenseDataContract> connector = ((ConnectionSession)VemClientSession).GetConnector<LicenseDataContract>();

            // Single throws unless the license provider enumerates exactly one contract, so a
            // missing or duplicated license record makes the whole call fail.
            LicenseDataContract contract = connector.Enumerate().Single<LicenseDataContract>();
            data.totalSockets = contract.CpuNumber;
            data.licenseExpired = contract.Expired;
            return data;
        }

        /// <summary>
        /// Loads an existing target for the edit form. Connection and proxy passwords are replaced
        /// by PASSWORD_MASK, so real passwords never reach the client.
        /// </summary>
        public JsonWizardData GetWizardData(String name)
        {
            VemTarget target = VemApi.GetTarget(name);

            var connection = new JsonConnection();
            connection.server = name;
            connection.port = target.Port;
            connection.userName = target.User;
            connection.password = PASSWORD_MASK;

            JsonConnection proxy = null;
            // A proxy object is built only when the target has a proxy server name. Otherwise it
            // stays null, which SaveTarget and CheckConnection read as "no proxy".
            if (!String.IsNullOrEmpty(target.ProxyServer))
            {
                proxy = new JsonConnection();
                proxy.server = target.ProxyServer;
                proxy.port = target.ProxyPort;
                proxy.userName = target.ProxyUser;
                proxy.password = PASSWORD_MASK;
            }
            var data = new JsonWizardData();
            data.connection = connection;
            data.proxy = proxy;
            // Passing the host name marks no difference in the result here: GetMonGroups lists
            // groups by status and target use.
            data.monGroups = GetMonGroups(target.HostName);
            // The edit-target overload lists jobs for all saved targets and flags only this
            // target's jobs as isNew, where host names compare with ==, which is case-sensitive.
            data.jobs = GetJobs(target).ToArray();
            data.notes = target.Notes;

            ProviderConnector<LicenseDataContract> connector = ((ConnectionSession)VemClientSession).GetConnector<LicenseDataContract>();
            LicenseDataContract contract = connector.Enumerate().Single<LicenseDataContract>();
            data.totalSockets = contract.CpuNumber;
            data.licenseExpired = contract.Expired;
            return data;
        }

        /// <summary>
        /// Persists the wizard's result. A new target is first created on the server, then notes,
        /// edit settings and job choices are written in that order.
        /// </summary>
        public void SaveTarget(JsonWizardData data)
        {
            // Only the add path creates the target. An edit relies on the target already existing
            // for the GetTarget call below.
            if (!data.edit)
            {
                DynamicInvoker<TargetDataContract> dynamic = new DynamicInvoker<TargetDataContract>((ConnectionSession)VemClientSession);
                try
                {
                    if (data.proxy == null)
                    {
                        // The four-argument and eight-argument AddTarget calls differ only in
                        // whether proxy settings are sent. The password here is the one typed by
                        // the user, since a new target was never masked.
                        dynamic.Scripting.AddTarget(data.connection.server, data.connection.port, data.connection.userName, data.connection.password);
                    }
                    else
                    {
                        dynamic.Scripting.AddTarget(data.connection.server, data.connection.port, data.connection.userName, data.connection.password,
                                          data.proxy.server, data.proxy.port, data.proxy.userName, data.proxy.password);
                    }
                }
                catch (Exception e)
                {
                    // A socket failure inside the scripting call is surfaced as
                    // VemConnectionException carrying the socket error. Anything else is rethrown
                    // as is.
                    if(e.InnerException is SocketException)
                    {
                        throw new VemConnectionException(e.InnerException);
                    }
                    throw e;
                }
            }

            // Runs for both add and edit. After an add it depends on the new target being
            // retrievable by the server name just sent.
            VemTarget target = VemApi.GetTarget(data.connection.server);
            target.Notes = data.notes;
            target.Save();

            if (data.edit)
            {
                // Each password still equal to PASSWORD_MASK means the user did not change it, and
                // it is sent as null rather than as the mask text. Example: connection "secret",
                // proxy mask gives ("secret", null).
                string connectionPasswd = data.connection.password;
                string proxyPasswd = data.proxy == null ? null : data.proxy.password;
                if (data.connection.password == PASSWORD_MASK || 
                    (data.proxy != null && data.proxy.password == PASSWORD_MASK))
                {
                    if (data.connection.password == PASSWORD_MASK)
                    {
                        connectionPasswd = null;
                    }
                    if (data.proxy != null && data.proxy.password == PASSWORD_MASK)
                    {
                        proxyPasswd = null;
                    }
                }

                DynamicInvoker<TargetDataContract> dynamic = new DynamicInvoker<TargetDataContract>((ConnectionSession)VemClientSession);
                if (data.proxy == null)
                {
                    // As in AddTarget, the proxy overload is chosen only when proxy data came from
                    // the client.
                    dynamic.Scripting.SetTargetSettings(data.connection.server, data.connection.port, data.connection.userName, connectionPasswd);
                }
                else
                {
                    dynamic.Scripting.SetTargetSettings(data.connection.server, data.connection.port, data.connection.userName, connectionPasswd,
                                              data.proxy.server, data.proxy.port, data.proxy.userName, proxyPasswd);
                }
            }
            // Job settings are applied last, after the target exists and its settings are stored.
            SetJobs(data.jobs);
        }

        /// <summary>
        /// Named numeric codes for kinds of target discovery failure.
        /// </summary>
        internal static class DiscoverTargetMethodErrors
        {
            public const Int32 InvalidCredentials = 1;
            public const Int32 NoPermission = 2;
            public const Int32 RuntimeFault = 3;
            public const Int32 CommunicationFault = 5;
        }

        /// <summary>
        /// Validates the form by running discovery. Returns an empty string on success or a message
        /// for the user. On success, SessionData.Topology and SessionData.Jobs are replaced with
        /// the new results.
        /// </summary>
        public string CheckConnection(JsonWizardData data)
        {
            Exception resultException = null;
            String result = "";

            var password = data.connection.password;
            var proxyPassword = data.proxy == null ? null : data.proxy.password;
            // When editing, masked passwords become null as in SaveTarget, so discovery is not
            // attempted with the mask text.
            if (data.edit)
            {
                if (data.connection.password == PASSWORD_MASK ||
                    (data.proxy != null && data.proxy.password == PASSWORD_MASK))
                {
                    VemTarget target = VemApi.GetTarget(data.connection.server);
                    if (data.connection.password == PASSWORD_MASK)
                    {
                        password = null;
                    }
                    if (data.proxy != null && data.proxy.password == PASSWORD_MASK)
                    {
                        proxyPassword = null;
                    }
                }
            }
            else
            {
                // When adding, a server name already present among saved targets, compared without
                // case, is rejected before any network call.
                if (VemApi.Targets.Any(t => String.Compare(t.HostName, data.connection.server, true) == 0))
                {
                    return "Server has been already added";
                }
            }
            try
            {
                DynamicInvoker<TargetDataContract> dynamic = new DynamicInvoker<TargetDataContract>((ConnectionSession)VemClientSession);
                TopologyElementDataContract[] topology;
                if (data.proxy == null)
                {
                    // DiscoverTarget's result is cast to an array of topology elements; a
                    // different runtime type would throw InvalidCastException and be reported by
                    // the general catch below.
                    topology = (TopologyElementDataContract[])dynamic.Scripting.DiscoverTarget(data.connection.server, data.connection.port, data.connection.userName, password);
                }
                else
                {
                    topology = (TopologyElementDataContract[])dynamic.Scripting.DiscoverTarget(data.connection.server, data.connection.port, data.connection.userName, 
                        password, data.proxy.server, data.proxy.port, data.proxy.userName, proxyPassword);
                }
                // Discovery results are kept in the session. GetTopology answers them with the
                // saved targets' jobs appended to a copy of this list.
                SessionData.Topology = topology;
                // On add, adding is true, so a discovered host that is already monitored makes
                // GetJobs throw. That exception lands in the general catch and yields "Cannot add
                // "<server>". <message>".
                SessionData.Jobs = GetJobs(topology, !data.edit);
            }
            catch (ClApiException<MethodFault> e)
            {
                resultException = e;
                result = String.Format("Cannot connect to \"{0}" +
                    " on port {1}\". {2}", new object[] { data.connection.server, data.connection.port
                                                        , e.Message });
            }
            catch (Exception e)
            {
                // Socket failures are not turned into a message; they propagate as
                // VemConnectionException, the same as in SaveTarget.
                if(e.InnerException is SocketException)
                {
                    throw new VemConnectionException(e.InnerException);
                }
                resultException = e;
                result = String.Format("Cannot {0} \"{1}\". {2}", new object[] { data.edit ? "edit" : "add"
                                                                               , data.connection.server, e.Message });
            }
            if (resultException != null)
            {
                // Every handled failure is logged with its exception before the message is
                // returned.
                ILog log = LogManager.GetLogger(GetType());
                log.Error("CheckConnection failed.", resultException);
                if (result == "")
                {
                    result = resultException.Message;
                }
            }
            return result;
        }

        /// <summary>
        /// Fetches the server's SSL certificate details for display. Any exception is turned into a
        /// certificate object with only errorMessage set and every other field left at its default.
        /// </summary>
        public JsonCertificate ValidateSslCertificate(JsonGetCertificateParams data)
        {
            try 
            {
                var dynamic = new DynamicInvoker<TargetDataContract>((ConnectionSession)VemClientSession);
                TargetCertificateContract certObj = dynamic.Scripting.ValidateSslCertificate(data.hostName, data.port);
                var certificate = new JsonCertificate()
                {
                    serialNumber = certObj.SerialNumber,
                    version = certObj.Version,
                    subject = certObj.Subject,
                    issuer = certObj.Issuer,
                    notBefore = certObj.NotBefore,
                    notAfter = certObj.NotAfter,
                    thumbprint = certObj.Thumbprint,
                    algorithm = certObj.Algorithm,
                    isTrusted = certObj.IsTrusted,
                    isRevoked = certObj.IsRevoked
                };
                return certificate;
            }
            catch (Exception e)
            {
                return new JsonCertificate { errorMessage = e.Message };
            }
        }

        /// <summary>
        /// Uses the first counter of a discovered element as its object count; an element with an
        /// empty Counters array would throw.
        /// </summary>
        private Int32 GetObjectCount(TopologyElementDataContract elem)
        {
            return elem.Counters[0];
        }

        /// <summary>
        /// Only elements of type Host report sockets, read from the third counter; every other type
        /// counts 0.
        /// </summary>
        private Int32 GetSockets(TopologyElementDataContract elem)
        {
            if (elem.Type == "Host")
            {
                return elem.Counters[2];
            }
            return 0;
        }

        /// <summary>
        /// Collects jobs for every saved target in VemApi.Targets order. With no edit target, no
        /// job is flagged new.
        /// </summary>
        List<JsonWizardJob> GetJobs(VemTarget editTarget = null)
        {
            List<JsonWizardJob> topologyNodes = new List<JsonWizardJob>();
            foreach (VemTarget target in VemApi.Targets)
            {
                Boolean newJob = (editTarget != null && target.HostName == editTarget.HostName);
                topologyNodes.AddRange(GetJobs(target, newJob));
            }
            return topologyNodes;
        }

        /// <summary>
        /// Turns one saved target's stored topology into jobs. The node order is: clusters and
        /// virtual-cluster hosts, then datastores, then the new-job entry.
        /// </summary>
        List<JsonWizardJob> GetJobs(VemTarget target, Boolean newJob)
        {
            List<JsonWizardJob> topologyNodes = new List<JsonWizardJob>();
            foreach (Cluster cluster in target.Topology.Clusters)
            {
                // A virtual cluster is shown as the single host it wraps, taken from Hosts[0]. An
                // empty host list here would throw.
                if (cluster.IsVirtual)
                {
                    Host host = cluster.Hosts[0];
                    JsonWizardJob node = new JsonWizardJob();
                    node.id = GetTreeNodeId(host);
                    node.name = host.Path();
                    node.type = ItemType.Host;
                    node.Checked = host.Enabled;
                    node.monGroup = host.MonitoringGroup;
                    node.objectCount = host.ObjectCount();
                    node.sockets = host.Counters.CpuPackages;
                    node.topologyNodeStatus = VemApi.GetHostStatus(host);
                    node.target = target.HostName;
                    node.isNew = newJob;
                    topologyNodes.Add(node);
                }
                else
                {
                    JsonWizardJob node = new JsonWizardJob();
                    node.id = GetTreeNodeId(cluster);
                    node.name = cluster.Path();
                    node.type = ItemType.Cluster;
                    node.Checked = cluster.Enabled;
                    node.monGroup = cluster.MonitoringGroup;
                    node.objectCount = cluster.ObjectCount();
                    node.sockets = 0;
                    node.topologyNodeStatus = VemApi.GetClusterStatus(cluster);
                    node.target = target.HostName;
                    node.isNew = newJob;
                    // Sockets sum over all hosts, while a host's objects count only when the
                    // cluster is disabled or the host is enabled. Example: an enabled cluster with
                    // 10 objects, enabled host A (5) and disabled host B (3) gives 15 objects, the
                    // sum of both hosts' sockets, and grayed set to true.
                    foreach (Host host in cluster.Hosts)
                    {
                        node.sockets += host.Counters.CpuPackages;
                        if (!cluster.Enabled || host.Enabled)
                        {
                            node.objectCount += host.ObjectCount();
                        }
                        else if (!node.grayed){ node.grayed = true; }
                    }
                    topologyNodes.Add(node);
                }
            }

            if (target.Topology.Datastores != null)
            {
                // Targets for which IsVC is true get their datastores as a separate job. Other
                // targets fold the datastore object count into the first job, and First throws if
                // that target produced no cluster jobs.
                if (target.IsVC())
                {
                    JsonWizardJob node = new JsonWizardJob();
                    node.id = GetTreeNodeId(target.Topology.Datastores);
                    node.name = target.Topology.Datastores.Path();
                    node.type = ItemType.Datastore;
                    node.monGroup = target.Topology.Datastores.MonitoringGroup;
                    node.objectCount = target.Topology.Datastores.ObjectCount();
                    node.sockets = 0;
                    node.topologyNodeStatus = TopologyNodeStatus.Monitored;
                    node.target = target.HostName;
                    node.isNew = newJob;
                    topologyNodes.Add(node);
                }
                else
                {
                    topologyNodes.First().objectCount += target.Topology.Datastores.ObjectCount();
                }
            }
            
            // The new-job entry carries the target-level monitoring group. Its check state mirrors
            // AutoBalance, which SetJobs writes back for ItemType.NewJob.
            if (target.IsVC())
            {
                JsonWizardJob node = new JsonWizardJob();
                node.id = GetNewJobId(target.HostName);
                node.name = GetNewJobPath(target.HostName);
                node.type = ItemType.NewJob;
                node.Checked = target.AutoBalance;
                node.monGroup = target.MonitoringGroup;
                node.objectCount = 0;
                node.sockets = 0;
                node.isNew = newJob;
                node.target = target.HostName;
                topologyNodes.Add(node);
            }
            return topologyNodes;
        }

        /// <summary>
        /// Turns freshly discovered elements into jobs, all checked and new. Elements are handled
        /// in array order, so a cluster must come before its hosts and datastores for flags, parent
        /// lookups and the standalone check to apply.
        /// </summary>
        List<JsonWizardJob> GetJobs(TopologyElementDataContract[] topology, bool adding = true)
        {
            List<JsonWizardJob> topologyNodes = new List<JsonWizardJob>();
            VemMonGroup monGroup = VemApi.GetDefaultMonGroup();
            // New jobs go to the default monitoring group unless it is not active. In that case
            // the first active group is used. If none is active the default stays.
            if (VemApi.GetMonGroupStatus(monGroup) != MonGroupStatus.Active)
            {
                foreach (VemMonGroup group in VemApi.MonitoringGroups)
                {
                    if (VemApi.GetMonGroupStatus(group) == MonGroupStatus.Active)
                    {
                        monGroup = group;
                        break;
                    }
                }
            }

            List<String> clusters = new List<String>();
            Dictionary<String, JsonWizardJob> nodesDict = new Dictionary<String, JsonWizardJob>();
            JsonWizardJob node;
            // The first element's TargetId names the new-job entry, so an empty topology array
            // throws here.
            String targetId = topology[0].TargetId;
            Boolean isStandalone = false;
            foreach (TopologyElementDataContract item in topology)
            {
                switch (item.Type)
                {
                    case "Cluster":
                        {
                            // A cluster with the 4 bit set in Flags gets no node of its own. Its
                            // id is remembered so that each of its hosts becomes a separate job
                            // instead.
                            if ((item.Flags & 4) != 0)
                            {
                                clusters.Add(item.ElementId);
                                // An element id equal to "ha-compute-res" marks the target as
                                // standalone. That changes the duplicate-host message, folds
                                // datastores into the first job, and suppresses the new-job entry.
                                if(String.Compare(item.ElementId, "ha-compute-res") == 0)
                                {
                                    isStandalone = true;
                                }
                            }
                            else
                            {
                                node = new JsonWizardJob();
                                node.id = GetTreeNodeId(item);
                                node.name = GetPath(item);
                                node.type = ItemType.Cluster;
                                node.Checked = true;
                                node.monGroup = monGroup.Name;
                                node.objectCount = GetObjectCount(item);
                                node.topologyNodeStatus = TopologyNodeStatus.Monitored;
                                node.isNew = true;
                                node.target = item.TargetId;
                                node.sockets = 0;
                                topologyNodes.Add(node);
                                nodesDict.Add(item.ElementId, node);
                            }
                            break;
                        }
                    case "Host":
                        {
                            // Only when adding, a discovered host whose name matches any saved
                            // host without regard to case aborts discovery. The message depends on
                            // whether the discovered target is standalone.
                            if (adding)
                            {
                                ITopologyNode findHost = FindHostByName(item.Name);
                                if (findHost != null)
                                {
                                    if (isStandalone)
                                    {
                                        throw new Exception(String.Format("This vSphere host is already being monitored as part of \"{0}\".", findHost.Target.HostName));
                                    }
                                    else
                                    {
                                        throw new Exception(String.Format("\"{0}\" host is already connected as standalone target.", item.Name));
                                    }
                                }
                            }
                            if (clusters.Contains(item.Parent))
                            {
                                node = new JsonWizardJob();
                                node.id = GetTreeNodeId(item);
                                node.name = GetPath(item);
                                node.type = ItemType.Host;
                                node.Checked = true;
                                node.monGroup = monGroup.Name;
                                node.objectCount = GetObjectCount(item);
                                node.sockets = GetSockets(item);
                                node.topologyNodeStatus = TopologyNodeStatus.Monitored;
                                node.isNew = true;
                                node.target = item.TargetId;
                                topologyNodes.Add(node);
                            }
                            // A host under an ordinary cluster adds its objects and sockets to
                            // that cluster's job. Example: a cluster counter of 2 plus a host with
                            // 4 objects and 2 sockets gives the cluster job 6 objects and 2
                            // sockets.
                            if (nodesDict.ContainsKey(item.Parent))
                            {
                                nodesDict[item.Parent].objectCount += GetObjectCount(item);
                                nodesDict[item.Parent].sockets += GetSockets(item);
                            }
                            break;
                        }
                    case "DatastoreContainer":
                        // For a standalone target the datastore objects are added to the first job
                        // already built. This relies on a host or cluster job having been created
                        // earlier, or First throws.
                        if (isStandalone)
                        {
                            topologyNodes.First().objectCount += GetObjectCount(item);
                        }
                        else
                        {
                            node = new JsonWizardJob();
                            node.id = GetTreeNodeId(item);
                            node.name = GetPath(item);
                            node.type = ItemType.Datastore;
                            node.monGroup = monGroup.Name;
                            node.objectCount = GetObjectCount(item);
                            node.sockets = 0;
                            node.topologyNodeStatus = TopologyNodeStatus.Monitored;
                            node.isNew = true;
                            node.target = item.TargetId;
                            topologyNodes.Add(node);
                        }
                        break;
                }
            }
            // Non-standalone targets also get a checked new-job entry keyed by the first element's
            // target id.
            if (!isStandalone)
            {
                node = new JsonWizardJob();
                node.id = GetNewJobId(targetId);
                node.name = GetNewJobPath(targetId);
                node.type = ItemType.NewJob;
                node.Checked = true;
                node.monGroup = monGroup.Name;
                node.objectCount = 0;
                node.isNew = true;
                node.target = targetId;
                node.sockets = 0;
                topologyNodes.Add(node);
            }
            return topologyNodes;
        }

        /// <summary>
        /// Sums the per-collector "WorkflowsPerCollector" setting over the group's live collectors.
        /// Example: two live collectors set to 100 and 150 give 250; no live collectors give 0.
        /// </summary>
        private int GetObjectsPerMonGroup(string groupName)
        {
            int objectsPerMonGroup = 0;
            foreach (VemCollector collector in VemApi.GetLiveCollectorsInMonGroup(groupName))
            {
                objectsPerMonGroup += VemApi.GetSettingValueOfCollectorLevel<int>("WorkflowsPerCollector", collector.Guid, true);
            }
            return objectsPerMonGroup;
        }

        /// <summary>
        /// Builds the group list offered in the wizard, with capacity figures per group. Each
        /// group's objectCount is reported as 0 here.
        /// </summary>
        JsonWizardMonGroup[] GetMonGroups(String excludeTarget = null)
        {
            IList<VemMonGroup> monGroups = VemApi.MonitoringGroups;
            List<JsonWizardMonGroup> result = new List<JsonWizardMonGroup>();
            foreach (VemMonGroup group in monGroups)
            {
                MonGroupStatus status = VemApi.GetMonGroupStatus(group);
                if (status != MonGroupStatus.Active)
                {
                    // A group that is not active is listed only when some target already uses it,
                    // compared without regard to case. Active groups are always listed.
                    if (!VemApi.Targets.Any(t=>String.Compare(t.MonitoringGroup, group.Name, true) == 0))
                    {
                        continue;
                    }
                }
                JsonWizardMonGroup monGroup = new JsonWizardMonGroup();
                monGroup.name = group.Name;
                monGroup.objectCount = 0;
                monGroup.objectsPerMonGroup = GetObjectsPerMonGroup(group.Name);
                monGroup.availableCollectors = VemApi.GetLiveCollectorsInMonGroup(group.Name).Count();
                monGroup.objectsPerCollector = VemApi.GetSettingValueOfMonGroupLevel<int>("WorkflowsPerCollector", group.Name, true);
                // Datastore support means at least one collector in the group supports it. Here
                // the group name is matched with ==, which is case-sensitive.
                monGroup.isDatastoreSupport = VemApi.Collectors.Any(c => c.MonitoringGroup == group.Name && c.IsDatastoreSupport());
                monGroup.mgStatus = status;

                result.Add(monGroup);
            }
            return result.ToArray();
        }

        /// <summary>
        /// Applies job choices. Changes are saved per node inside the loop, while nodes needing
        /// load balancing or disabling are gathered and sent in one Balance call and one
        /// DisableMonitoring call after all items.
        /// </summary>
        void SetJobs(JsonWizardJob[] jobs)
        {
            List<ITopologyNode> balance = new List<ITopologyNode>();
            List<ManagementClass> disable = new List<ManagementClass>();
            foreach (JsonWizardJob item in jobs)
            {
                switch(item.type)
                {
                    case ItemType.Cluster:
                        {
                            Cluster cluster = GetCluster(item.id);
                            String oldMonGroup = cluster.TopologyNode.Contract.MonitoringGroup;
                            // The new group is written before comparing, and oldMonGroup keeps the
                            // previous value so a group move can be detected.
                            cluster.TopologyNode.Contract.MonitoringGroup = item.monGroup;
                            // Enabling a cluster balances it and all its hosts. Disabling queues
                            // its hosts and then the cluster for DisableMonitoring. An unchanged
                            // but enabled cluster that moved group is rebalanced with only its
                            // enabled hosts.
                            if (item.Checked != cluster.Enabled)
                            {
                                if (item.Checked)
                                {
                                    balance.Add(cluster);
                                    foreach (Host host in cluster.Hosts)
                                    {
                                        balance.Add(host);
                                    }
                                }
                                else
                                {
                                    foreach (Host host in cluster.Hosts)
                                    {
                                        disable.Add(ClApiConverter.ContractInst2ManagementClass(host.TopologyNode.Contract));
                                    }
                                    disable.Add(ClApiConverter.ContractInst2ManagementClass(cluster.TopologyNode.Contract));
                                }
                            }
                            else
                            {
                                if (oldMonGroup != item.monGroup && cluster.Enabled )
                                {
                                    balance.Add(cluster);
                                    foreach (Host host in cluster.Hosts)
                                    {
                                        if (host.Enabled)
                                        {
                                            balance.Add(host);
                                        }
                                    }
                                }
                            }
                            cluster.Save();
                            break;
                        }
                    case ItemType.Host:
                        {
                            // For a host job, the monitoring group is read from and written to its
                            // parent cluster's contract, and the cluster is what gets saved.
                            Host host = GetHost(item.id);
                            Cluster cluster = host.ParentCluster;
                            String oldMonGroup = cluster.TopologyNode.Contract.MonitoringGroup;
                            cluster.TopologyNode.Contract.MonitoringGroup = item.monGroup;
                            if (item.Checked != host.Enabled)
                            {
                                // Enabling a host balances both host and cluster, and disabling
                                // queues both. Otherwise only an enabled host whose cluster group
                                // changed is rebalanced.
                                if (item.Checked)
                                {
                                    balance.Add(host);
                                    balance.Add(cluster);
                                }
                                else
                                {
                                    disable.Add(ClApiConverter.ContractInst2ManagementClass(host.TopologyNode.Contract));
                                    disable.Add(ClApiConverter.ContractInst2ManagementClass(cluster.TopologyNode.Contract));
                                }
                            }
                            else
                            {
                                if (oldMonGroup != item.monGroup && host.Enabled)
                                {
                                    balance.Add(host);
                                }
                            }
                            cluster.Save();
                            break;
                        }
                    case ItemType.Datastore:
                        {
                            Datastores datastore = GetDatastore(item.id);
                            // A datastore job whose id no longer resolves is skipped; continue
                            // moves to the next job, not just out of the switch.
                            if (datastore == null)
                            {
                                continue;
                            }
                            String oldMonGroup = datastore.TopologyNode.Contract.MonitoringGroup;
                            datastore.TopologyNode.Contract.MonitoringGroup = item.monGroup;
                            // The datastore is saved with its new group before being queued for
                            // balancing, which happens only when the group actually changed.
                            datastore.Save();
                            if (oldMonGroup != item.monGroup)
                            {
                                balance.Add(datastore);
                            }
                            break;
                        }
                    case ItemType.NewJob:
                        {
                            // The new-job entry maps to the target itself, storing its monitoring
                            // group and using the check box as AutoBalance.
                            VemTarget target = VemApi.GetTarget(item.target);
                            target.MonitoringGroup = item.monGroup;
                            target.AutoBalance = item.Checked;
                            target.Save();
                        }
                        break;
                }
            }
            if (balance.Count != 0)
            {
                new TargetClassRepository((ConnectionSession)VemApi.VemClientSession).Balance(balance);
            }
            if (disable.Count != 0)
            {
                DynamicInvoker<TopologyElementDataContract> dynamic = new DynamicInvoker<TopologyElementDataContract>((ConnectionSession)VemClientSession);
                dynamic.Scripting.DisableMonitoring(disable.ToArray());
            }
        }
        /// <summary>
        /// Tree id for a discovered element: target id and element id joined by the U+0001
        /// character. Example: "vc1" and "domain-c7" give "vc1", U+0001, "domain-c7".
        /// </summary>
        String GetTreeNodeId(TopologyElementDataContract topologyNode)
        {
            return topologyNode.TargetId + '\u0001' + topologyNode.ElementId;
        }

        /// <summary>
        /// Display path for a discovered element, for example target "vc1" and name "Cluster A"
        /// give "vc1/Cluster A".
        /// </summary>
        string GetPath(TopologyElementDataContract topologyNode)
        {
            return String.Format("{0}/{1}", topologyNode.TargetId, topologyNode.Name);
        }

        /// <summary>
        /// Searches every saved target's hosts in order and returns the first whose name matches
        /// without regard to case, or null when none does.
        /// </summary>
        ITopologyNode FindHostByName(String name)
        {
            foreach (VemTarget target in VemApi.Targets)
            {
                foreach (Host host in target.GetHosts())
                {
                    if (host.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                    {
                        return host;
                    }
                }
            }
            return null;
        }
    }
}
