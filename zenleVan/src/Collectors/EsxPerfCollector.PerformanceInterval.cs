/*
 * Runs one performance collection interval against an ESX or vCenter target on a daemon thread.
 * startPerformanceInterval first shuts down tasks and the daemon left from the previous interval,
 * then starts performanceDaemon. The daemon connects if there is no client and calls
 * buildInventory, which refreshes the topology, node lists, property caches and metric query
 * results. It then walks each cluster index through getClusterName and getStatsForCluster, sends
 * each result to the engine, then sends a merged datastore/DVS collection and finally the
 * topology. prepareCollection may precompute a topology that buildInventory uses once. On failure,
 * the last topology is sent marked as connection lost, an error event is posted and the collector
 * stops and removes itself.
 */
#pragma warning disable S3168  // async methods should not return void
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using zenleVan.Collectors;
using ixtaNex;
using ixtaNex.Collectors;
using static ixtaNex.Event;
using ixtaNex.Listeners;
using ixtaNex.Utils;

namespace zenleVan.Collectors {
    /// <summary>
    /// EsxPerfCollector is used to collect data from an ESX host on a periodic basis using the
    /// API performance metrics.  See PerformanceDataProcessor
    /// </summary>
    public partial class EsxPerfCollector : Collector, SettingsListener, IDisposable, PropertyChangeIF {
        /// <summary>
        /// Builds the internal inventory representation of the remote collection target.
        /// </summary>
        public virtual void buildInventory() {
            NTrace.post(2, TID, "buildInventory begin [" + _t.hostname + "] Single-Thread");
            // section holds a letter naming the current step. The outer catch appends it to the
            // VP038 error, so a failure reported "@ C" happened in the host datastore metric
            // query.
            string section = "A";
            // The timer is stopped in the finally block, so it is closed on both success and
            // failure.
            int timer = Tally.startTimer("!buildInventory");

            try {
                // With no client, the method reconnects before any query. A connect failure is
                // rethrown unchanged and reaches the outer catch, which logs it with section "A".
                if (_client == null) {
                    NTrace.post(2, TID, "buildInventory: Unexpected reconnection needed");
                    try {
                        connectToServer();
                    } catch {
                        throw;
                    }
                }

                // The inventory is rebuilt only when there is no topology yet or the current one
                // is not flagged as connection lost. Otherwise the method only does its timing and
                // tracing.
                if ((_topo == null || !_topo.IsConnectionLost)) {
                    // A topology precomputed by prepareCollection is used once and then cleared.
                    // The next call therefore builds a fresh topology from the target's
                    // inclusions.
                    if (_prepareTopo != null) {
                        _topo = _prepareTopo;
                        _prepareTopo = null;
                    } else {
                        _topo = buildTopology(TargetManager.getInstance().getInclusions(_t));
                    }

                    // These lists are read by the later steps of this method. _clusterList is also
                    // what getClusterCount, getClusterName and getStatsForCluster index into.
                    _clusterList = getClusterList(_topo, true);
                    _hostList = _topo.GetChildren(_topo.Root, TopologyNode.NodeTypeEnum.HostSystem, true);
                    _vmList = _topo.GetChildren(_topo.Root, TopologyNode.NodeTypeEnum.VirtualMachine, true);
                    _dvsList = _topo.GetChildren(_topo.Root, TopologyNode.NodeTypeEnum.VmwareDistributedVirtualSwitch, true);

                    // Registry settings are re-read on every rebuild. The default HBA list
                    // "vmhba,vhba" splits into the two prefixes "vmhba" and "vhba", and the
                    // default datastore scan interval is 288.
                    _monitorDatastoresForDirectHostCollectorFlag = RegistryAccess.getInstance().getBoolean("Collector/GlobalSettings", "MonitorDatastoresForDirectHost", false);
                    _esxHbaDeviceNames = RegistryAccess.getInstance().getString("Collector/GlobalSettings", "ESXHBADeviceNames", "vmhba,vhba").Split(',').ToList();
                    // Every per-interval collection is reset here, before the datastore, VM and
                    // host queries below fill them again, so results from the previous interval
                    // cannot leak in.
                    RealeseGlobalCollectorsVariable();
                    _datastoreScanInterval = RegistryAccess.getInstance().getInt("Collector/GlobalSettings", "DatastoreScanInterval", 288);
                    // The sensor collector is created once per collector and reused across
                    // rebuilds. Only its registry flags are refreshed each time.
                    if (_isMetrics) {
                        if (_sensorsCollector == null) {
                            _sensorsCollector = new EsxSensCollector(_client, this);
                        }
                        _sensorsCollector.SetregFlags();
                    }

                    try {
                        // Query datastores
                        section = "B";
                        // Datastores are retrieved before the host datastore metrics are queried.
                        // Any failure in either step is logged as VP300 and rethrown.
                        retrieveDatastores();

                        section = "C";
                        _hostDatastoreQueryResults = queryMetrics(_hostList, Counters.counterGroup.datastore);
                    } catch (Exception e) {
                        NTrace.error("VP300", TID, _t, "gathering datastore failed, " + NTrace.getMessage(e));
                        throw;
                    }

                    // Cached per-host metric state is dropped for hosts no longer in the topology.
                    // The ids are first copied into a list because removing entries from a
                    // Hashtable while enumerating its keys would throw.
                    IEnumerable<string> hl = _hostMetricsState.Keys.Cast<string>();
                    IList<string> toRemove = hl.Where(nodeId => _topo.GetNode(nodeId) == null).ToList();

                    foreach (string id in toRemove) {
                        _hostMetricsState.Remove(id);
                    }

                    section = "E";
                    try {
                        // VM properties are fetched only when the VM cache is not already filled.
                        // A target with zero VMs is traced and skipped rather than queried.
                        if (!haveProperties(PropertyCaches.vm)) {
                            if (_vmList.Count == 0) {
                                NTrace.post(2, TID, "No VMs detected on target " + _t.hostname + ", skipping VM properties");
                            } else {
                                retrieveVmProperties(_vmList);
                            }
                        }
                    } catch (Exception ex) {
                        NTrace.error("VP031", TID, _t, "buildInventory: Retrieve VM properties failed, " + NTrace.getMessage(ex));
                        throw ex;
                    }

                    // Stop checks sit between stages so a stop request aborts the rebuild early.
                    // The thrown message carries a number naming the checkpoint, and
                    // performanceDaemon only traces "Interrupted" when _stopping is set.
                    if (_stopping) {
                        throw new Exception("buildInventory: 31 - Stopping");
                    }

                    // if there are any running VM's we need to get their guest ids and perform the vm query
                    section = "F";
                    // Guest ids are reset to an empty table on every rebuild.
                    _guestIds = new Hashtable();
                    if (_vmList.Count > 0) {
                        // Only the VMs returned by getActiveVMs are queried. If the query fails,
                        // _vmQueryResults is replaced with an empty table before the rethrow, so
                        // no partial or previous results remain.
                        List<TopologyNode> activeVM = getActiveVMs(_vmList);
                        if (activeVM.Count > 0) {
                            try {
                                _vmQueryResults = queryMetrics(activeVM, Counters.counterGroup.vm);
                            } catch (Exception ex) {
                                NTrace.error("VP032", TID, _t, "buildInventory: Query VM metrics failed, " + NTrace.getMessage(ex));
                                _vmQueryResults = new Hashtable();
                                throw ex;
                            }

                            if (_stopping) {
                                throw new Exception("buildInventory: 32 - Stopping");
                            }
                        }
                    }

                    try {
                        section = "G";
                        if (!haveProperties(PropertyCaches.cluster)) {
                            // Cluster properties use the list built with the false flag, which can
                            // differ from _clusterList built above with true.
                            List<TopologyNode> cl = getClusterList(_topo, false);

                            if (cl.Count > 0) {
                                retrieveClusterProperties(cl);
                            }
                        }
                    } catch (Exception ex) {
                        NTrace.error("VP032", TID, _t, "buildInventory: Retrieve cluster properties failed, " + NTrace.getMessage(ex));
                        throw;
                    }

                    try {
                        section = "H";
                        if (!haveProperties(PropertyCaches.pool)) {
                            List<TopologyNode> pools = _topo.GetChildren(_topo.Root, TopologyNode.NodeTypeEnum.ResourcePool, false);
                            // When the API version enum value is 3 or higher, VirtualApp nodes are
                            // handled together with resource pools.
                            if ((int)getVersionApi() >= 3) {
                                pools.AddRange(_topo.GetChildren(_topo.Root, TopologyNode.NodeTypeEnum.VirtualApp, false));
                            }
                            if (pools.Count > 0) {
                                retrievePoolProperties(pools);
                            } else {
                                NTrace.post(3, TID, "pools.count = 0, target=" + _t.hostname);
                            }
                        }
                    } catch (Exception ex) {
                        NTrace.error("VP033", TID, _t, "buildInventory: Retrieve Pool properties failed, " + NTrace.getMessage(ex));
                        throw;
                    }

                    if (_stopping) {
                        throw new Exception("buildInventory: 33 - Stopping");
                    }

                    try {
                        section = "I";
                        // Host properties are fetched only when the host cache is empty. Sensor
                        // retrieval runs at the same time on its own task.
                        if (haveProperties(PropertyCaches.host)) {
                            NTrace.post(3, TID, "buildInventory: Have hostProperties for " + _t.hostname);
                        } else {
                            try {
                                // _sensorsCollector is checked when the task runs, not when it is
                                // created. Exceptions thrown by RetrieveSensors inside the task
                                // are not caught by the surrounding try, which only covers
                                // creating and starting the task.
                                Action booySensor = () => {
                                    if (_sensorsCollector != null)
                                        _sensorsCollector.RetrieveSensors(_hostList);
                                };
                                Task sensorThread = new Task(booySensor);
                                sensorThread.Start();
                            } catch (Exception ex2) {
                                NTrace.post(1, TID, "RetrieveSensors failed, " + ex2.Message);
                            }
                            // retrieveHostProperties runs on this thread while the sensor task may
                            // still be running.
                            retrieveHostProperties(_hostList);
                        }
                    } catch (Exception ex) {
                        NTrace.error("VP035", TID, _t, "buildInventory: Retreive host properties failed, " + NTrace.getMessage(ex));
                        
                        // On a host property failure, the datastore-to-host and LUN-to-datastore
                        // maps are emptied before the rethrow, so later readers see no half-filled
                        // data.
                        _datastoresHost = new Hashtable();
                        _lunToDatastore = new Dictionary<string, object[]>();
                        throw;
                    }

                    if (_stopping) {
                        throw new Exception("buildInventory: 35 - Stopping");
                    }

                    try {
                        section = "J";
                        // Host metrics are queried after host properties are in place. On failure
                        // the results table is emptied before rethrowing.
                        _hostQueryResults = queryMetrics(_hostList, Counters.counterGroup.host);
                    } catch (Exception ex) {
                        NTrace.error("VP036", TID, _t, "buildInventory: Retrieve host metrics failed, " + NTrace.getMessage(ex));
                        _hostQueryResults = new Hashtable();
                        throw;
                    }

                    try {
                        // DVS properties are retrieved last. Their failure is logged with the full
                        // exception text and rethrown.
                        retrieveDVSProperties();
                    } catch (Exception ex) {
                        NTrace.error("VP035", TID, _t, "buildInventory: Retreive DVS properties failed, " + ex.ToString());
                        throw;
                    }

                    if (_stopping) {
                        throw new Exception("buildInventory: 36 - Stopping");
                    }
                }
            } catch (Exception ex) {
                // Every failure ends here with the last section reached, then propagates to the
                // caller, which may be performanceDaemon's retry logic or getClusterCount.
                NTrace.error("VP038", TID, _t, "buildInventory failed @ " + section + ", " + NTrace.getMessage(ex));
                throw ex;
            } finally {
                // Runs on every exit, so the timer and the end trace are recorded even when a
                // stage throws.
                Tally.stopTimer(timer);
                NTrace.post(2, TID, "buildInventory end [" + _t.hostname + "] Single-Thread");
            }
        }

