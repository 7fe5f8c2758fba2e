/*
 * Builds the VMware inventory and its performance data for one target, either through the base ESX
 * collector or, when multi-threading is enabled, as many parallel tasks. buildInventory prepares
 * the topology and host groups, then starts property-retrieval and metric-query tasks, most of
 * them once per host group, and blocks on Task.WaitAll. Each task merges its results into shared
 * tables under a lock and reports back through signalStart, signalCompletion and signalFailure. A
 * failure records the exception and cancels the registered tasks. After the wait, buildInventory
 * turns any recorded exception into a thrown error.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ixtaNex;
using ixtaNex.Collectors;
using FrontEnds = ixtaNex.FrontEnds;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;

namespace zenleVan.Collectors
{
    /// <summary>
    /// Replaces only the inventory pass and the version-dependent settings; the single-threaded
    /// path and the retrieve and query routines come from EsxPerfCollector.
    /// </summary>
    public class VcPerfCollector : EsxPerfCollector
    {
        private const string TID = "VPCOL";
        /// <summary>
        /// Guards _tasksRunning, _lastException and the merge into the host datastore tables.
        /// signalFailure takes this lock before the collectionThreads lock, and no code here takes
        /// the two in the reverse order.
        /// </summary>
        private object _mlock = new object();
        /// <summary>
        /// Set only by versionUpdates and only for servers reporting version 2.5 or later; while
        /// false, buildInventory defers to the base implementation.
        /// </summary>
        private bool _multiThread = false;
        private bool _multiThreadDefault = false;
        /// <summary>
        /// Holds the exception from the most recent failing task, so a later failure overwrites an
        /// earlier one. It is cleared at the start of each multi-threaded pass and checked after
        /// every task has been awaited.
        /// </summary>
        private Exception _lastException;
        /// <summary>
        /// This counter is private and is only changed and traced here. Waiting for the tasks is
        /// done by Task.WaitAll, not by this count.
        /// </summary>
        private int _tasksRunning = 0;
        /// <summary>
        /// Filled by buildInventory before the pool task starts; doPoolProperties reads it from
        /// that task.
        /// </summary>
        private List<TopologyNode> _pools;
        /// <summary>
        /// Rebuilt on every multi-threaded pass. Its group count sets how many per-group tasks each
        /// query type starts.
        /// </summary>
        private HostGroups _hostGroups;

        public VcPerfCollector(Target t, FrontEnds.BaseFE frontEnd, Configuration config, CapabilityMgmt capabilityList) : base(t,frontEnd,config,capabilityList)        
        {}


        /// <summary>
        /// Picks the real-time and multi-threading defaults from the server version, then lets
        /// registry values override them.
        /// </summary>
        public override void versionUpdates(VimClient client)
        {
            _realTimeDefault = true;      // Default setting for VC, alter if needed.     
            RegistryAccess reg = RegistryAccess.getInstance();

            // For "4.1.0", ver[0] is 4, which is greater than 2, so multi-threading defaults on
            // and real-time off. "2.5.1" qualifies through the second test. A string with fewer
            // than three parts skips the block and leaves _multiThread false. A non-numeric part
            // makes Convert.ToInt32 throw.
            string[] ver = client.getVersion().Split('.');
            if (ver.Length > 2)
            {
                if (Convert.ToInt32(ver[0]) > 2 || (Convert.ToInt32(ver[0]) == 2 && Convert.ToInt32(ver[1]) >= 5))
                {
                    _realTimeDefault = false;
                    _multiThreadDefault = true;
                    _multiThread = reg.getBoolean("Collector/GlobalSettings", "EnableMultiThread", _multiThreadDefault);
                }
            }

            // Read for every version, so the registry can override whichever default was chosen
            // above.
            _useRealTime = reg.getBoolean("Collector/GlobalSettings", "UseRealTime", _realTimeDefault);
        }

        /// <summary>
        /// In the multi-threaded case, every task is started before any is awaited, and the method
        /// returns only after all tasks in the local list have finished. Any failure marks the
        /// topology as connection-lost and is rethrown.
        /// </summary>
        public override void buildInventory()
        {
            if (!_multiThread)
            {
                base.buildInventory();
                return;
            }
            NTrace.post(2, TID, "buildInventory begin [" + _t.hostname + "] multi-Threading");

            // The timer handle is stopped in finally, so timing is recorded even when the pass
            // throws.
            int handle = Tally.startTimer("!" + "buildInventory");

            // Resets the shared failure state so that an exception from a previous pass cannot
            // fail this one.
            _tasksRunning = 0;
            _lastException = null;

            try
            {

                // A prepared topology is used once and then cleared, so the next pass builds a
                // fresh one.
                if (_prepareTopo != null)
                {
                    _topo = _prepareTopo;
                    _prepareTopo = null;
                }
                else
                {
                    _topo = buildTopology(ixtaNex.TargetManager.getInstance().getInclusions(_t));
                }

                // This exception goes to the outer catch, which marks the topology connection-lost
                // before rethrowing.
                if (_stopping)
                {
                    throw new Exception("Stopping");
                }

                // When the connection is already lost, no task is started and the method ends
                // normally through finally.
                if (!_topo.IsConnectionLost)
                {
                    _clusterList = getClusterList(_topo, true);

                    _hostList = _topo.GetChildren(_topo.Root, (TopologyNode.NodeTypeEnum)TopologyNode.NodeTypeEnum.HostSystem, true);
                    _dvsList = _topo.GetChildren(_topo.Root, (TopologyNode.NodeTypeEnum)TopologyNode.NodeTypeEnum.VmwareDistributedVirtualSwitch, true);

                    _monitorDatastoresForDirectHostCollectorFlag = true;

                    // Must exist before any task starts, because every per-group routine reads its
                    // host or VM list from it.
                    _hostGroups = new HostGroups(_topo);

                    RealeseGlobalCollectorsVariable();

                    // The registry value is a comma-separated list; the default "vmhba,vhba"
                    // becomes two entries.
                    _esxHbaDeviceNames = RegistryAccess.getInstance().getString("Collector/GlobalSettings", "ESXHBADeviceNames", "vmhba,vhba").Split(',').ToList();
                    _datastoreScanInterval = RegistryAccess.getInstance().getInt("Collector/GlobalSettings", "DatastoreScanInterval", 288);

                    // Created lazily and kept across passes.
                    if (_isMetrics && _sensorsCollector == null)
                    {
                        _sensorsCollector = new EsxSensCollector(_client, this);
                    }

                    _sensorsCollector.SetregFlags();

                    // Launch separate tasks for each group of each query type.
                    // Launch property retrieval first, (queries rely on specific properties)


                    // Property Retrieval Tasks

                    List<Task> threads = new List<Task>();
                    // Each launch block has its own catch, so an error while starting one kind of
                    // task is only logged and does not stop the later kinds from starting.
                    try
                    {
                        //Start Datastore thread.
                        threads.Add(launchTask(doDatastoreProperties));

                        // When datastore monitoring is on, doDatastoreProperties runs the host
                        // datastore query itself, so no per-group tasks are started here.
                        if (!_datastoreMonitor)
                        {
                            // Launch datastore queries
                            for (int i = 0; i < _hostGroups.getGroupCount(); i++)
                            {
                                QueryHelper helper = new QueryHelper(i, doDatastoreHostQueries);
                                // QueryHelper does not count its task, so the caller must call
                                // signalStart before every helper.start.
                                signalStart();
                                threads.Add(helper.start(collectionThreads));
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        NTrace.error("VP032", TID, _t, "RetrieveHostDatastores failed, " + NTrace.getMessage(e));
                    }

                    try
                    {
                        // VM Properties
                        if (!haveProperties(PropertyCaches.vm))
                        {
                            for (int i = 0; i < _hostGroups.getGroupCount(); i++)
                            {
                                List<TopologyNode> l = _hostGroups.getVMGroup(i);
                                // Groups without VMs start no property task and so add nothing to
                                // the count.
                                if (l.Count == 0)
                                {
                                    NTrace.post(3, TID, "No VMs detected on target " + _t.hostname + ", skipping VM properties for group #" + i);
                                    continue;
                                }
                                QueryHelper helper = new QueryHelper(i, doVMProperties);
                                signalStart();
                                threads.Add(helper.start(collectionThreads));
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        NTrace.error("VP031", TID, _t, "buildInventory: Retrieve VM properties failed, " + NTrace.getMessage(e));
                    }

                    // VM Queries
                    _guestIds = new Hashtable();
                    try
                    {
                        // Started for every group; doVMQueries skips a group on its own when it
                        // has no active VMs.
                        for (int i = 0; i < _hostGroups.getGroupCount(); i++)
                        {
                            QueryHelper helper = new QueryHelper(i, doVMQueries);
                            signalStart();
                            threads.Add(helper.start(collectionThreads));
                        }
                    }
                    catch (Exception e) {
                        NTrace.error("VP032", TID, _t, "buildInventory: Query VM metrics failed, " + NTrace.getMessage(e));
                    }

                    // Cluster Properties
                    try
                    {
                        if (!haveProperties(PropertyCaches.cluster))
                        {
                            // Cluster thread
                            threads.Add(launchTask(doClusterProperties));
                        }
                    }
                    catch (Exception e)
                    {
                        NTrace.error("VP032", TID, _t, "buildInventory: Retrieve cluster properties failed, " + NTrace.getMessage(e));
                    }

                    // Resource Pool Properties
                    try
                    {
                        if (!haveProperties(PropertyCaches.pool))
                        {
                            // Only direct children are taken. On API 4.0 and later, vApps are
                            // added to the same list.
                            _pools = _topo.GetChildren(_topo.Root, (TopologyNode.NodeTypeEnum)TopologyNode.NodeTypeEnum.ComputeResource, false);
                            if (getVersionApi() >= VcVersion.VMAPI40)
                            {
                                _pools.AddRange(_topo.GetChildren(_topo.Root, (TopologyNode.NodeTypeEnum)TopologyNode.NodeTypeEnum.VirtualApp, false));
                            }
                            // With no pools, no task is started and the pool properties are not
                            // retrieved in this pass.
                            if ( _pools.Count > 0)
                            {
                                // Pool thread
                                threads.Add(launchTask(doPoolProperties));
                            }
                            else
                            {
                                NTrace.post(3, TID, "_pools.count = 0, target=" + _t.hostname);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        NTrace.error("VP033", TID, _t, "buildInventory: Retrieve Pool properties failed, " + NTrace.getMessage(e));
                    }

                    // Host Properties
                    try
                    {
                        if (haveProperties(PropertyCaches.host))
                        {
                            NTrace.post(3, TID, "buildInventory: Have hostProperties for " + _t.hostname);
                        }
                        else
                        {
                            // CIMXML sensor collect from host
                            if (_sensorsCollector.EnableCIMXML)
                            {
                                // This sensor task is neither counted nor added to the wait list,
                                // so buildInventory does not wait for it. The catch covers only
                                // creating and starting it, not errors inside it.
                                try
                                {
                                    Task task1 = new Task(() =>
                                    {
                                        // The lambda runs later on another thread, so it checks
                                        // the field again at that point.
                                        if (_sensorsCollector != null)
                                        {
                                            _sensorsCollector.RetrieveSensors(_hostList);
                                        }
                                    });
                                    task1.Start();
                                }
                                catch (Exception e)
                                {
                                    NTrace.post(1, TID, "RetrieveSensors failed, " + e.Message);
                                }
                            }
                            for (int i = 0; i < _hostGroups.getGroupCount(); i++)
                            {
                                QueryHelper helper = new QueryHelper(i, doHostProperties);
                                signalStart();
                                threads.Add(helper.start(collectionThreads));
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        NTrace.error("VP035", TID, _t, "buildInventory: Retreive host properties failed, " + NTrace.getMessage(e));
                    }

                    // Host Queries
                    try
                    {
                        // Host metric queries are started for every group, whether or not host
                        // properties were already cached.
                        for (int i = 0; i < _hostGroups.getGroupCount(); i++)
                        {
                            QueryHelper helper = new QueryHelper(i, doHostQueries);
                            signalStart();
                            threads.Add(helper.start(collectionThreads));
                        }
                    }
                    catch (Exception e)
                    {
                        NTrace.error("VP036", TID, _t, "buildInventory: Retrieve host metrics failed, " + NTrace.getMessage(e));
                    }

                    // DVS Properties
                    try
                    {
                        // DVS thread
                        threads.Add(launchTask(doDVSProperties));
                    }
                    catch (Exception e)
                    {
                        NTrace.error("VP032", TID, _t, "buildInventory: Retrieve DVS properties failed, " + NTrace.getMessage(e));
                    }


                    // Starting order does not make one task wait for another. If signalFailure
                    // cancelled a task before it began, WaitAll throws an AggregateException,
                    // which goes to the outer catch rather than the check below.
                    Task.WaitAll(threads.ToArray());  							// Wait until all threads complete

                    if (_lastException != null)
                    {
                        // A lost connection is rethrown unchanged so callers can tell it apart
                        // from the generic failure thrown below.
                        if (_lastException is ConnectionLostException)
                        {
                            throw _lastException;
                        }

                        NTrace.post(1, TID, "buildInventory failed [" + _t.hostname + "], " + NTrace.getMessage(_lastException));

                        // Any other task failure is replaced by this message; the original is only
                        // traced.
                        throw new Exception("Failed to retrieve performance data. Verify connection settings and account privileges used to connect to the VMware Server.");
                    }
                }
            }
            catch (Exception e)
            {
                NTrace.error("VP038", TID, _t, "buildInventory failed [" + _t.hostname + "], " + NTrace.getMessage(e));
                // Creates an empty topology when the failure happened before one was assigned, so
                // the flag can still be set.
                if (_topo == null)
                {
                    _topo = new Topology();
                }
                _topo.IsConnectionLost = true;
                // The bare throw keeps the original exception and stack for the caller.
                throw;
            }
            finally
            {
                Tally.stopTimer(handle);
                NTrace.post(2, TID, "buildInventory end [" + _t.hostname + "] multi-Threading");
            }
        }

        /// <summary>
        /// Runs as its own counted task, so it must report completion even when datastore
        /// monitoring is off and it does nothing.
        /// </summary>
        private void doDatastoresClusterProperties()
        {
            try
            {
                if (_datastoreMonitor)
                {
                    retrieveDatastoresCluter();
                }
            }
            catch (Exception e)
            {
                signalFailure(e);
            }
            finally
            {
                signalCompletion();
            }
        }

        // Datastore properties
        private void doDatastoreProperties()
        {
            // Runs as one counted task and starts nested per-group tasks. Their completion is
            // awaited here, so buildInventory's wait on this task also covers them.
            try
            {
                if (_datastoreMonitor)
                {
                    retrieveDatastores();
                    // With monitoring on, the host datastore query runs inline here through the
                    // parameterless doDatastoreHostQueries.
                    doDatastoreHostQueries();
                }

                // This task is counted and registered for cancellation but added to no wait list,
                // so neither this method nor buildInventory waits for it.
                launchTask(doDatastoresClusterProperties);

                List<Task> threads = new List<Task>();
                // signalStart runs before each helper.start because QueryHelper does not count its
                // own task.
                for (int i = 0; i < _hostGroups.getGroupCount(); i++)
                {
                    signalStart();
                    QueryHelper helper = new QueryHelper(i, doHostDatastoreInfo);
                    threads.Add(helper.start(collectionThreads));
                }
                Task.WaitAll(threads.ToArray());  		   // Wait until host datastore threads are complete
            }
            catch (Exception e)
            {
                signalFailure(e);
            }
            finally
            {
                signalCompletion();
            }
        }

        /// <summary>
        /// Each group task reports its own start and completion, independent of the parent
        /// datastore task.
        /// </summary>
        private void doHostDatastoreInfo(int group)
        {
            try
            {
                List<TopologyNode> l = _hostGroups.getHostGroup(group);
                retrieveDatastores(l, false);
            }
            catch (Exception e)
            {
                signalFailure(e);
            }
            finally
            {
                signalCompletion();
            }
        }

        // Host Datastore Queries
        protected void doDatastoreHostQueries(int group)
        {
            // Takes the target group's hosts and queries datastore metrics only for hosts found in
            // _licensedHosts.
            try
            {
                List<TopologyNode> l = _hostGroups.getHostGroup(group);

                // Filter hosts that don't have perf license
                List<TopologyNode> l2 = new List<TopologyNode>();
                // Keeps only hosts whose Id is in _licensedHosts, so unlicensed hosts are left out
                // of both the query and the name table.
                foreach (TopologyNode host in l)
                {
                    if (_licensedHosts.Contains(host.Id))
                    {
                        l2.Add(host);
                    }
                }

                l = l2;

                Hashtable ht = queryMetrics(l, Counters.counterGroup.datastore);
                // Several group tasks can reach this point at once, so both tables are created and
                // merged under the shared lock.
                lock (_mlock)
                {
                    if (_datastoresHostNames == null)
                    {
                        _datastoresHostNames = new Hashtable();
                    }
                    for (int i = 0; i < l.Count; i++)
                    {
                        // Each host Id gets one entry holding a table with its "name". A host seen
                        // again in another pass or group keeps its first entry.
                        if (!_datastoresHostNames.ContainsKey(l[i].Id))
                        {
                            Hashtable h = new Hashtable();
                            h.Add("name", l[i].Name);
                            _datastoresHostNames.Add(l[i].Id, h);
                        }
                    }

                    // The first group's result table becomes the shared table itself, and later
                    // groups copy their keys into it. A key that is already present is overwritten
                    // by the later group.
                    if (_hostDatastoreQueryResults == null)
                    {
                        _hostDatastoreQueryResults = ht;
                    }
                    else
                    {
                        foreach (string key in ht.Keys)
                        {
                            _hostDatastoreQueryResults[key] = ht[key];
                        }
                    }
                }
            }
            catch (Exception e)
            {
                signalFailure(e);
            }
            finally
            {
                signalCompletion();
            }
        }

        /// <summary>
        /// Retrieves VM properties for one group; the caller has already skipped empty groups.
        /// </summary>
        private void doVMProperties(int group)
        {
            try
            {
                List<TopologyNode> l = _hostGroups.getVMGroup(group);
                NTrace.post(4, TID, "VM Properties for group #" + group + ", VMs=" + l.Count);
                retrieveVmProperties(l);
            }
            catch (Exception e)
            {
                signalFailure(e);
            }
            finally
            {
                signalCompletion();
            }
        }
        /// <summary>
        /// Queries metrics only for the group's VMs that getActiveVMs returns, then merges them
        /// into the shared VM results.
        /// </summary>
        private void doVMQueries(int group)
        {
            try
            {
                List<TopologyNode> l = getActiveVMs(_hostGroups.getVMGroup(group));

                NTrace.post(4, TID, "VM Query for group #" + group + ", VMs=" + l.Count);
                if (l.Count == 0)
                {
                    NTrace.post(3, TID, "No active VMs detected in Group #" + group + ", skipping VM query");
                    // Returning inside try still runs finally, so the count is decremented for a
                    // skipped group.
                    return;
                }
                Hashtable ht = queryMetrics(l, Counters.counterGroup.vm);
                // The lock is on the shared results table itself, so only other merges into that
                // table are serialised.
                lock (_vmQueryResults)
                {
                    foreach (string key in ht.Keys)
                    {
                        _vmQueryResults[key] = ht[key];
                    }
                }
            }
            catch (Exception e)
            {
                signalFailure(e);
            }
            finally
            {
                signalCompletion();
            }
        }

        /// <summary>
        /// Retrieves properties for clusters, including orphan clusters, and only when at least one
        /// exists.
        /// </summary>
        private void doClusterProperties()
        {
            try
            {
                List<TopologyNode> l = getClusterList(_topo, false);			// Get all clusters, including orphans
                if (l.Count > 0)
                {
                    retrieveClusterProperties(l);
                }
                l = getClusterList(_topo, true);								// Get all clusters again, except orphans
            }
            catch (Exception e)
            {
                signalFailure(e);
            }
            finally
            {
                signalCompletion();
            }
        }

        /// <summary>
        /// Reads _pools, which buildInventory fills before starting this task.
        /// </summary>
        private void doPoolProperties()
        {
            try
            {
                retrievePoolProperties(_pools);

            }
            catch (Exception e)
            {
                signalFailure(e);
            }
            finally
            {
                signalCompletion();
            }
        }

        /// <summary>
        /// Retrieves host properties for one group.
        /// </summary>
        private void doHostProperties(int group)
        {
            try
            {
                List<TopologyNode> l = _hostGroups.getHostGroup(group);
                NTrace.post(4, TID, "Host Properties for group #" + group + ", Hosts=" + l.Count);
                retrieveHostProperties(l);
            }
            catch (Exception e)
            {
                signalFailure(e);
            }
            finally
            {
                signalCompletion();
            }
        }

        private void doHostQueries(int group)
        {
            try
            {
                List<TopologyNode> l = _hostGroups.getHostGroup(group);
                NTrace.post(4, TID, "Host Query for group #" + group + ", Hosts=" + l.Count);
                Hashtable ht = queryMetrics(l, Counters.counterGroup.host);
                // As with VM results, the shared host table serves as its own lock while the
                // group's keys are copied in; duplicates take the latest value.
                lock (_hostQueryResults)
                {
                    foreach (string key in ht.Keys)
                    {
                        _hostQueryResults[key] = ht[key];
                    }
                }
            }
            catch (Exception e)
            {
                signalFailure(e);
            }
            finally
            {
                signalCompletion();
            }
        }

        /// <summary>
        /// Runs once for the whole target, not per group.
        /// </summary>
        private void doDVSProperties()
        {
            try
            {
                retrieveDVSProperties();
            }
            catch (Exception e)
            {
                signalFailure(e);
            }
            finally
            {
                signalCompletion();
            }
        }


        /// <summary>
        /// Binds a group index to a routine so that one per-group method can run as a parameterless
        /// task.
        /// </summary>
        private class QueryHelper
        {
            public int group;
            public QueryRoutine query;

            public QueryHelper(int group, QueryRoutine query)
            {
                this.group = group;
                this.query = query;
            }
            /// <summary>
            /// Registers the task and its token source in the given table so signalFailure can
            /// reach it. It does not call signalStart, so the caller must.
            /// </summary>
            public Task start(Dictionary<Task,CancellationTokenSource> cancelationToken)
            {
                CancellationTokenSource tokenSource = new CancellationTokenSource();
                // The token only prevents a task that has not yet begun from running; the routines
                // here never check it once they are running.
                Task thread = Task.Factory.StartNew(daemon, tokenSource.Token);
                lock (cancelationToken)
                {
                    cancelationToken.Add(thread, tokenSource);
                }
                return thread;
            }

            private void daemon()
            {
                query(group);
            }
        }

        /// <summary>
        /// The parameterless counterpart of QueryHelper.start. Unlike it, this method counts the
        /// task itself, then registers it in collectionThreads for cancellation.
        /// </summary>
        private Task launchTask(Action task)	// Wrapper routine for reporting to main thread
        {
            signalStart();
            CancellationTokenSource tokenSource = new CancellationTokenSource();
            Task thread = Task.Factory.StartNew(task, tokenSource.Token);
            lock (collectionThreads)
            {
                collectionThreads.Add(thread, tokenSource);
            }

            return thread;
        }

        /// <summary>
        /// Called once per task before the task starts; signalCompletion in the task's finally
        /// block pairs with it.
        /// </summary>
        private void signalStart()
        {
            lock (_mlock)
            {
                _tasksRunning++;
                NTrace.post(4, TID, "_tasksRunning = " + _tasksRunning + " [" + _t.hostname + "]");
            }
        }

        private void signalCompletion()
        {
            lock (_mlock)
            {
                try
                {
                    // The count can already be zero after signalFailure, so it is never
                    // decremented below zero.
                    if (_tasksRunning > 0)
                    {
                        _tasksRunning--;
                    }
                    NTrace.post(4, TID, "_tasksRunning = " + _tasksRunning + " [" + _t.hostname + "]");
                }
                catch (Exception ex)
                {
                    NTrace.post(1, TID, "signalCompletion error  [" + _t.hostname + "]. " + ex.ToString());
                }
            }
        }

        /// <summary>
        /// Records the failure and cancels the token source of every registered task, including
        /// tasks from this pass that have already finished.
        /// </summary>
        private void signalFailure(Exception e)
        {
            lock (_mlock)
            {
                try
                {
                    _lastException = e;

                    lock (collectionThreads)
                    {
                        // Cancelled tasks that never started do not run their finally blocks, so
                        // their signalCompletion never happens; zeroing the count below accounts
                        // for that.
                        foreach (CancellationTokenSource tokenSource in collectionThreads.Values)
                        {
                            try
                            {
                                tokenSource.Cancel();
                            }
                            catch (Exception thdEX)
                            {
                                NTrace.post(4, TID, "Thread Dispose calling false [" + _t.hostname + "], " + thdEX);
                                continue;
                            }
                        }
                    }
                    
                    // Because the count is forced to zero, completions from tasks still running
                    // afterwards do not drive it below zero.
                    _tasksRunning = 0;				// Force all jobs to complete
                }
                catch (Exception sfe)
                {
                    NTrace.post(4, TID, "signalFailure failed [" + _t.hostname + "], " + sfe);
                }
                NTrace.post(4, TID, "_tasksRunning = 0 [" + _t.hostname + "]");
            }
        }

        /// <summary>
        /// The shape of every per-group routine that QueryHelper runs: it takes the group index
        /// into _hostGroups.
        /// </summary>
        public delegate void QueryRoutine(int group);


    }
}
