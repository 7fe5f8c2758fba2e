/*
 * Manages one target's vSphere connection and turns host and cluster data into stats records.
 * connectToServer opens a VimClient and prepares counters, while disconnectFromServer and shutdown
 * tear the connection down. _stopping, set by shutdown, tells the catch blocks to skip disconnects
 * and error reports while teardown runs. retrieveHostProperties fetches host properties, folding
 * flat summary keys into one object on newer APIs, and stores them in the host property cache.
 * CheckForMissedHostsInCluster works on nodes held in _deletedNodeList:
 * AddedMissedCountersToCluster gathers their VM configuration, and
 * CalculateMissedCountersForCluster adds host performance counters from GetMetrics and
 * GetSpecMetric into the VMwareCluster totals.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Linq;
using System.Collections.Generic;
using ixtaNex;
using ixtaNex.Collectors;
using ixtaNex.Listeners;

namespace zenleVan.Collectors {
    public partial class EsxPerfCollector : Collector, SettingsListener, IDisposable, PropertyChangeIF {

        /// <summary>
        /// Plain alias over tpSent: reads and writes pass straight through, so both names always
        /// hold the same flag.
        /// </summary>
        private bool _topoSent {
            get { return tpSent; }
            set { tpSent = value; }
        }

        /// <summary>
        /// Writes the current topology to a raw XML file, then returns _topo.ServiceClone() rather
        /// than _topo itself.
        /// </summary>
        public override Topology getTopology() {
            try {
                // The path is built by plain concatenation, so _installedDirectory has to end with
                // a separator for the file to land in its Log folder. Any failure, such as a
                // missing folder, is only traced at level 2.
                _topo.Save(_installedDirectory + @"Log\rawTopology.xml");
            } catch(Exception e) {
                NTrace.post(2, TID, "Cannot save Topology, " + e.Message);
            }
            // Reached whether or not the save succeeded, because the catch above swallows the
            // exception.
            return _topo.ServiceClone();
        }//getTopology.

        
        /// <summary>
        /// Stops collection for this target in a fixed order: the flag first, then listener
        /// removal, then the client connection, then the worker thread, and finally the topology
        /// reference.
        /// </summary>
        public override void shutdown() {
            NTrace.post(2, TID, "Shutdown called [" + _t.hostname + "]");
            // Set before anything is torn down, so catch blocks that test _stopping, as in
            // connectToServer and retrieveHostProperties, skip the disconnects and error logging
            // that the teardown itself would cause.
            _stopping = true;
            Notify.removeSettingsListener(this);
            // abort() comes before disconnect(), and the field is nulled afterwards.
            // disconnectFromServer returns early on a null client, so it does nothing if it runs
            // later.
            if (_client != null) {
                _client.abort();
                _client.disconnect();
                _client = null;
            }
            // Interrupts the worker, waits up to 2000 ms for it to end, then calls Abort in case
            // it is still running. The repeated null checks guard against _daemon having become
            // null between steps.
            if (_daemon != null) {
                _daemon.Interrupt();
                if (_daemon != null) {
                    _daemon.Join(2000);
                }
                if (_daemon != null) {
                    _daemon.Abort();
                }
                _daemon = null;
            }
            // Cleared last, after the worker thread has been stopped.
            _topo = null;
        }//shutdown.

        /// <summary>
        /// Returns topology nodes of type ClusterComputeResource and, when all is set, plain
        /// ComputeResource nodes as well. Example: 3 clusters and 2 ComputeResource nodes with
        /// all=true give 5 nodes, with the clusters first.
        /// </summary>
        public virtual List<TopologyNode> getClusterList(Topology topo, bool all) {
            List<TopologyNode> result1 = topo.GetChildren(topo.Root, TopologyNode.NodeTypeEnum.ClusterComputeResource, true);
            List<TopologyNode> result2;
            if (all) {
                result2 = topo.GetChildren(topo.Root, TopologyNode.NodeTypeEnum.ComputeResource, true);
                for (int i = 0; i < result2.Count; i++) {
                    result1.Add(result2[i]);
                }
            }

            // finalResult is a fresh list holding the same nodes in the same order, so both counts
            // in the trace below are equal.
            List<TopologyNode> finalResult = new List<TopologyNode>();
            foreach (TopologyNode x in result1) {
                finalResult.Add(x);
            }
            NTrace.post(3, TID, $"getClusterList: Selected {finalResult.Count} clusters out of {result1.Count}");
            return finalResult;
        }//getClusterList.

        /// <summary>
        /// Creates a new VimClient, connects it and prepares counters. On any failure the half-open
        /// connection is dropped and the exception is rethrown to the caller.
        /// </summary>
        private void connectToServer() {
            try {
                // The connect timer covers only client creation and connect, not the version check
                // or counter setup.
                int timer = Tally.startTimer("connect");
                _client = new VimClient();
                NTrace.post(3, TID, "Connecting to: " + VimClient.createURL(_t.hostname, _t.port));
                _client.connect(_t);
                Tally.stopTimer(timer);

                //version 3.0.0 can't work because one major function (queryAvailablePerfMetric)
                //does not include some metrics, so such targets are removed from the targets file
                //and rejected on startup.
                if (_client.getVersion().StartsWith("3.0.0.")) {
                    NTrace.error("VP080", TID, _t, "3.0.0 targets are not supported");
                    // The target is removed from TargetManager before the throw. The
                    // ArgumentException then reaches the general catch below, which disconnects
                    // with a null exception, so no VP210 event is raised.
                    TargetManager.getInstance().removeTarget(_t);
                    throw new ArgumentException("3.0.0 targets are not supported");
                }//if 3.0.0.

                // Order matters here: _deltaKnown is reset for the new session, then
                // versionUpdates lets a subclass adjust to the connected client before
                // initializeCounters runs against it.
                _deltaKnown = false;
                versionUpdates(_client);
                initializeCounters();

            } catch (ConnectionLostException e) {
                //use disconnectFromServer here instead of abort(), to clean sessionManager.
                if (!_stopping) disconnectFromServer("connectToServer", e);
                // throw; hands the original ConnectionLostException to the caller. Passing e above
                // is what makes disconnectFromServer raise the red VP210 event.
                throw;
            } catch (Exception) {
                // Any other failure disconnects with a null exception, which releases the client
                // but raises no event.
                if (!_stopping) disconnectFromServer("connectToServer", null);
                throw;
            }
        }//connectToServer.

        /// <summary>
        /// Hook for subclasses, empty here. connectToServer calls it after connecting and before
        /// counters are initialized.
        /// </summary>
        public virtual void versionUpdates(VimClient client) {
        }

        /// <summary>
        /// Drops the current client and, for lost connections, reports the target as down. Returns
        /// at once when no client exists, so a second call does nothing.
        /// </summary>
        public virtual void disconnectFromServer(string func, Exception e) { 
            if (_client == null) return;

            // _connectLimit is reset to NOT_SPECIFIED_DATE on every real disconnect, before the
            // client is released.
            _connectLimit = NOT_SPECIFIED_DATE;
            _client.abort();
            _client.disconnect();
            _client = null;

            // Calls from setTarget only release the client and report nothing, even when an
            // exception is passed.
            if (func == "setTarget") return;

            // Only a non-null exception produces a report. The target's event flavor is set to
            // red, a VP210 error is traced, and a CollectorEvent goes to _frontEnd as downFirst,
            // carrying the hostname as source and VC name plus the exception message.
            if (e != null) {
                string redflavor = "red";
                SetEvtFlavorForTarget(redflavor);
                string vp210 = "VP210";
                NTrace.error("VP210", TID, _t, func + ": connection lost to " + _t.hostname + ", " + NTrace.getMessage(e));
                CollectorEvent evt = new CollectorEvent(vp210, _t.hostname, "", "", _t.hostname, e.Message);
                evt.VCName = _t.hostname;
                _frontEnd.internalEventCollector(evt, Event.Flavor.downFirst);
           }

        }//disconnectFromServer.

        /// <summary>
        /// Obtains all the properties of all hosts returned in topology.
        /// </summary>
        public virtual void retrieveHostProperties(List<TopologyNode> topoNodes) {
            try {
                NTrace.post(3, TID, "Entered retrieveHostProperties [" + _t.hostname + "]");
                int timer = Tally.startTimer("retrieveHostProperties");

                // hostList holds the managed object references for topoNodes. Its length is the
                // hosts count in the closing trace.
                object[] hostList = buildMorList(topoNodes);
                Hashtable resultTrue = new Hashtable();

                // On VMAPI60 and later, the property names come from GetObjectPropertiesList and
                // the flat summary.* entries are folded into one HostListSummary. The security
                // profile strategy, when set, then adds its own data to the same result table.
                if (getVersionApi() >= VcVersion.VMAPI60) {
                    // Checked right before the remote call, so no new request is sent once
                    // shutdown has begun. The exception is then rethrown without a VP120 trace
                    // because _stopping is set.
                    if (_stopping) {
                        throw new Exception("Disconnecting in progress.");
                    }
                    resultTrue = _client.getObjectProperties("@RetrieveProperties-3", hostList, GetObjectPropertiesList());
                    if (((int)getVersionApi()) >= (int)VcVersion.VMAPI60) {
                        gatherSummaryProperties(resultTrue);
                    }

                    if (_esxSecurityProfileStrategy != null) {
                        _esxSecurityProfileStrategy.RetriveData(_client, resultTrue);
                    }
                } else {
                    if (_stopping) {
                        throw new Exception("Disconnecting in progress.");
                    }
                    // Older APIs request a fixed set of whole properties, summary included, so no
                    // folding is needed.
                    resultTrue = _client.getObjectProperties("@RetrieveProperties-3", hostList, new string[] 
                    {
                        "config",
                        "datastore",
                        "overallStatus",
                        "runtime",
                        "summary",
                        "customValue",
                    });

                    // Custom field definitions are fetched once, and the same array is stored
                    // under availableField in every host's table. Nothing is added when the result
                    // is empty or no definitions exist.
                    if (resultTrue != null && resultTrue.Count > 0) {
                        VimApi60.CustomFieldDef[] fieldDefinitions = _client.GetAllCustomFieldsDefinitions();
                        foreach (string key in resultTrue.Keys) {
                            Hashtable hostProperties = resultTrue[key] as Hashtable;
                            if (hostProperties != null && fieldDefinitions != null && fieldDefinitions.Length > 0) {
                                hostProperties["availableField"] = fieldDefinitions;
                            }
                        }
                    }
                }

                // In either branch, the result table replaces the host entry of the property
                // cache. The timer is stopped only on this success path.
                putPropertiesCache(EsxPerfCollector.PropertyCaches.host, resultTrue);

                Tally.stopTimer(timer);
                NTrace.post(3, TID, "Leaving retrieveHostProperties [" + _t.hostname + "] hosts=" + hostList.Length);
            } catch (Exception e) {
                if (!_stopping) {
                    NTrace.error("VP120", TID, _t, "retrieveHostProperties failed, " + NTrace.getMessage(e));
                }
                // Every failure, including the disconnect check, goes back to the caller. VP120 is
                // traced only when the collector is not stopping.
                throw e;
            }
        }//retrieveHostProperties.

        /// <summary>
        /// For each host table, rebuilds the flat keys that contain "summary." into one
        /// VimApi60.HostListSummary stored under the key summary. The text after the last dot is
        /// used as a property name and looked up by reflection on runtime, config, quickStats or
        /// the summary itself, depending on the middle segment. Names with no matching property are
        /// dropped without notice.
        /// </summary>
        private static void gatherSummaryProperties(Hashtable resultTrue) {
            NTrace.post(3, TID, "Entered gatherSummaryProperties");
            try {
                foreach (string hostId in resultTrue.Keys) {
                    VimApi60.HostListSummary hls = new VimApi60.HostListSummary();
                    ArrayList keysToDelete = new ArrayList();
                    hls.runtime = new VimApi60.HostRuntimeInfo();
                    hls.config = new VimApi60.HostConfigSummary();
                    hls.quickStats = new VimApi60.HostListSummaryQuickStats();
                    foreach (string key in ((Hashtable)resultTrue[hostId]).Keys) {
                        System.Reflection.PropertyInfo prop = null;
                        //Settings summary
                        if (key.Contains("summary.")) {
                            if (key.Contains(".runtime.")) {// gather runtime params.
                                // Example: summary.runtime.bootTime strips to bootTime, which is
                                // set on hls.runtime.
                                prop = hls.runtime.GetType().GetProperty(key.Remove(0, key.LastIndexOf(".") + 1));
                                if (prop != null) {
                                    prop.SetValue(hls.runtime, ((Hashtable)resultTrue[hostId])[key]
                                        , null);
                                }
                                // The matching bootTimeSpecified flag is raised so serialization
                                // treats the boot time as present. No other Specified flag is set
                                // here.
                                if (key.Contains(".bootTime")) {
                                    hls.runtime.bootTimeSpecified = true;
                                }
                            } else if (key.Contains(".config.")) { // gather config params.
                                prop = hls.config.GetType().GetProperty(key.Remove(0, key.LastIndexOf(".") + 1));
                                if (prop != null) {
                                    prop.SetValue(hls.config, ((Hashtable)resultTrue[hostId])[key]
                                        , null);
                                }
                            } else if (key.Contains(".quickStats.")) {
                                prop = hls.quickStats.GetType().GetProperty(key.Remove(0, key.LastIndexOf(".") + 1));
                                if (prop != null) {
                                    prop.SetValue(hls.quickStats, ((Hashtable)resultTrue[hostId])[key]
                                        , null);
                                }
                            } else { // me must create hostlistsummry.
                                // Any other summary key, such as summary.overallStatus, is set
                                // directly on hls. A deeper key like summary.hardware.memorySize
                                // is looked up by its last segment, memorySize, on hls.
                                prop = hls.GetType().GetProperty(key.Remove(0, key.LastIndexOf(".") + 1));
                                if (prop != null) {
                                    prop.SetValue(hls, ((Hashtable)resultTrue[hostId])[key], null);
                                }
                            }
                            // Every summary key is queued for removal whether or not a property
                            // matched, so unmatched values are gone once the summary object
                            // replaces them.
                            keysToDelete.Add(key);
                        }
                    }

                    // Removal waits until enumeration ends, because changing a Hashtable while
                    // enumerating its keys throws InvalidOperationException. The Add after this
                    // loop throws if the table already holds a plain summary key.
                    foreach (string key in keysToDelete) {
                        ((Hashtable)resultTrue[hostId]).Remove(key);
                    }
                    ((Hashtable)resultTrue[hostId]).Add("summary", hls);
                }
            } catch (Exception e) {
                // Any failure, such as a type mismatch in SetValue, is traced at level 1 and ends
                // the whole loop, so hosts not yet visited keep their flat keys.
                NTrace.post(1, TID, "gatherSummaryProperties failed, " + e);
            }

            NTrace.post(3, TID, "Leaving gatherSummaryProperties");
        }

        /// <summary>
        /// Builds a VMwareHostStats for host and registers it in newStats.hostStats under its
        /// EntityID. The resulting service id and datacenter name are written back onto the host
        /// node.
        /// </summary>
        private VMwareHostStats CreateHostStats(VMwareStatsCollection newStats, TopologyNode cluster, TopologyNode host) {
            VMwareHostStats currentStat = new VMwareHostStats();

            // Hosts under a non-clustered ComputeResource get an empty cluster id and name. Any
            // other parent supplies its serviceId property and its name.
            currentStat.clusterId = (cluster.Type != TopologyNode.NodeTypeEnum.ComputeResource)
                ? cluster.GetProperty(Topology.Property.serviceId)
                    : "";
            currentStat.clusterName = (cluster.Type != TopologyNode.NodeTypeEnum.ComputeResource) ? cluster.Name : "";

            currentStat.hostName = getHostname(host.Name);
            currentStat.vcName = _t.hostname;

            // Registering under EntityID means a second record with the same id replaces the first
            // rather than adding to it.
            newStats.hostStats[currentStat.EntityID] = currentStat;
            host.SetProperty(Topology.Property.serviceId, currentStat.createServiceId());
            NTrace.post(4, TID, "getStatsForCluster: Setting host " + host.GetProperty(Topology.Property.serviceId));
            
            // The datacenter name falls back to empty when VimUtil finds no datacenter for the
            // host.
            host.SetProperty(Topology.Property.datacenterName, VimUtil.getDatacenter(host) != null ? VimUtil.getDatacenter(host).Name : "");

            return currentStat;
        }

        /// <summary>
        /// Returns each identifierValue in summary.hardware.otherIdentifyingInfo whose type key
        /// equals id, joined by commas in list order. For example, two matches A and B give A,B,
        /// and no match gives an empty string. summary.hardware and its info array must not be
        /// null.
        /// </summary>
        private static string GetFromHostSystemIdentificationInfo(VimApi60.HostListSummary summary, string id) {
            var result = string.Empty;
            var identifiers = new List<string>();

            foreach (var x in summary.hardware.otherIdentifyingInfo.Where(xx => xx.identifierType.key == id)) {
                identifiers.Add(x.identifierValue);
            }

            result = string.Join(",", identifiers);
            return result;
        }

        /// <summary>
        /// cimDataForiLo maps a CIM class name to the field wanted from it. For each class found in
        /// the sensors collector's SingleQueryResult, the first entry whose key contains host
        /// decides the result: the field's value, or empty if the field is absent. Returns empty
        /// when there is no sensors collector or nothing matches.
        /// </summary>
        private string getSpecialFiledFromCimCustomQuery(string host
            , Dictionary<string, string> cimDataForiLo) {
            string hardwareInfoNumber = "";
            foreach (var dataClass in cimDataForiLo.Keys) {
                try {
                    if (_sensorsCollector != null && _sensorsCollector.SingleQueryResult.ContainsKey(dataClass)) {
                        var CimFileldsAndData
                            = (Dictionary<string, Dictionary<string, string>>)_sensorsCollector.SingleQueryResult[dataClass];
                        foreach (var cimFiledsAndDataKey in CimFileldsAndData.Keys) {
                            // Matching is by substring, so a host name that occurs inside another
                            // key also matches. The first hit in enumeration order wins.
                            if (cimFiledsAndDataKey.Contains(host)) {
                                hardwareInfoNumber = CimFileldsAndData[cimFiledsAndDataKey]
                                    .ContainsKey(cimDataForiLo[dataClass])
                                    ? CimFileldsAndData[cimFiledsAndDataKey][cimDataForiLo[dataClass]]
                                    : "";
                                NTrace.post(4, TID, $" for node {host} fieldName = {cimDataForiLo[dataClass]} value = {hardwareInfoNumber}");
                                // Returns even when the field was missing, so once a host entry is
                                // found, later classes are not tried.
                                return hardwareInfoNumber;
                            }
                        }
                    } else {
                        NTrace.post(4, TID
                            , $"data with key {dataClass} aren't in  cimCustomQueryResult");
                    }
                } catch (Exception e) {
                    // A failure in one class, such as an unexpected value type in the cast, is
                    // traced, and the loop moves on to the next class.
                    NTrace.post(1, TID
                        , $"Error in getSpecialFiledFromCimCustomQuery. host = {host}" +
                          $"class = {dataClass}fieldName = {cimDataForiLo[dataClass]}{e.ToString()}");
                }
            }
            return hardwareInfoNumber;
        }

        /// <summary>
        /// Updates the VMwareCluster from VMs and hosts in _deletedNodeList that belong to
        /// clusterNode. Counts and VM configurations come from AddedMissedCountersToCluster, and
        /// host counters from CalculateMissedCountersForCluster. Matched VMs are removed from
        /// _deletedNodeList afterwards, but only when NeedSupportVm returns false.
        /// </summary>
        public void CheckForMissedHostsInCluster(TopologyNode clusterNode, VMwareCluster cluster) {
            try {
                // Nothing is computed or removed when no nodes are pending, even if NeedSupportVm
                // is false.
                if (_deletedNodeList.Count == 0) {
                    return;
                }

                Hashtable allNotActiveVmsConf = new Hashtable();
                Hashtable allactiveVmsConf = new Hashtable();
                IList<TopologyNode> allFilteredHosts = new List<TopologyNode>();
                List<TopologyNode> desiredHosts = new List<TopologyNode>();
                foreach (TopologyNode hostNode in _deletedNodeList) {
                    // A host belongs to this cluster only when its parent matches both Name and
                    // Id, compared case-sensitively.
                    if ((hostNode.Type == TopologyNode.NodeTypeEnum.HostSystem) && string.Compare(hostNode.Parent.Name, clusterNode.Name) == 0 && string.Compare(hostNode.Parent.Id, clusterNode.Id) == 0) {
                        Hashtable vmConfig = new Hashtable();
                        Hashtable notActiveVmsConf = new Hashtable();
                        // The returned list holds VMs, not hosts; these are the nodes removed
                        // later. Hashtable.Add throws ArgumentException on a VM key seen before,
                        // and the generic catch below turns that into a traced failure with
                        // nothing computed.
                        desiredHosts.AddRange(AddedMissedCountersToCluster(cluster, hostNode, out vmConfig, out notActiveVmsConf));
                        foreach (var a in vmConfig.Keys) {
                            allactiveVmsConf.Add(a, vmConfig[a]);
                        }
                        foreach (var a in notActiveVmsConf.Keys) {
                            allNotActiveVmsConf.Add(a, notActiveVmsConf[a]);
                        }
                        allFilteredHosts.Add(hostNode);

                        NTrace.post(4, TID, string.Format("Host name {0}", hostNode.Name));
                    }
                }

                // When NeedSupportVm is false, every HostSystem in the whole topology is also
                // processed and added to allFilteredHosts, not just this cluster's deleted hosts.
                if (!NeedSupportVm()) {
                    var hosts = _topo.GetChildren(_topo.Root, TopologyNode.NodeTypeEnum.HostSystem, true);
                    foreach (TopologyNode hostNode in hosts) {
                        Hashtable vmConfig = new Hashtable();
                        Hashtable notActiveVmsConf = new Hashtable();
                        AddedMissedCountersToCluster(cluster, hostNode, out vmConfig, out notActiveVmsConf);
                        foreach (var a in notActiveVmsConf.Keys) {
                            // Not-active entries are written with the indexer, so a repeated key
                            // overwrites. Active entries use Add, which throws on a repeated key.
                            allNotActiveVmsConf[a] = notActiveVmsConf[a];
                        }
                        foreach (var a in vmConfig.Keys) {
                            allactiveVmsConf.Add(a, vmConfig[a]);
                        }
                        allFilteredHosts.Add(hostNode);

                        NTrace.post(4, TID, string.Format("Host name {0}", hostNode.Name));
                    }
                }

                // Runs even when no host matched; the callee then returns at once because the host
                // list is empty.
                CalculateMissedCountersForCluster(cluster, allactiveVmsConf, allFilteredHosts, allNotActiveVmsConf);
                if (!NeedSupportVm()) {
                    // Removal happens only after all enumeration of _deletedNodeList is done,
                    // since removing inside the loops above would break the foreach.
                    for (int index = 0; index < desiredHosts.Count; index++) {
                        _deletedNodeList.Remove(desiredHosts[index]);
                    }
                }
            } catch (ConnectionLostException) {
                // A lost connection records a retrieve error under the cluster name instead of
                // tracing. Every other failure is traced at level 1.
                _errorStorage.AddRetriveErrorObject(cluster.clusterName);
            } catch (Exception e) {
                NTrace.post(1, TID, "CheckForMissedHostsInCluster failed, " + e);
            }
        }

        /// <summary>
        /// For VMs in _deletedNodeList that run on host, adds their CPU usage in MHz to
        /// hostStats.cpuGuestUsedPct. The VM counter set from GetSpecMetric holds only
        /// cpu.usagemhz.average, so each matching row contributes its raw value.
        /// </summary>
        private void calculateVMDeltasIfVmUnSupportedOnHosts(TopologyNode host, VMwareStatsCollection newStats, VMwareHostStats hostStats) {
            if (_deletedNodeList.Count == 0) {
                return;
            }

            List<TopologyNode> desiredVms = new List<TopologyNode>();
            // A VM is matched by comparing its host property with host.Id.
            foreach (TopologyNode node in _deletedNodeList) {
                if (node.Type == TopologyNode.NodeTypeEnum.VirtualMachine
                    && string.Compare(node.GetProperty(Topology.Property.host), host.Id) == 0) {
                    desiredVms.Add(node);
                }
            }

            try {
                if (desiredVms.Count != 0) {
                    var hostMetricsẸsults = GetMetrics(Counters.counterGroup.vm, desiredVms);
                    getMorValue(host.Payload);
                    foreach (QueryResult result in hostMetricsẸsults.Values) {
                        int counterId = -1;
                        string instance = "";
                        long value = 0;

                        // Rows are read by position: counterId, instance and result share index i,
                        // up to instanceCount.
                        for (int i = 0; i < result.instanceCount; i++) {
                            counterId = result.counterId[i];
                            instance = result.instance[i];
                            value = result.result[i];

                            // The name is resolved in the host counter group even though the query
                            // used the VM group. A counter id with no host name leaves
                            // lorbetiaName null, which matches no case in the switch.
                            string lorbetiaName = _counters.lookupLorbetiaName(counterId, Counters.counterGroup.host);
                            if (lorbetiaName != null) {
                                lorbetiaName = _counters.getFieldName(lorbetiaName);
                                NTrace.post(4, TID,
                                    "lorbetiaName=" + lorbetiaName + " id=" + counterId + " instance=" + instance + " result=" + value);
                            }
                            switch (lorbetiaName) {
                                case "cpuUsageMhz":
                                    // AZURE-430 Add CPU Guests Cores Consumed Pct to Cyleno SAAS
                                    hostStats.cpuGuestUsedPct += value;
                                    break;
                            }
                        }
                    }
                }
            } catch (Exception e) {
                // Any failure records a parsing error for the host and is traced. hostStats keeps
                // whatever was summed before the failure.
                _errorStorage.AddParsingErrorObject(TopologyNode.NodeTypeEnum.HostSystem, host.Name);
                NTrace.post(1, TID, $"Exception occured while getting missed counters for clust.{Environment.NewLine}{e.Message}");
            }
        }

        /// <summary>
        /// Sums VM configuration and host performance counters into cluster. vCPU counts are added
        /// before any remote call, but memory, network, disk and CPU figures are added only when
        /// performance data came back for every host.
        /// </summary>
        private void CalculateMissedCountersForCluster(VMwareCluster cluster
            , Hashtable vmConfig, IList<TopologyNode> hosts, Hashtable notActiveVmsConf) {
            try {
                if (hosts.Count == 0) {
                    return;
                }

                long cachedMemory = 0;
                long zdevMemory = 0;
                long zdevSharedMemory = 0;
                long vmMemoryMaximum = 0;
                double memoryInMB = 0;
                long memoryUsedSum = 0;
                long vmNumCpuSum = 0;

                // vmNumCpuSum and vmMemoryMaximum are shared by both calls, so the second call
                // adds onto the first. Example: 8 vCPUs on active VMs and 4 on the rest add 8 to
                // totalvCpuPowerOnVm and 12 to vCpuCount. Only the consumed overhead from the
                // active call is kept.
                long consumedOverhardMemory = ProcessVmProperties(vmConfig, ref vmMemoryMaximum, ref vmNumCpuSum);
                cluster.totalvCpuPowerOnVm += vmNumCpuSum;

                ProcessVmProperties(notActiveVmsConf, ref vmMemoryMaximum, ref vmNumCpuSum);
                cluster.vCpuCount += vmNumCpuSum;

                var hostMetricsẸsults = GetMetrics(Counters.counterGroup.host, (List<TopologyNode>)hosts);

                // Fetches two summary values per host, in addition to the performance query above.
                Hashtable hostProperties = _client.getObjectProperties("Get hosts properties", buildMorList((List<TopologyNode>)hosts)
                    , new string[] { "summary.quickStats.overallMemoryUsage", "summary.hardware.memorySize" });
                foreach (Hashtable result in hostProperties.Values) {
                    foreach (DictionaryEntry property in result) {
                        switch (property.Key as string) {
                            case "summary.quickStats.overallMemoryUsage":
                                // overallMemoryUsage is multiplied by 1024 before summing: a host
                                // reporting 2048 adds 2,097,152.
                                memoryUsedSum += Convert.ToInt64(property.Value) * 1024;
                                break;
                            case "summary.hardware.memorySize":
                                // memorySize is divided by 1024 in long arithmetic before it
                                // reaches the double, so any remainder is dropped: 8,589,934,592
                                // adds 8,388,608.
                                memoryInMB += Convert.ToInt64(property.Value) / 1024;
                                break;
                        }
                        NTrace.post(4, TID, $"{property.Key} {property.Value}");
                    }
                }

                // If any host is missing from the performance results, no counters, memory
                // pressure or memory usage are written. The vCPU and VM totals added earlier stay
                // applied.
                if (hostMetricsẸsults.Count != hosts.Count) {
                    NTrace.post(3, TID, $"Cannot obtain performance data for excluded hosts in cluster '{cluster.clusterName}'");
                } else {
                    foreach (TopologyNode hostNode in hosts) {
                        string mor = getMorValue(hostNode.Payload);
                        // Results are keyed by the managed object reference value, the same key
                        // GetMetrics uses.
                        QueryResult hostMetrics = (QueryResult)hostMetricsẸsults[mor];

                        int counterId = -1;
                        string instance = "";
                        long value = 0;

                        for (int i = 0; i < hostMetrics.instanceCount; i++) {
                            counterId = hostMetrics.counterId[i];
                            instance = hostMetrics.instance[i];
                            value = hostMetrics.result[i];

                            string lorbetiaName = _counters.lookupLorbetiaName(counterId, Counters.counterGroup.host);
                            if (lorbetiaName != null) {
                                lorbetiaName = _counters.getFieldName(lorbetiaName);
                                NTrace.post(4, TID,
                                    "lorbetiaName=" + lorbetiaName + " id=" + counterId + " instance=" + instance + " result=" + value);
                            }

                            switch (lorbetiaName) {
                                case "memoryOverhd":
                                    zdevMemory += value;
                                    break;
                                case "memorySharedCommon":
                                    zdevSharedMemory += value;
                                    break;
                                case "memoryShared":
                                    cachedMemory += value;
                                    break;
                                case "receiveRate":
                                    cluster.kbRx += value;
                                    break;
                                case "transmitRate":
                                    cluster.kbTx += value;
                                    break;
                                case "diskWriteRate":
                                    cluster.kbWritten += value;
                                    break;
                                case "diskReadRate":
                                    cluster.kbRead += value;
                                    break;
                                case "cpuUsedPct":
                                    // cpu.usage.average is requested with instance *, which
                                    // returns per-CPU rows plus one aggregate row with an empty
                                    // instance. Only the aggregate row is added.
                                    if (instance != null && instance != "") {// count only total cpu usage.
                                        break;
                                    }
                                    cluster.cpuUsedPct += Math.Round(toPct(value), 2);
                                    break;
                                case "cpuUsageMhz":
                                    //do not update this to ignore instance, since we're now summing HostStat counters
                                    cluster.cpuUsageMHz += value;
                                    break;
                            }
                            NTrace.post(4, TID
                                , $"{lorbetiaName} {value}");
                        }
                    }

                    // Records how many hosts took part in the latest complete calculation.
                    _hostInCalculateMissedCount = hosts.Count;

                    // Example: a VM maximum of 4,000,000 plus 100,000 overhead, plus 50,000 shared
                    // common, minus 150,000 shared gives 4,000,000. Times 100 over a memoryInMB of
                    // 8,388,608 this gives 47.68. A negative result is clamped to 0.
                    double memoryPressureTotal = vmMemoryMaximum + zdevMemory + zdevSharedMemory - cachedMemory;
                    memoryPressureTotal *= 100;
                    memoryPressureTotal = memoryPressureTotal / memoryInMB;
                    if (memoryPressureTotal < 0) {
                        memoryPressureTotal = 0;
                    }
                    cluster.memoryPressure = Math.Round(memoryPressureTotal, 2);
                    cluster.memoryUsedMB = memoryUsedSum / 1024;

                    if (memoryInMB > 0) {
                        // Consumed overhead is scaled by 1024 to match memoryUsedSum. Example: a
                        // memoryUsedSum of 2,097,152 with no overhead and a memoryInMB of
                        // 8,388,608 gives 25. A zero total gives 0 instead of dividing.
                        cluster.memoryUsedPct = Math.Round((memoryUsedSum + consumedOverhardMemory * 1024) / memoryInMB * 100, 2);
                    } else {
                        cluster.memoryUsedPct = 0;
                    }
                    // These totals accumulate across calls: the rates summed into cluster above
                    // are added again onto the running totals.
                    cluster.totalNetUsageRate += cluster.kbRx + cluster.kbTx;
                    cluster.totalDiskUsageRate += cluster.kbRead + cluster.kbWritten;
                    NTrace.post(4, TID, $"cluster.cpuUsedPct {cluster.cpuUsedPct}");
                    NTrace.post(4, TID, $"cluster.cpuUsageMHz {cluster.cpuUsageMHz}");
                    NTrace.post(4, TID, $"cluster.memoryPressure {cluster.memoryPressure}");
                    NTrace.post(4, TID, $"cluster.memoryUsedPct {cluster.memoryUsedPct}");
                    NTrace.post(4, TID, $"cluster.memoryUsedMB {cluster.memoryUsedMB}");
                }
            } catch (ConnectionLostException e) {
                NTrace.post(1, TID, "CalculateMissedCountersForCluster failed, " + e);
                // A lost connection records one retrieve error that names all hosts,
                // comma-separated.
                _errorStorage.AddRetriveErrorObject(string.Join(", ", hosts.Select(hostNode => hostNode.Name)));
            } catch (Exception e) {
                NTrace.post(1, TID, "CalculateMissedCountersForCluster failed, " + e);
            }
        }

        /// <summary>
        /// Walks VM property tables and returns the summed consumedOverheadMemory. memoryMB is
        /// converted and added to vmMemoryMaximum for every entry, while vCPUs and overhead count
        /// only when config.template reads false, in any letter case.
        /// </summary>
        private long ProcessVmProperties(Hashtable vmConfig, ref long vmMemoryMaximum, ref long vmNumCpu) {
            long consumedOverhardMemory = 0;
            foreach (Hashtable info in vmConfig.Values) {
                var memoryMB = info["config.hardware.memoryMB"];
                var template = info["config.template"];
                var numCPU = info["config.hardware.numCPU"];
                var memOverheadMB = info["summary.quickStats.consumedOverheadMemory"];

                // Convert.ToInt64 of a missing value gives 0; a non-numeric one throws to the
                // caller.
                vmMemoryMaximum = vmMemoryMaximum + toKBfromMB(Convert.ToInt64(memoryMB));

                if (Convert.ToString(template).Equals("false", StringComparison.InvariantCultureIgnoreCase)) {
                    // TryParse leaves 0 on text it cannot parse, so bad vCPU or overhead values
                    // add nothing rather than failing.
                    long.TryParse(Convert.ToString(numCPU), out long parsedValue);
                    vmNumCpu += parsedValue;
                    long.TryParse(Convert.ToString(memOverheadMB), out parsedValue);
                    consumedOverhardMemory += parsedValue;
                }

                NTrace.post(4, TID, $"{"memoryMB"} {memoryMB}");
                NTrace.post(4, TID, $"{"template"} {template}");
                NTrace.post(4, TID, $"{"numCPU"} {numCPU}");
                NTrace.post(4, TID, $"{"consumedOverheadMemory"} {consumedOverhardMemory}");
            }
            return consumedOverhardMemory;
        }

        /// <summary>
        /// Counts this host's non-template VMs from _deletedNodeList into the cluster's active,
        /// shutdown, suspended and total fields, fetches their configuration, and returns the
        /// matched VMs. Active VMs get memory, vCPU, template and overhead properties; the rest get
        /// only vCPU and template.
        /// </summary>
        private List<TopologyNode> AddedMissedCountersToCluster(VMwareCluster cluster
            , TopologyNode hostNode, out Hashtable vmsConf, out Hashtable notActiveVmsConf) {
            vmsConf = new Hashtable();
            notActiveVmsConf = new Hashtable();
            List<TopologyNode> desiredVms = new List<TopologyNode>();
            List<TopologyNode> activeVmsList = new List<TopologyNode>();
            List<TopologyNode> notActiveVmsList = new List<TopologyNode>();
            // With no cluster, both out tables stay empty and an empty list is returned, so
            // nothing is counted.
            if (cluster == null) {
                return desiredVms;
            }
            foreach (TopologyNode node in _deletedNodeList) {
                // The template test ignores case, so a property reading TRUE also excludes the VM.
                if (node.Type == TopologyNode.NodeTypeEnum.VirtualMachine
                  && string.Compare(node.GetProperty(Topology.Property.host), hostNode.Id) == 0
                  && string.Compare(node.GetProperty(Topology.Property.isTemplate), "true", true) != 0) {
                    desiredVms.Add(node);
                    // A VM that is neither active, shut down nor suspended still counts toward
                    // vmTotal and goes on the not-active list.
                    if (isActive(node.GetProperty(Topology.Property.powerState))) {
                        cluster.vmActive++;
                        activeVmsList.Add(node);
                    } else {
                        notActiveVmsList.Add(node);
                        if (isShutdown(node.GetProperty(Topology.Property.powerState))) {
                            cluster.vmShutdown++;
                        }
                        if (isSuspended(node.GetProperty(Topology.Property.powerState))) {
                            cluster.vmSuspended++;
                        }
                    }
                    cluster.vmTotal++;
                }
            }

            try {
                if (activeVmsList.Count != 0) {
                    vmsConf = _client.getObjectProperties("Get vms properties", buildMorList(activeVmsList)
                        , new string[] { "config.hardware.memoryMB", "config.hardware.numCPU", "config.template", "summary.quickStats.consumedOverheadMemory" });
                }
                if (desiredVms.Count != 0) {
                     notActiveVmsConf = _client.getObjectProperties("Get vms properties", buildMorList(notActiveVmsList)
                        , new string[] { "config.hardware.numCPU", "config.template" });
                }
            } catch (Exception e) {
                // A failed query is only traced. Any table not yet assigned stays empty, and the
                // counts above remain applied.
                NTrace.post(1, TID,
                    $"Exception occured while getting missed counters for clust.{Environment.NewLine}{e.Message}");
            }

            return desiredVms;
        }

        /// <summary>
        /// Turns a fixed table of counter names into VimApi60.PerfMetricId entries for the host or
        /// vm group; any other group returns null. Counters the connected server lacks are skipped
        /// with a CT110 error, so the array can be shorter than the table.
        /// </summary>
        private VimApi60.PerfMetricId[] GetSpecMetric(Counters.counterGroup group) {
            ArrayList resultTempList = new ArrayList();
            string[,] source = null;
            string noun = "";

            switch (group) {
                case Counters.counterGroup.host:
                    // Each row holds a field name, the instance filter and the vSphere counter
                    // name; only the last two are read below. An empty instance asks for the
                    // aggregate value, and * asks for every instance.
                    string[,] sourceTmp = new string[,] {
                        { "HostStats.cpuUsageMhz", "", "cpu.usagemhz.average" },
                        { "HostStats.cpuUsedPct", "*", "cpu.usage.average" },
                        { "HostStats.memoryOverhd", "", "mem.overhead.average" },
                        { "HostStats.memoryShared", "", "mem.shared.average" },
                        { "HostStats.memorySharedCommon", "", "mem.sharedcommon.average" },
                        { "HostDiskStats.kbRead", "*", "disk.read.average" },
                        { "HostDiskStats.kbWritten", "*", "disk.write.average" },
                        { "HostDiskStats.totalReadLatency", "*", "disk.totalReadLatency.average" },
                        { "HostDiskStats.totalWriteLatency", "*", "disk.totalWriteLatency.average" },
                        { "HostNetStats.kbRx", "*", "net.received.average" },
                        { "HostNetStats.kbTx", "*", "net.transmitted.average" },
                        { "HostNetStats.packetsRx", "*", "net.packetsRx.summation" },
                        { "HostNetStats.packetsTx", "*", "net.packetsTx.summation" },
                    };
                    source = sourceTmp;
                    noun = "Host";
                    break;

                case Counters.counterGroup.vm:
                    string[,] sourceVM = new string[,] {
                        { "VMStats.cpuUsageMhz", "", "cpu.usagemhz.average" },
                    };
                    source = sourceVM;
                    noun = "VM";
                    break;

                default:
                    NTrace.post(1, TID, $"Invalid group for counters {group}");
                    break;
            };

            if (source == null) {
                return null;
            }

            // let's build an array to hold the metricIds to be queryied.
            int count = source.Length / 3;
            // A 2D array's Length counts all cells, so dividing by the three columns gives the row
            // count: 13 for hosts, 1 for VMs.
            for (int i = 0; i < count; i++) {
                string counter = source[i, 2];
                try {
                    //query the counter id.
                    int counterId = _counters.getCounterId(counter);
                    //build a counter.
                    VimApi60.PerfMetricId metricid = new VimApi60.PerfMetricId();
                    metricid.counterId = counterId;
                    metricid.instance = source[i, 1];
                    resultTempList.Add(metricid);
                } catch (System.Exception) {
                    //if not supported, let's just skip
                    NTrace.error("CT110", TID, "Unsupported " + noun + " counter '" + counter + "'");
                }
            }

            // ToArray with the element type gives a typed array. It is empty if every counter was
            // unsupported.
            return (VimApi60.PerfMetricId[])resultTempList.ToArray(typeof(VimApi60.PerfMetricId));
        }

        /// <summary>
        /// Queries performance data for objects in group and returns a Hashtable from each entity's
        /// reference value to its QueryResult. Returns null for an empty list, so callers check the
        /// count first.
        /// </summary>
        private Hashtable GetMetrics(Counters.counterGroup group, List<TopologyNode> objects) {
            if (objects.Count == 0) {
                return null;
            }
            // _useRealTime selects the REALTIME interval; otherwise FIVEMINUTE is used.
            int collectInterval = _useRealTime ? REALTIME : FIVEMINUTE;
            VimApi60.PerfEntityMetricBase[] resultTrue = _client.queryPerf(createQuerySpecs(collectInterval, buildMorList(objects), GetSpecMetric(group)), group.ToString());

            //Convert the array into a hashtable that is easier to handle.
            Hashtable result = new Hashtable();
            for (int i = 0; resultTrue != null && i < resultTrue.Length; i++) {
                // The i-th returned entity is given the name of the i-th requested node, pairing
                // them by position.
                result[resultTrue[i].entity.Value] = createQueryResult(i, resultTrue[i], group, objects[i].Name);
            }
            return result;
        }
    }//EsxPerfCollector.
}