        /// <summary>
        /// Assigns a new empty instance to each per-interval collection, refreshes the licensed
        /// host list and the recommended vCPU-per-core setting (default 10), and clears stored
        /// errors. Callers must run it before the inventory queries that refill these collections.
        /// </summary>
        protected void RealeseGlobalCollectorsVariable() {
            _licensedHosts = TargetManager.getInstance().getLicensedHosts(_t.hostname);
            _vsan = new Dictionary<string, object>();
            _vmQueryResults = new Hashtable();
            _hostQueryResults = new Hashtable();
            _datastoresHost = new Hashtable();
            _hostDatastoreQueryResults = new Hashtable();
            _datastoresHostNames = new Hashtable();
            _datastoresCluster = new Hashtable();
            _storagePodUncommitted = new Dictionary<string, long>();
            _deletedDatastoreList = new List<TopologyNode>();
            _switchUuid_Name = new Dictionary<string, string>();
            _dvPGroupBindUplink = new Dictionary<string, ArrayList>();
            _controllerNameDatastore = new Dictionary<string, string>();
            _vmNameDatastore = new Dictionary<string, List<string>>();
            _hostDatastore = new Hashtable();
            // Errors stored during the previous inventory are cleared before new ones can be
            // recorded in this one.
            _errorStorage.ClearAllErrors();
            _recommendedvCPUPerCore = RegistryAccess.getInstance().getInt("Collector/GlobalSettings", "RecommendedvCPUPerCore", 10);
            _hostVSwitchNameKey = new Dictionary<string, Dictionary<string, string>>();
        }

        /// <summary>
        /// Prepares the collection of performance statistics from a collection target.
        /// Note that this method is called before startPerformanceInterval().
        /// It is only called when type=1 (datacenter) or type=2 (clusters)
        /// </summary>
        /// <param name="included">A hashtable containing the IDs of the object(s) to monitor
        /// on this collection period.  Depending on the cycle, these objects may have changed.
        /// This should be used to discover the collection properties ahead of the performance
        /// collection interval to save time.</param>
        public override void prepareCollection(Hashtable included) {
            // Builds a topology from the given inclusion set ahead of the interval and stores it
            // in _prepareTopo, where buildInventory will pick it up once.
            NTrace.post(3, TID, "Begin prepareCollection [" + _t.hostname + "]");
            // The timer is stopped on both the early-return path and the normal path, but not when
            // a stop request throws.
            int timer = Tally.startTimer("!prepareCollection");

            // If this was called, then the entire cluster or datacenter (depending on the type and component) are included in
            // the inclusion list.  This could take a while if doing a big datacenter - could have a prepare for a cluster and another
            // for datacenter at the same time.
            _topoSent = false;
            // If connecting fails, the last sent topology becomes the prepared one and the method
            // returns without throwing. When _lastTopo is null, _prepareTopo stays null and
            // buildInventory builds its own topology later.
            if (_client == null) {
                try {
                    connectToServer();
                } catch (Exception ex) {
                    NTrace.post(1, TID, "prepareCollection: connect failed, " + NTrace.getMessage(ex));
                    _prepareTopo = _lastTopo;
                    if (_lastTopo == null) {
                        NTrace.error(TID, TID, _t, "There is no topology previously obtained for this target");
                    }
                    Tally.stopTimer(timer);
                    NTrace.post(3, TID, "End prepareCollection [" + _t.hostname + "]");
                    return;
                }
            }

            // The stop check comes after connecting, so a stop request still aborts before the
            // potentially long topology build.
            if (_stopping) {
                throw new Exception("prepareCollection: Stop detected");
            }

            // This can take long for a whole datacenter, which is why it runs before the interval
            // starts.
            _prepareTopo = buildTopology(included);

            // Now disconnect
            disconnectFromServer("prepareCollection", null);
            Tally.stopTimer(timer);
            NTrace.post(3, TID, "End prepareCollection [" + _t.hostname + "]");
        }

        /// <summary>
        /// Starts the performance collection interval.
        /// Any collection threads and the performance daemon left over from a previous interval are
        /// stopped first, then a new daemon thread is started which does the collection.
        /// </summary>
        /// <param name="engine">the CollectorEngine to tell when the collection is successfully over with via its
        /// processPerformanceData().  When an error occurs, the collector needs to notify FrontEndReceiver of the
        /// error and make sure data collection finishes.
        /// </param>
        public override void startPerformanceInterval(PerformanceDataProcessor engine) {
            // If _daemon is not null it means there are not completed previous intervals.
            if (_daemon != null) {
                // Each task from the previous interval that is still running is asked to cancel
                // through the value mapped to it. A failure for one task is traced and the loop
                // goes on with the others.
                lock (collectionThreads) {
                    foreach (Task ct in collectionThreads.Keys) {
                        if (ct.Status == TaskStatus.Running) {
                            try {
                                NTrace.post(2, TID, String.Format("One of collection threads (ThreadId = {0}) from previous  interval is still running (ThreadState = {1})." + Environment.NewLine +
                                    "Now closing it explicitly to avoid following hangs.", ct.Id, ct.Status));
                                collectionThreads[ct].Cancel();
                            } catch (Exception ex) {
                                NTrace.post(1, TID, ex.ToString());
                            }
                        }
                    } // end foreach
                }

                // Looks up the mutex the previous daemon registered under its managed thread id.
                // The lookup runs under the dictionary's monitor because the daemon removes its
                // entry in its own finally block.
                Mutex daemonMutex = null;
                bool gotLock = false;
                try {
                    Monitor.Enter(performanceDaemonMutexList, ref gotLock);
                    if (_daemon != null && performanceDaemonMutexList.ContainsKey(_daemon.ManagedThreadId)) {
                        daemonMutex = performanceDaemonMutexList[_daemon.ManagedThreadId];
                    }
                } finally {
                    if (gotLock) {
                        Monitor.Exit(performanceDaemonMutexList);
                    }
                }

                // The daemon creates its mutex already owned and releases it only in its finally
                // block, so WaitOne succeeds once that daemon has finished. The wait is capped at
                // 10000 ms. An exception from WaitOne, such as the one raised for an abandoned
                // mutex, is treated like a timeout.
                if (daemonMutex != null) {
                    bool hasLock;
                    try {
                        NTrace.post(3, TID, "Now waiting for 10 seconds for performanceDaemon thread to complete.");
                        hasLock = daemonMutex.WaitOne(10000); // wait for 10 sec
                    } catch (Exception e) {
                        NTrace.post(1, TID, e.ToString());
                        hasLock = false;
                    }

                    try {
                        // After a timeout, the old daemon is interrupted, given 2000 ms to join,
                        // then aborted. Any exception from these steps is only traced.
                        if (!hasLock) {
                            NTrace.post(2, TID, String.Format("Waiting has been aborted because of timeout. performanceDaemon thread (ThreadId = {0}) from previous  interval is still running." + Environment.NewLine +
                                "Now closing it explicitly to avoid following hangs.", _daemon.ManagedThreadId));
                            _daemon.Interrupt();
                            // _daemon is re-checked before each step because the daemon's finally
                            // block sets it to null on its own thread, possibly in between.
                            if (_daemon != null)
                                _daemon.Join(2000);
                            if (_daemon != null)
                                _daemon.Abort();

                        }
                    } catch (Exception e) {
                        NTrace.post(1, TID, e.ToString());
                    }
                }
            }
            // The previous daemon reference and its task list are discarded whether or not the old
            // daemon ended cleanly.
            _daemon = null;
            lock (collectionThreads) {
                collectionThreads.Clear();
            }

            try {
                NTrace.post(3, TID, "startPerformanceInterval: Begin [" + _t.hostname + "]");
                if (_stopping)
                    throw new Exception("This collector was previously stopped");

                // _processTarget times the whole interval. It is stopped in the daemon's finally
                // block, or in the catch below when the start itself fails.
                _processTarget = Tally.startTimer("!processTarget");

                invalidateInventory();

                // _engine is assigned before the thread starts because the daemon reports every
                // result through it.
                _engine = engine;
                _daemon = new Thread(new ThreadStart(performanceDaemon));
                _daemon.Name = "PerformanceDaemon: " + _t.hostname;
                _daemon.Start();
            } catch (Exception e) {
                Tally.stopTimer(_processTarget);
                if (!_stopping) {
                    NTrace.error("VP030", TID, _t, "startPerformanceInterval failed, " + NTrace.getMessage(e) + ", \r\n" + e.StackTrace);
                    // Make sure the engine knows this collector will never return processPerformanceData
                    if (_lastTopo != null && !_topoSent) {
                        _topoSent = true;
                        _engine.processPerformanceData(_lastTopo);
                    }
                    disconnectFromServer("startPerformanceInterval", null);
                    PostPerfDaemonError(new Exception("Failed to collect performance data"), "*NotKnownYet*");
                    throw e;
                }
            }
        }

        private void performanceDaemon() {
            // Registers a mutex owned by this thread under its id. startPerformanceInterval waits
            // on it, and the finally block below releases and removes it.
            performanceDaemonMutexList.Add(Thread.CurrentThread.ManagedThreadId, new Mutex(true));

            // Error events raised before the first cluster is reached carry this placeholder name.
            // It is replaced by each cluster's name as the loop advances.
            string clusterName = "*NotKnownYet*";
            // Counts hosts that are not responding during this interval. The value is recorded as
            // a watermark near the end of the daemon.
            _notResponding = 0;

            try {
                NTrace.post(3, TID, "performanceDaemon: Begin, target: " + _t.hostname);
                // When connecting fails, the daemon keeps a usable topology: the current one if it
                // has nodes, else the last sent one, else a new empty one. It marks that topology
                // as connection lost and rethrows, so the generic catch sends it through
                // ProcessTopology.
                if (_client == null) {
                    try {
                        connectToServer();
                        if (_topo != null)
                            _topo.IsConnectionLost = false;
                    } catch (Exception ex1) {
                        _topoSent = false;
                        if (_topo == null || _topo.NodeTable.Count == 0) {
                            if (_lastTopo != null) {
                                _topo = _lastTopo;
                            } else {
                                _topo = new Topology();
                            }
                        }
                        _topo.IsConnectionLost = true;
                        NTrace.post(1, TID, string.Format("Exception while trying to connect {0}", NTrace.getMessage(ex1)));
                        _topoSent = false;
                        throw;
                    }
                }
                // Collection proceeds only while the topology is not marked as connection lost.
                // buildInventory can leave a lost topology in place without rebuilding it.
                if (_topo == null || !_topo.IsConnectionLost) {
                    try {
                        buildInventory();
                    } catch (Exception e) {
                        // One retry is made for these two messages. _prepareTopo is cleared so the
                        // retry rediscovers the full topology instead of reusing a prepared one. A
                        // second failure propagates to the catch blocks below.
                        if (e.Message.IndexOf("no longer exists or has never existed") >= 0 || e.Message.IndexOf("Object reference not set to an instance of an object") >= 0) {
                            // The instanceUUID may have just been refreshed, retry buildInventory one more time
                            Tally.addToCounter("buildInventory Retries", 1);
                            _prepareTopo = null; // Force full discovery
                            invalidateInventory();
                            NTrace.post(2, TID, "performanceDaemon: trying buildInventory once again, target=" + _t.hostname);
                            buildInventory();
                            NTrace.post(2, TID, "performanceDaemon: buildInventory retry successful, target=" + _t.hostname);
                        } else {
                            throw e;
                        }
                    }

                    if (_topo == null || !_topo.IsConnectionLost) {
                        // The instance dictionary is cleared at the start of each interval only
                        // for the VMAPI25 API version.
                        if (getVersionApi() == VcVersion.VMAPI25) {
                            _instanceDictionary.Clear();
                        }

                        // The swap-in, swap-out and host swap-rate tables are cleared at the start
                        // of every interval.
                        if (_oldSwapin != null) {
                            _oldSwapin.Clear();
                        }

                        if (_oldSwapout != null) {
                            _oldSwapout.Clear();
                        }

                        if (_oldSwapRateHost != null) {
                            _oldSwapRateHost.Clear();
                        }


                        // Accumulates the datastore and disk tables of all clusters. Each
                        // cluster's tables are shallow-cloned and merged, and when two clusters
                        // share a key the later cluster's value wins; for example, "ds1" from
                        // cluster 1 replaces "ds1" from cluster 0.
                        VMwareStatsCollection dvswitchHash = new VMwareStatsCollection();
                        for (int n = 0; n < getClusterCount(); n++) {
                            VMwareStatsCollection bigStats = new VMwareStatsCollection();

                            clusterName = getClusterName(n); // collection target on standalone hosts always have an empty cluster name.
                            // The stats for each cluster come from getStatsForCluster, then pass
                            // through the security profile strategy before being merged or sent.
                            bigStats = getStatsForCluster(n, null);
                            bigStats = _esxSecurityProfileStrategy.PerseData(bigStats, _topo);

                            dvswitchHash.hostDSS = MergeHashtable(dvswitchHash.hostDSS, (Hashtable)bigStats.hostDSS.Clone());
                            dvswitchHash.hostDisks = MergeHashtable(dvswitchHash.hostDisks, (Hashtable)bigStats.hostDisks.Clone());
                            dvswitchHash.hostDSCluster = MergeHashtable(dvswitchHash.hostDSCluster, (Hashtable)bigStats.hostDSCluster.Clone());
                            dvswitchHash.datastoreHostStats = MergeHashtable(dvswitchHash.datastoreHostStats, (Hashtable)bigStats.datastoreHostStats.Clone());

                            // When both datastore monitoring and the direct-host flag are on, host
                            // disks are removed from each cluster's stats after the merge. They
                            // then reach the engine only once, inside dvswitchHash.
                            if (_datastoreMonitor && _monitorDatastoresForDirectHostCollectorFlag) {
                                bigStats.hostDisks = new Hashtable();
                            }

                            // Put data about this cluster back to the collector Engine.
                            bigStats.sensorStats = _sensorsCollector != null ? _sensorsCollector.SensorsQuery : null;
                            if (_isMetrics) {
                                _engine.processPerformanceData(bigStats);
                            }
                            bigStats = null;
                        }

                        // The merged collection is sent after all clusters, with datastorePublish
                        // set. Without datastore monitoring, nothing is sent and DVS nodes are
                        // removed from the topology instead.
                        if (_datastoreMonitor) {
                            gatherDVSStats();

                            if (_monitorDatastoresForDirectHostCollectorFlag) {
                                dvswitchHash = getDatastoreStats(dvswitchHash);
                            }

                            dvswitchHash.datastorePublish = true;
                            if (_isMetrics) {
                                _engine.processPerformanceData(dvswitchHash);
                            }
                            dvswitchHash = null;
                        } else {
                            _topo.RemoveNodeByType(TopologyNode.NodeTypeEnum.VmwareDistributedVirtualSwitch);
                        }

                        // Without the direct-host flag, datastore and host disk nodes are removed
                        // from the topology before it is sent.
                        if (!_monitorDatastoresForDirectHostCollectorFlag) {
                            _topo.RemoveNodeByType(TopologyNode.NodeTypeEnum.Datastore);
                            _topo.RemoveNodeByType(TopologyNode.NodeTypeEnum.HostDisk);
                        }
                        // For directly connected ESX targets, resource pool nodes are filtered out
                        // of the topology and every VM loses its resourcePoolId property.
                        if (CheckDirectConnection() && _topo != null) {
                            CollectorEngine.RecursiveFilteredTopology(_topo, _topo.Root, TopologyNode.NodeTypeEnum.ResourcePool);
                            List<TopologyNode> lstOfVm = _topo.GetChildren(_topo.Root, TopologyNode.NodeTypeEnum.VirtualMachine, true);
                            foreach (TopologyNode vm in lstOfVm) {
                                vm.RemoveProperty(Topology.Property.resourcePoolId);
                            }
                        }


                        _intervalCounter = _intervalCounter + 1 > Int32.MaxValue ? 0 : _intervalCounter + 1;
                        // Update the collector FrontEnd with the new state of the world
                        Topology topo = null;
                        // A failure in getTopology is ignored. _lastTopo then keeps the previous
                        // topology and nothing is sent to the engine for this interval.
                        try {
                            topo = getTopology();
                            NTrace.post(2, TID, "Hash topo= " + topo.GetHashCode().ToString() + " : " + _t.hostname);
                        } catch (Exception) {
                            // We ignore the exception here because the previous topology should be used to keep track of the topology state for the next interval adjustments.
                        }

                        if (topo != null) {
                            // _topoSent stops ProcessTopology from sending a second topology for
                            // this interval.
                            _lastTopo = topo;
                            _topoSent = true;

                            _engine.processPerformanceData(topo);
                        }
                        // Records the count in _notResponding, which was reset to 0 at the start
                        // of this daemon.
                        Tally.waterMark("hostsNotResponding", _notResponding);

                        // A resolve event is posted only when PostErrorEvents returns false and a
                        // topology not marked as connection lost was obtained.
                        if (!_errorStorage.PostErrorEvents()) {
                            if (topo != null && !topo.IsConnectionLost) {
                                // Ok, we are here, the errors that have been stored and posted thus far have been cleared,
                                // we can post our resolved event now
                                _errorStorage.PostResolveEvent();
                            }
                        }

                        // Check for need to refresh the connection
                        DateTime sessionTime = DateTimeUtil.Now();
                        // Forces a periodic reconnect. Once the current time passes _connectLimit,
                        // the limit moves _refreshConnect minutes ahead and the connection is
                        // closed, so the next interval reconnects. With _refreshConnect set to 30,
                        // the next forced disconnect happens on the first interval that ends more
                        // than 30 minutes later.
                        if (sessionTime > _connectLimit) {
                            _connectLimit = sessionTime.AddMinutes(_refreshConnect);

                            disconnectFromServer("performanceDaemon", null);
                        }

                        NTrace.post(3, TID, "performanceDaemon: Ended, target: " + _t.hostname);
                    }
                }
            } catch (ConnectionLostException e) {
                if (_stopping) {
                    NTrace.post(3, TID, "performanceDaemon: Interrupted");
                } else {
                    ProcessTopology();

                    _stopping = true;
                    RemoveCollector();

                    disconnectFromServer("performanceDaemon", e);
                }
            } catch (Exception e) {
                // Any other failure is logged as VP050 and reported to the engine and front end
                // before the collector stops and removes itself. During a stop, only a trace is
                // written.
                if (_stopping) {
                    NTrace.post(3, TID, "performanceDaemon: Interrupted");
                } else {
                    NTrace.error("VP050", TID, _t, "performanceDaemon " + NTrace.getMessage(e) + ",\r\n" + e.StackTrace);

                    ProcessTopology();
                    PostPerfDaemonError(e, clusterName);

                    _stopping = true;
                    RemoveCollector();
                    disconnectFromServer("performanceDaemon", null);
                }
            } finally {
                // _daemon is cleared so the next startPerformanceInterval skips waiting. The mutex
                // is released on this same thread, which owns it, and removed from the dictionary
                // under its monitor.
                Tally.stopTimer(_processTarget);
                _daemon = null;

                bool gotLock = false;
                try {
                    Monitor.Enter(performanceDaemonMutexList, ref gotLock);
                    performanceDaemonMutexList[Thread.CurrentThread.ManagedThreadId].ReleaseMutex();
                    performanceDaemonMutexList.Remove(Thread.CurrentThread.ManagedThreadId);
                } finally {
                    if (gotLock) {
                        Monitor.Exit(performanceDaemonMutexList);
                    }
                }
            }

        }

        private bool CheckDirectConnection() {
            // Exact, case-sensitive comparison against nine target type ids. Any other id,
            // including one with different casing, is treated as not directly connected.
            return this._t.typeId == "ESX:api2" ||
                this._t.typeId == "ESX:api25" ||
                this._t.typeId == "ESXi:api25" ||
                this._t.typeId == "ESX:api4" ||
                this._t.typeId == "ESXi:api4" ||
                this._t.typeId == "ESX:api5" ||
                this._t.typeId == "ESXi:api5" ||
                this._t.typeId == "ESXi:api6" ||
                this._t.typeId == "ESXi:api7";
        }

        /// <summary>
        /// Merge two hash tables, second to the first...
        /// </summary>
        /// <param name="fHash"></param>
        /// <param name="sHash"></param>
        private Hashtable MergeHashtable(Hashtable fHash, Hashtable sHash) {
            // Copies every entry of sHash into fHash, overwriting equal keys, and returns the same
            // fHash instance. Keys are cast to string, so a non-string key throws
            // InvalidCastException.
            foreach (string key in sHash.Keys) {
                fHash[key] = sHash[key];
            }
            return fHash;
        }

        public Flavor SetEvtFlavorForTarget(string current) {
            //when service start, all target in stop status
            string former = TargetManager.getInstance().setStatus(_t.hostname, current, FullTarget.statusType.m);
            Flavor evtFlavor = (former == null || former != current) ? Flavor.downFirst : Flavor.downAnother;
            return evtFlavor;
        }

        /// <summary>
        /// PostPerfDaemonError posts a vCenter error event.
        /// This method is used when errors "escape" in availibility to post them where needed.
        /// e is the exception that is the reason for the event
        /// clusterName is currently the cluster that we were working on. If a collector/target is set to the default
        /// cluster, the there is not cluster associated with such.
        /// </summary>
        /// <param name="e"></param>
        /// <param name="clusterName"></param>
        private void PostPerfDaemonError(Exception e, string clusterName) {
            CollectorEvent evt;

            // The event always carries code VP050 and the target hostname, with the exception
            // message as its text.
            evt = new CollectorEvent("VP050", _t.hostname, "", "", _t.hostname, e.Message);
            evt.VCName = _t.hostname;
            // Marks the target status as "red". The returned flavor is not used, and the event is
            // sent with Flavor.normal.
            SetEvtFlavorForTarget("red");
            _frontEnd.internalEventCollector(evt, Flavor.normal);
        }

        /// <summary>
        /// Called to request that the calling instance of the collector engine remove this collector from
        /// the list of active collectors.
        /// </summary>
        private void RemoveCollector() {
            // Without an engine reference, the removal is skipped and only traced.
            if (_engine == null) {
                NTrace.post(2, TID, "performanceDaemon: no engine reference");
                return;
            }
            CollectorsPrepareTask.Instance.RemoveMetricCollector(this);
        }

        /// <summary>
        /// Processes a Topology.  Called by the daemon thread. Sends the last
        /// host or cluster topology retrieved, marked as connection lost.
        /// </summary>
        private void ProcessTopology() {
            // Sends at most one topology per interval, guarded by _topoSent. It picks the same
            // fallback as the daemon's connect failure, marks the result as connection lost, and
            // sends an empty topology if getTopology throws.
            if (!_topoSent) {
                Topology _cTopo = null;
                try {
                    if (_topo == null || _topo.NodeTable.Count == 0) {
                        if (_lastTopo != null) {
                            _topo = _lastTopo;
                        } else {
                            _topo = new Topology();
                        }
                    }
                    _cTopo = getTopology();
                } catch (Exception) {
                    _cTopo = new Topology();
                }
                _cTopo.IsConnectionLost = true;
                _engine.processPerformanceData(_cTopo);
                _topoSent = true;
            }
        }

        private VMwareStatsCollection getDatastoreStats(VMwareStatsCollection newStats) {
            // gatherDatastoreStats may return a different object. The host metric and cluster
            // steps then fill that returned object, and it is what the caller receives.
            newStats = gatherDatastoreStats(_t.hostname, newStats);
            gatherDatastoreHostMetrics(newStats);
            gatherDatastoresClusterStats(newStats);

            return newStats;
        }

        /// <summary>
        /// Called by the caller of the collector to discover how many clusters are on this ESX host/VI2 cluster.
        /// Since collectors can be used in an unknown order, always create a new connection and build the topology if we
        /// don't already have one.
        /// </summary>
        /// <returns>the number of clusters on the given host</returns>
        public override int getClusterCount() {
            NTrace.post(3, TID, "Begin getClusterCount [" + _t.hostname + "]");
            int timer = Tally.startTimer("!getClusterCount");
            // The timer is stopped before the stop exception is thrown.
            if (_stopping) {
                Tally.stopTimer(timer);
                throw new Exception("getClusterCount() Stop detected");
            }
            // The inventory is built lazily. Only a null _clusterList triggers connecting,
            // invalidating and rebuilding, while an existing list, even an empty one, is returned
            // as is.
            if (_clusterList == null) {
                if (_client == null) {
                    connectToServer();
                }

                invalidateInventory();
                buildInventory();
            }

            NTrace.post(3, TID, "End getClusterCount [" + _t.hostname + "], count=" + _clusterList.Count);
            return _clusterList.Count;
        }

        /// <summary>
        /// Returns the name a cluster (for ESX only returns the hostname"
        /// which can then be used in getStatsForCluster()
        /// </summary>
        /// <param name="n">>0 a valid cluster index, previously found by calling getClusterCount</param>
        /// <returns></returns>
        public override string getClusterName(int n) {
            // Only the upper bound is checked. A negative index reaches the list indexer, which
            // throws ArgumentOutOfRangeException.
            if (n >= _clusterList.Count) {
                throw new ArgumentException("getClusterName(): Invalid index " + n);
            }
            return _clusterList[n].Name;
        }

        /// <summary>
        /// Called by the caller of the collector to get the stats of a particular host or cluster name obtained from
        /// getClusterName.  The calling pattern on a coollector is to call getClusterCount then iterate each cluster name by getClusterName
        /// and call getStatsForCluster to get the stats into a VMwareStatsCollection object.
        /// Since collectors can be used in an unknown order, always create a new connection and build the topology if we
        /// don't already have one.
        /// </summary>
        /// <param name="n">>0, a valid cluster index, previously found by calling getClusterCount</param>
        /// <return>VMwareStatsCollection object, data is null if error was set</return>
        public override VMwareStatsCollection getStatsForCluster(int n, VMwareStatsCollection oldStats) {
            // The name is fetched before the try block, so an invalid index fails without the
            // VP069 log and without starting the timer.
            string cName = getClusterName(n);
            NTrace.post(3, TID, "Begin getStatsForCluster[" + n + "], " + cName);

            int timer = Tally.startTimer("!getStatsForCluster");

            DateTimeUtil.Now();

            try {
                TopologyNode cluster;
                string transparent;

                // The stats carry the engine interval, the target type, and the cluster's
                // serviceId property as clusterName.
                cluster = _clusterList[n];
                transparent = cluster.GetProperty(Topology.Property.transparent);

                VMwareStatsCollection stats = new VMwareStatsCollection();

                stats.interval = CollectorEngine.Interval;
                stats.targetType = getTargetType();
                stats.clusterName = cluster.GetProperty(Topology.Property.serviceId);

                // Cluster and pool gathering happen only when transparent is exactly "false". Any
                // other value, including null, leaves stats.cluster null.
                if (transparent == "false") {
                    if (cluster == null) {
                        NTrace.error("VP060", TID, _t, "Invalid cluster index: " + n);
                        throw new ArgumentException("Invalid cluster index: " + n);
                    }
                    gatherCluster(cluster, stats, cluster.Id);

                    List<TopologyNode> resPools = _topo.GetChildren(cluster, TopologyNode.NodeTypeEnum.ResourcePool, false);
                    if ((int)getVersionApi() >= 3) {
                        resPools.AddRange(_topo.GetChildren(cluster, TopologyNode.NodeTypeEnum.VirtualApp, false));
                    }
                    // Only pools whose own transparent property is "false" are gathered. The
                    // others are traced at level 4.
                    foreach (TopologyNode pool in resPools) {
                        if (pool.GetProperty(Topology.Property.transparent) == "false") {
                            gatherResourcePool(pool, stats, cluster);
                        } else {
                            NTrace.post(4, TID, pool.Id + " transparent = true, skipping gatherResourcePool");
                        }
                    }
                    if (stats.cluster != null) {
                        CheckForMissedHostsInCluster(cluster, stats.cluster);
                    }
                } else {
                    stats.cluster = null;
                }

                List<TopologyNode> hosts = _topo.GetChildren(cluster, TopologyNode.NodeTypeEnum.HostSystem, true);
                // For each host, the previous stats are captured first, and both the VM and host
                // deltas are computed against them. NeedSupportVm decides which VM delta routine
                // is used.
                foreach (TopologyNode host in hosts) {
                    VMwareHostStats prevHostStats = CreateHostStats(stats, cluster, host);
                    gatherVMStats(host, stats);
                    if (NeedSupportVm()) {
                        calculateVMDeltas(host, stats, prevHostStats);
                    } else {
                        calculateVMDeltasIfVmUnSupportedOnHosts(host, stats, prevHostStats);
                    }
                    gatherHostStats(host, stats, prevHostStats);
                    MapVmOnSwitch(host, stats);
                    calculateHostDeltas(host, stats, prevHostStats);
                }


                // Storage and VM disk names are corrected only when the API version enum value is
                // 3 or higher.
                if ((int)getVersionApi() >= 3) {
                    SetTrueNameForStorageVm(_topo.GetChildren(_topo.Root, TopologyNode.NodeTypeEnum.Disk, true));
                    SetTrueNameForVmDiskStats(stats);
                }

                // Need to clean the stats because a host object can be moved to maintenance mode or being reconnected
                Hashtable temp = new Hashtable();
                // Only hosts that have properties and a real sample time are kept. A host whose
                // sample is still DateTime.MinValue, for example one in maintenance mode, is
                // dropped.
                foreach (string key in stats.hostStats.Keys) {
                    if (stats.hostProps.ContainsKey(key) && ((VMwareHostStats)stats.hostStats[key]).sample != DateTime.MinValue)
                        temp[key] = stats.hostStats[key];
                }
                stats.hostStats = temp;

                // Cluster and pool totals are updated after the host filter, so dropped hosts are
                // not counted.
                if (transparent == "false") {
                    updateCluster(stats);
                    updateResourcePools(stats);

                    List<TopologyNode> resPools = _topo.GetChildren(cluster, TopologyNode.NodeTypeEnum.ResourcePool, false);
                    if ((int)getVersionApi() >= 3) {
                        resPools.AddRange(_topo.GetChildren(cluster, TopologyNode.NodeTypeEnum.VirtualApp, false));
                    }
                    // The set is passed by reference so the recursive helper can record pools it
                    // has handled. Each pool whose Id is empty or already in the set is skipped.
                    HashSet<string> visitedServiceId = new HashSet<string>();
                    foreach (TopologyNode pool in resPools) {
                        string serviceId = pool.GetProperty(Topology.Property.serviceId);
                        if (!String.IsNullOrEmpty(pool.Id) && !visitedServiceId.Contains(pool.Id)) {
                            calculateVmForResPoolRecursivelyForRootNode(pool, stats, ref visitedServiceId);
                        }
                    }
                } else {
                    stats.cluster = null;
                    stats.resourcePool = null;
                }

                // Host data is updated last, after the cluster and pool aggregation.
                updateHostData(stats);
                return stats;
            } catch (Exception e) {
                // Failures are logged as VP069 with the stack trace, except during a stop. Either
                // way the exception is rethrown to performanceDaemon.
                if (_stopping) {	// They are just stopping
                    NTrace.post(2, TID, "getStatsForCluster stopped");
                } else {
                    NTrace.error("VP069", TID, _t, "Error retrieving stats, " + NTrace.getMessage(e) + ", " + e.StackTrace);
                }
                throw e;
            } finally {
                Tally.stopTimer(timer);
                NTrace.post(3, TID, "End getStatsForCluster[" + n + "], " + cName);
            }
        }
    }
}
