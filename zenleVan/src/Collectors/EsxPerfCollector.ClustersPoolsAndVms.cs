/*
 * Fills a VMwareStatsCollection for one collection cycle with cluster, resource pool and virtual
 * machine figures, and writes configuration details such as HA, DRS, shares, limits and datacenter
 * name back onto TopologyNode objects as properties. Cluster and pool data come from per-object
 * property caches, VM metrics from stored performance query results, and createQuerySpecs builds
 * those queries over a window ending on a five-minute boundary of server time. Several tables
 * outlive one cycle: _vMotions and the swap tables keep earlier counter values that turn running
 * totals into deltas and rates. Pool VM counts roll up to a parent only once both pools sit in
 * newStats.resourcePool.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using VimApi60;
using ixtaNex;
using ixtaNex.Collectors;
using ixtaNex.Listeners;
using ixtaNex.Utils;
using static ixtaNex.Collectors.VimUtil;

namespace zenleVan.Collectors
{
    /// <summary>
    /// Collect performance metrics from ESX Hosts.
    /// </summary>
    public partial class EsxPerfCollector : Collector, SettingsListener, IDisposable, PropertyChangeIF
    {
        /// <summary>
        /// Create the query specs for a PerfQueryRequest.
        /// </summary>
        private PerfQuerySpec[] createQuerySpecs(int intervalName,
                                                 Object[] objList,
                                                 PerfMetricId[] metricIds)
        {
            // Interval is used below as a number of seconds: the query window reaches back this
            // far from the aligned end time.
            int secsNow = CollectorEngine.Interval;
            // The caller must pass an array whose runtime type is ManagedObjectReference[], or
            // this cast throws; one spec is built per reference.
            ManagedObjectReference[] moRefList = (ManagedObjectReference[])objList;
            PerfQuerySpec[] querySpecArray = new PerfQuerySpec[moRefList.Length];
            // "Now" must come from ESX Host.
            DateTime endTime = makeServerTime();
            NTrace.post(4, TID, "Server Time: " + endTime.ToString() + " @ " + DateTimeUtil.Now().ToString());

            // Converting to 5 minute intervals
            long tickMark = endTime.Ticks % 3000000000L;
            // 3000000000 ticks of 100 ns are 300 seconds, so removing the remainder rounds server
            // time down to the last five-minute mark, for example 10:07:42 becomes 10:05:00.
            endTime = endTime.AddTicks(-tickMark);
            // With an interval of 300 the window from that example runs from 10:00:00 to 10:05:00;
            // a longer interval only extends it backwards.
            DateTime startTime = endTime.AddSeconds(-secsNow);
            NTrace.post(2, TID, "createQuerySpecs Range: " + startTime.ToString() + " -- " + endTime.ToString());
            for (int i = 0; i < moRefList.Length; i++)
            {
                // Every spec shares the same metricIds array, window and interval id; only the
                // entity differs.
                PerfQuerySpec qSpec = new PerfQuerySpec();
                qSpec.entity = moRefList[i];
                // The Specified flags tell the SOAP serializer which optional fields to send:
                // maxSample stays unsent so the time window alone bounds the samples, while the
                // others must be true or their values are left out.
                qSpec.maxSampleSpecified = false;
                qSpec.metricId = metricIds;
                qSpec.startTime = startTime;
                qSpec.startTimeSpecified = true;
                qSpec.endTime = endTime;
                qSpec.endTimeSpecified = true;
                qSpec.intervalId = intervalName;
                qSpec.intervalIdSpecified = true;
                querySpecArray[i] = qSpec;
            }
            return querySpecArray;
        }

        /// <summary>
        /// Returns a new list holding only the nodes whose powerState passes isActive, in input
        /// order; a null or empty input gives an empty list, never null.
        /// </summary>
        public virtual List<TopologyNode> getActiveVMs(List<TopologyNode> vmList)
        {
            List<TopologyNode> activeVM = new List<TopologyNode>();
            if (vmList != null && vmList.Count != 0)
                foreach (var vm in vmList)
                {
                    if (isActive(vm.GetProperty(Topology.Property.powerState)))
                        activeVM.Add(vm);
                }
            return activeVM;
        }
        #region Gather cluster and resource pool data    
        private void gatherCluster(TopologyNode cr, VMwareStatsCollection newStats, string clusterName)
        {
            NTrace.post(3, TID, "Begin gatherCluster, cr: " + cr.Id);
            // The handle from Tally.startTimer is handed back to stopTimer at the end so the run
            // time is tallied under gatherCluster.
            int startTime = Tally.startTimer("gatherCluster");
            // The cluster record is placed in newStats before any cached data is read, so a plain
            // compute resource or a failed read still leaves an entry with id and name.
            VMwareCluster cluster = new VMwareCluster();
            cluster.clusterId = cr.GetProperty(Topology.Property.serviceId);
            assert(cluster.clusterId, "clusterId", cr);
            cluster.clusterName = cr.Name;
            newStats.cluster = cluster;
            TopologyNode dc = VimUtil.getDatacenter(cr);
            // A node with no datacenter ancestor gets an empty datacenterName rather than none.
            cr.SetProperty(Topology.Property.datacenterName, dc != null ? dc.Name : "");
            // Compute resource is a host
            if (cr.Type == TopologyNode.NodeTypeEnum.ComputeResource)
            {
                // A standalone host has no cluster summary or configuration to read, so only id,
                // name and datacenter are set for it.
                return;
            }
            try
            {
                // Summary, configuration and the datastore list all come from the cluster property
                // cache, keyed by the node's managed object reference value.
                Hashtable cacheClusterProperties = getPropertiesCache(PropertyCaches.cluster, getMorValue(cr.Payload));
                assert(cacheClusterProperties, "cached properties", cr);
                ClusterComputeResourceSummary ccrs = (ClusterComputeResourceSummary)cacheClusterProperties["summary"];
                assert(ccrs, "ComputeResourceSummary", cr);
                ClusterConfigInfo ccrc = (ClusterConfigInfo)cacheClusterProperties["configuration"];
                assert(ccrc, "ClusterConfigInfo", cr);
                ManagedObjectReference[] dsList = (ManagedObjectReference[])cacheClusterProperties["datastore"];
                // Memory use is not derived for clusters here; both fields are reset to zero.
                cluster.memoryUsedPct = 0.0;
                cluster.memoryUsedMB = 0;
                // numVmotions is a running total, so the cycle's count is the change since the
                // value stored last cycle, e.g. 40 then 47 gives 7. On a cluster's first cycle no
                // delta is set.
                if (_vMotions.Contains(cr.Id))
                {
                    cluster.totalvMotions = ccrs.numVmotions - (int)_vMotions[cr.Id];
                    // A total that dropped, such as 40 then 5 after a counter reset, would give
                    // -35 and is clamped to 0.
                    if (cluster.totalvMotions < 0)
                        cluster.totalvMotions = 0;
                }
                // The current total is stored every cycle, the first included, so the next cycle
                // has a baseline.
                _vMotions[cr.Id] = ccrs.numVmotions;
                cr.SetProperty(Topology.Property.haStatus, ccrc.dasConfig.enabled ? "Enabled" : "Disabled");
                String drsInfo = "Disabled";
                // With DRS on, the value is Enabled- followed by the default VM behavior;
                // otherwise it stays Disabled.
                if (ccrc.drsConfig.enabled)
                {
                    drsInfo = "Enabled";
                    drsInfo += "-" + ccrc.drsConfig.defaultVmBehavior;
                }
                cr.SetProperty(Topology.Property.drsStatus, drsInfo);
                // Totals are stored as strings: memory in GB from bytes and CPU in GHz from MHz,
                // rounded to two places.
                cr.SetProperty(Topology.Property.totalMemory, toGbFromByte(ccrs.totalMemory).ToString());
                cr.SetProperty(Topology.Property.totalCpu, toGHZfromMHZround(ccrs.totalCpu, 2).ToString());
                cr.SetProperty(Topology.Property.numHosts, ccrs.numHosts.ToString());
                newStats.cluster.cpuCount = ccrs.numCpuCores;

                // cluster.totalStorageGB get this from datastore
                double totalSize = 0;
                double freeSpace = 0;
                // Storage sums capacity and free space over every cluster datastore found in
                // _storeCapacity; a datastore with no entry, or an entry lacking either key, adds
                // 0.
                for (int index = 0; dsList != null && index < dsList.Length; index++)
                {
                    Hashtable host = (Hashtable)_storeCapacity[dsList[index].Value];
                    if (host != null)
                    {
                        // The value is unboxed as long, so a stored capacity must be a boxed long;
                        // an absent key supplies 0L instead.
                        totalSize += (long)(host.ContainsKey("summary.capacity") ? host["summary.capacity"] : 0L);
                        freeSpace += (long)(host.ContainsKey("summary.freeSpace") ? host["summary.freeSpace"] : 0L);
                    }
                }
                // Free space goes into the cluster stats while total capacity is only written to
                // the topology node, both in TB.
                cluster.freeStorage = toTBFromByte(freeSpace);
                cr.SetProperty(Topology.Property.totalStorage, toTBFromByte(totalSize).ToString());
                {
                    Dictionary<string, string> customAttributes = GetCustomAttributes(cacheClusterProperties);
                    // Custom attribute values read from the same cache are applied to the node's
                    // custom3 property, using the attribute named by CylenoCustomTag3Name.
                    SetCustomAttributes(customAttributes, cr, CylenoCustomTag3Name, Topology.Property.custom3);
                }
            }
            catch (Exception ex)
            {
                // Any exception stops the rest of the cluster read but is only logged, so the
                // cycle keeps whatever fields were set before the failure.
                NTrace.error("VP170", TID, _t, "gatherCluster failed, " + ex.Message);
            }
            Tally.stopTimer(startTime);
            NTrace.post(3, TID, "End gatherCluster, cr: " + cr.Id);
        }

        /// <summary>
        /// Proper metric name is decided during CM creation in collest routines. We can no longer
        /// assume mapping from CM class to metric.
        /// </summary>
        private bool isMember(string lorbetiaName, string filter)
        {
            // The counter's class name gets the VMware prefix and is then compared exactly and
            // case-sensitively; if getClassName returns HostStats, only the filter VMwareHostStats
            // matches.
            string lorbetiaCmClass = "VMware" + _counters.getClassName(lorbetiaName);
            return lorbetiaCmClass == filter;
        }

        private void calculateVmForResPoolRecursivelyForRootNode(TopologyNode p, VMwareStatsCollection newStats, ref HashSet<string> wasCounted)
        {
            try
            {
                // Unlike calculateVmForResPoolRecursively, this entry point first requires the
                // starting node itself to be a resource pool or vApp; for any other type nothing
                // is counted.
                if (p.Type == TopologyNode.NodeTypeEnum.ResourcePool || p.Type == TopologyNode.NodeTypeEnum.VirtualApp)
                {
                    if (p.Children != null)
                    {
                        foreach (TopologyNode child in p.Children)
                        {
                            if (child.Type == TopologyNode.NodeTypeEnum.ResourcePool || child.Type == TopologyNode.NodeTypeEnum.VirtualApp)
                            {
                                var statChild = child.GetProperty(Topology.Property.serviceId);
                                var statParent = p.GetProperty(Topology.Property.serviceId);
                                // A child is folded in only when both it and its parent have stats
                                // under their serviceId; a pool without an entry, such as one
                                // skipped by gatherResourcePool, stops the roll-up at that level.
                                if (newStats.resourcePool[statChild] != null && newStats.resourcePool[statParent] != null)
                                {
                                    // wasCounted collects the Id of every child pool folded into
                                    // its parent.
                                    wasCounted.Add(child.Id);
                                    // The child's own subtree is folded first, so when the child
                                    // is added to its parent its figures already include all
                                    // descendants; a grandchild with 2 VMs under a child with 3
                                    // gives the parent 5 more.
                                    calculateVmForResPoolRecursively(child, newStats, ref wasCounted);
                                    incrementRpoolCount(p, child, (VMwareResourcePool)newStats.resourcePool[statChild], (VMwareResourcePool)newStats.resourcePool[statParent]);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An error is traced at level 4 only and ends the walk at this node, leaving
                // counts added so far in place.
                NTrace.post(4, TID, "Error in calculateVmForResPoolRecursivelyForRootNode for " + p.Name + "." + ex);
            }
        }

        /// <summary>
        /// Same walk without the type check on p: each pool or vApp child with stats is folded into
        /// p after its own subtree.
        /// </summary>
        private void calculateVmForResPoolRecursively(TopologyNode p, VMwareStatsCollection newStats, ref HashSet<string> wasCounted)
        {
            try
            {
                if (p.Children != null)
                {
                    foreach (TopologyNode child in p.Children)
                    {
                        if (child.Type == TopologyNode.NodeTypeEnum.ResourcePool || child.Type == TopologyNode.NodeTypeEnum.VirtualApp)
                        {
                            var statChild = child.GetProperty(Topology.Property.serviceId);
                            var statParent = p.GetProperty(Topology.Property.serviceId);
                            if (newStats.resourcePool[statChild] != null && newStats.resourcePool[statParent] != null)
                            {
                                wasCounted.Add(child.Id);
                                calculateVmForResPoolRecursively(child, newStats, ref wasCounted);
                                incrementRpoolCount(p, child, (VMwareResourcePool)newStats.resourcePool[statChild], (VMwareResourcePool)newStats.resourcePool[statParent]);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                NTrace.post(4, TID, "Error in calculateVmForResPoolRecursively for " + p.Name + "." + ex);
            }
        }

        /// <summary>
        /// Adds the child pool's active, shutdown, suspended and total VM counts into the parent
        /// record in place, leaving the child record unchanged; the traces show both values before
        /// the sum and the result after.
        /// </summary>
        private static void incrementRpoolCount(TopologyNode p, TopologyNode pool, VMwareResourcePool poolStats, VMwareResourcePool pStats)
        {
            var statParent = p.GetProperty(Topology.Property.serviceId);
            var statSubordinate = pool.GetProperty(Topology.Property.serviceId);

            NTrace.post(4, TID, "pool [" + p.Name + "] vmActive =    " + pStats.vmActive + " added from [" + pool.Name + "] vmActive =    " + poolStats.vmActive);
            NTrace.post(4, TID, "pool [" + p.Name + "] vmShutdown =  " + pStats.vmShutdown + " added from [" + pool.Name + "] vmShutdown =  " + poolStats.vmShutdown);
            NTrace.post(4, TID, "pool [" + p.Name + "] vmSuspended = " + pStats.vmSuspended + " added from [" + pool.Name + "] vmSuspended = " + poolStats.vmSuspended);
            NTrace.post(4, TID, "pool [" + p.Name + "] vmTotal =     " + pStats.vmTotal + " added from [" + pool.Name + "] vmTotal =     " + poolStats.vmTotal);
            pStats.vmActive += poolStats.vmActive;
            pStats.vmShutdown += poolStats.vmShutdown;
            pStats.vmSuspended += poolStats.vmSuspended;
            pStats.vmTotal += poolStats.vmTotal;
            NTrace.post(4, TID, "RESULT pool [" + p.Name + "] ---> vmActive = " + pStats.vmActive + " vmShutdown = " + pStats.vmShutdown + " vmSuspended = " + pStats.vmSuspended + " vmTotal = " + pStats.vmTotal);
        }

        /// <summary>
        /// Builds one VMwareResourcePool for pool node p and stores it in newStats.resourcePool,
        /// also writing reservations, shares, limits and entitlements onto p; cluster supplies the
        /// clusterId.
        /// </summary>
        private void gatherResourcePool(TopologyNode p, VMwareStatsCollection newStats, TopologyNode cluster)
        {
            var r = new VMwareResourcePool();
            string cm = r.GetType().Name;
            NTrace.post(4, TID, "Begin gatherResourcePool, pool: " + p.Id);
            try
            {
                // A pool named Resources is left out entirely: it gets no stats entry and no
                // properties.
                if (p.Name == "Resources")
                {
                    NTrace.post(4, TID, "End gatherResourcePool, skipped 'Resources'");
                    return;
                }
                Hashtable vmResourcePoolProperties = getPropertiesCache(PropertyCaches.pool, getMorValue((p.Payload)));
                assert(vmResourcePoolProperties, "cached properties", p);
                ResourceConfigSpec vmResourcePoolConfig = (ResourceConfigSpec)vmResourcePoolProperties["config"];
                assert(vmResourcePoolConfig, "ResourceConfigSpec", p);
                ResourcePoolRuntimeInfo vmResourcePoolRuntimeInfo = (ResourcePoolRuntimeInfo)vmResourcePoolProperties["runtime"];
                assert(vmResourcePoolRuntimeInfo, "ResourcePoolRuntimeInfo", p);
                ResourcePoolSummary vmResourcePoolSummary = (ResourcePoolSummary)vmResourcePoolProperties["summary"];
                // The summary is required only for APIs newer than 2.5; on 2.5 it may be absent,
                // and each later use of it checks for null.
                if (getVersionApi() > VcVersion.v2_5)
                    assert(vmResourcePoolSummary, "ResourcePoolSummary", p);

                r.clusterId = cluster.GetProperty(Topology.Property.serviceId);
                r.poolName = p.Name;
                r.poolId = p.GetProperty(Topology.Property.serviceId);
                // p must have a parent node, whose serviceId becomes parentId.
                r.parentId = p.Parent.GetProperty(Topology.Property.serviceId);
                var dc = getDatacenter(p);
                p.SetProperty(Topology.Property.datacenterName, dc.Name);

                // cpuLimit is written only when runtime CPU info exists, formatted with the
                // invariant culture.
                if (vmResourcePoolRuntimeInfo.cpu is object)//CYLENO-45910 Fix, when limit is greater than max int
                {
                    p.SetProperty(Topology.Property.cpuLimit, vmResourcePoolRuntimeInfo.cpu.maxUsage.ToString(CultureInfo.InvariantCulture));
                }

                if (vmResourcePoolConfig.cpuAllocation.reservationSpecified)
                    p.SetProperty(Topology.Property.cpuReservation, vmResourcePoolConfig.cpuAllocation.reservation.ToString());
                else
                    p.SetProperty(Topology.Property.cpuReservation, "0"); //CYLENO-50674 Fix, when reservation is null

                // A zero share count with a named level becomes that level's number: low 2000,
                // normal 4000, high 8000, anything else 0. A custom level or a nonzero count uses
                // the count itself, so custom with 3000 gives 3000.
                if (vmResourcePoolConfig.cpuAllocation.shares.shares == 0 && vmResourcePoolConfig.cpuAllocation.shares.level != SharesLevel.custom)
                {
                    switch (vmResourcePoolConfig.cpuAllocation.shares.level)
                    {
                        case SharesLevel.low:
                            p.SetProperty(Topology.Property.cpuShares, "2000");
                            break;
                        case SharesLevel.normal:
                            p.SetProperty(Topology.Property.cpuShares, "4000");
                            break;
                        case SharesLevel.high:
                            p.SetProperty(Topology.Property.cpuShares, "8000");
                            break;
                        default:
                            p.SetProperty(Topology.Property.cpuShares, "0");
                            break;
                    }
                }
                else
                {
                    p.SetProperty(Topology.Property.cpuShares, vmResourcePoolConfig.cpuAllocation.shares.shares.ToString());
                }

                if (vmResourcePoolSummary is object && vmResourcePoolSummary.quickStats is object)
                {
                    // staticCpuEntitlement is written only when quick stats exist.
                    p.SetProperty(Topology.Property.cpuAllocation, vmResourcePoolSummary.quickStats.staticCpuEntitlement.ToString());
                }

                if (getVersionApi() == VcVersion.v2_5) //VMware VI SDK 2.5 doesn't have ResourcePoolSummary.runtime.cpu
                {
                    // On 2.5 the percent is overall usage over runtime maxUsage, so 600 MHz of
                    // 2400 gives 25.0; zero or negative usage gives 0.0.
                    r.cpuUsageMhz = vmResourcePoolRuntimeInfo.cpu.overallUsage;
                    if (vmResourcePoolRuntimeInfo.cpu.overallUsage == 0)
                    {
                        r.cpuUsedPct = 0.0;
                    }
                    else if (vmResourcePoolRuntimeInfo.cpu.overallUsage > 0 && r.cpuUsageMhz > 0)
                    {
                        r.cpuUsedPct = Math.Round((double)r.cpuUsageMhz / vmResourcePoolRuntimeInfo.cpu.maxUsage * 100, 2);
                    }
                    else
                    {
                        r.cpuUsedPct = 0.0;
                    }
                }
                else
                {
                    if (vmResourcePoolSummary is object && vmResourcePoolSummary.quickStats is object)
                    {
                        // Later APIs take usage from quick stats; with no summary or no quick
                        // stats both CPU figures stay at their defaults.
                        r.cpuUsageMhz = vmResourcePoolSummary.quickStats.overallCpuUsage;
                        //if the limit is set then calculate p.cpuUsedPct towards the limit rather than the node's overall capacity
                        if (vmResourcePoolConfig.cpuAllocation.limitSpecified && vmResourcePoolConfig.cpuAllocation.limit != -1)
                        {
                            // An unspecified limit or -1 falls through to runtime maxUsage; a set
                            // limit of 2000 with 500 MHz used gives 25.0, and a limit of 0 gives
                            // 0.0 instead of dividing by zero.
                            if (vmResourcePoolConfig.cpuAllocation.limit > 0)
                            {
                                r.cpuUsedPct = Math.Round((double)r.cpuUsageMhz / vmResourcePoolConfig.cpuAllocation.limit * 100, 2);
                            }
                            else
                                r.cpuUsedPct = 0.0;
                        }
                        else
                        {
                            // Without a limit the summary's runtime maxUsage is the denominator;
                            // zero or less gives 0.0.
                            if (vmResourcePoolSummary.runtime.cpu.maxUsage > 0)
                            {
                                r.cpuUsedPct = Math.Round((double)r.cpuUsageMhz / vmResourcePoolSummary.runtime.cpu.maxUsage * 100, 2);
                            }
                            else
                            {
                                r.cpuUsedPct = 0.0;
                            }
                        }
                    }
                }
                if (vmResourcePoolConfig.memoryAllocation.reservationSpecified)
                    p.SetProperty(Topology.Property.memoryReservation, vmResourcePoolConfig.memoryAllocation.reservation.ToString());
                else
                    p.SetProperty(Topology.Property.memoryReservation, "0"); //CYLENO-50674 Fix, when reservation is null

                // Memory shares are written as the raw count, without the level mapping used for
                // CPU, so a named level with a zero count shows 0.
                p.SetProperty(Topology.Property.memoryShares, vmResourcePoolConfig.memoryAllocation.shares.shares.ToString());

                if (vmResourcePoolSummary is object && vmResourcePoolSummary.quickStats is object)
                {
                    p.SetProperty(Topology.Property.memoryAllocation, vmResourcePoolSummary.quickStats.staticMemoryEntitlement.ToString());
                }

                if (getVersionApi() == VcVersion.v2_5) //VMware VI SDK 2.5 doesn't have ResourcePoolSummary.runtime.memory
                {
                    // On 2.5 both limit and usage come from runtime info converted to MB: the
                    // limit kept to two decimals, the used figure to whole MB.
                    p.SetProperty(Topology.Property.memoryLimit, toMB(vmResourcePoolRuntimeInfo.memory.maxUsage, 2).ToString(CultureInfo.InvariantCulture));
                    r.memoryUsed = (long)toMB(vmResourcePoolRuntimeInfo.memory.overallUsage, 0);
                    if (vmResourcePoolRuntimeInfo.memory.overallUsage == 0)
                    {
                        r.memoryUsedPct = 0.0;
                    }
                    else if (vmResourcePoolRuntimeInfo.memory.overallUsage > 0 && r.memoryUsed > 0)
                    {
                        // The percent divides used MB by the limit in MB, so 512 MB used of 2048
                        // gives 25.0.
                        r.memoryUsedPct = Math.Round(r.memoryUsed / toMB(vmResourcePoolRuntimeInfo.memory.maxUsage, 2) * 100, 2);
                    }
                    else
                    {
                        r.memoryUsedPct = 0.0;
                    }
                }
                else
                {
                    if (vmResourcePoolSummary is object && vmResourcePoolSummary.quickStats is object)
                    {
                        // memoryLimit is first set from the configured limit; when that limit is
                        // unspecified or -1, the branch below overwrites it with runtime maxUsage
                        // in MB.
                        p.SetProperty(Topology.Property.memoryLimit, vmResourcePoolConfig.memoryAllocation.limit.ToString(CultureInfo.InvariantCulture));
                        r.memoryUsed = vmResourcePoolSummary.quickStats.hostMemoryUsage;
                        if (vmResourcePoolConfig.memoryAllocation.limitSpecified && vmResourcePoolConfig.memoryAllocation.limit != -1)
                        {
                            // With a set limit, hostMemoryUsage over the limit gives the percent,
                            // e.g. 1024 of 4096 is 25.0; a limit of 0 gives 0.0.
                            r.memoryUsedPct = vmResourcePoolConfig.memoryAllocation.limit > 0 ? Math.Round((double)r.memoryUsed / vmResourcePoolConfig.memoryAllocation.limit * 100, 2) : 0.0;
                        }
                        else
                        {
                            p.SetProperty(Topology.Property.memoryLimit, toMB(vmResourcePoolRuntimeInfo.memory.maxUsage, 2).ToString(CultureInfo.InvariantCulture));
                            // Without a limit the summary's runtime maxUsage, converted to MB, is
                            // the denominator; zero or less gives 0.0.
                            r.memoryUsedPct = vmResourcePoolSummary.runtime.memory.maxUsage > 0 ? Math.Round(r.memoryUsed / toMB(vmResourcePoolSummary.runtime.memory.maxUsage, 2) * 100, 2) : 0.0;
                        }
                    }
                }

                // The pool's VM counts come from _deletedNodeList entries whose resourcePoolId, or
                // failing that vAppId, equals p.Id; entries with neither are skipped.
                foreach (TopologyNode deletedNode in _deletedNodeList)
                {
                    string poolId = deletedNode.GetProperty(Topology.Property.resourcePoolId);

                    if (string.IsNullOrEmpty(poolId))
                    {
                        poolId = deletedNode.GetProperty(Topology.Property.vAppId);
                    }

                    if (string.IsNullOrEmpty(poolId))
                    {
                        NTrace.post(2, TID, "updateResourcePool: No poolId,skipping " + deletedNode.Id);
                        continue;
                    }

                    // The VM's pool id is the pool node's id, matched exactly.
                    if (string.Equals(p.Id, poolId, StringComparison.Ordinal))
                    {
                        // Each state test is separate, and vmTotal rises for every matching VM
                        // whatever its state, so a VM in none of the three states still counts in
                        // the total.
                        if (isActive(deletedNode.GetProperty(Topology.Property.powerState)))
                        {
                            r.vmActive++;
                        }
                        if (isShutdown(deletedNode.GetProperty(Topology.Property.powerState)))
                        {
                            r.vmShutdown++;
                        }
                        if (isSuspended(deletedNode.GetProperty(Topology.Property.powerState)))
                        {
                            r.vmSuspended++;
                        }
                        r.vmTotal++;
                    }
                }

                // The record is stored only after every step above succeeded; an exception
                // anywhere earlier keeps the pool out of newStats and so out of the later roll-up.
                newStats.resourcePool[r.EntityID] = r;

                {
                    Dictionary<string, string> customAttributes = GetCustomAttributes(vmResourcePoolProperties);
                    SetCustomAttributes(customAttributes, p, CylenoCustomTag3Name, Topology.Property.custom3);
                }
            }
            catch (Exception ex)
            {
                NTrace.error("VP180", TID, _t, "gatherResourcePool failed, " + ex.Message);
            }

            NTrace.post(4, TID, "End gatherResourcePool, p: " + p.Id);
        }
        #endregion Gather cluster and resource pool data

        /// <summary>
        /// Collects stats for every VM node whose host property equals this host's Id, adding
        /// counts to the host record hs found under the host's entity id.
        /// </summary>
        private void gatherVMStats(TopologyNode host, VMwareStatsCollection newStats)
        {
            NTrace.post(3, TID, "Begin gatherVMStats, host: " + host.Id);
            int startTime = Tally.startTimer("gatherVMStats");
            string entityID = VMwareHostStats.makeEntityID(getHostname(host.Name));
            // hs is the host record already stored in newStats.hostStats; this method only adds to
            // it.
            VMwareHostStats hs = (VMwareHostStats)newStats.hostStats[entityID];
            // All VM nodes under the topology root are fetched and filtered by host below, so each
            // host call scans the whole VM list.
            List<TopologyNode> vmList = _topo.GetChildren(_topo.Root, TopologyNode.NodeTypeEnum.VirtualMachine, true);

            // When the topology holds no VMs at all, counts for this host come from
            // _deletedNodeList instead: its VM nodes on this host, leaving out those whose
            // isTemplate is true in any letter case.
            if (vmList.Count == 0)
            {
                var vmNodes = _deletedNodeList.Where(node => node.Type == TopologyNode.NodeTypeEnum.VirtualMachine
                                                            && string.CompareOrdinal(node.GetProperty(Topology.Property.host), host.Id) == 0
                                                            && string.Compare(node.GetProperty(Topology.Property.isTemplate), "true", StringComparison.OrdinalIgnoreCase) != 0);

                foreach (TopologyNode deletedNode in vmNodes)
                {
                    // Every such VM adds to vmTotal, while the state checks form an else-if chain,
                    // so at most one state count rises per VM.
                    hs.vmTotal++;

                    if (isActive(deletedNode.GetProperty(Topology.Property.powerState)))
                    {
                        hs.vmActive++;
                    }
                    else if (isShutdown(deletedNode.GetProperty(Topology.Property.powerState)))
                    {
                        hs.vmShutdown++;
                    }
                    else if (isSuspended(deletedNode.GetProperty(Topology.Property.powerState)))
                    {
                        hs.vmSuspended++;
                    }
                }
            }

            foreach (TopologyNode child in vmList)
            {
                String vmHost = child.GetProperty(Topology.Property.host);
                // VMs with no host property or another host are skipped.
                if (vmHost != null && vmHost == host.Id)
                {
                    var vmStats = new VMwareVMStats();
                    var vmStatsProperties = new VMwareVMProperties();
                    try
                    {
                        // gather1VMsInfo returns the VM's property cache, or null when there is
                        // nothing to collect; every later step reads from that cache.
                        Hashtable cacheVM = gather1VMsInfo(host, child, vmStats, vmStatsProperties, newStats, hs);
                        if (cacheVM != null)
                        {
                            NTrace.post(3, TID, "Gathering VM data, VM[" + child.Id + "]: " + child.Name + ", host: " + hs.hostName);
                            // These tables are created fresh for each VM and passed between the
                            // steps below, so their order matters: the CPU and disk steps receive
                            // them before gatherDatastoreVmStats reads the datastore table last.
                            var statsDiskTbl = new Dictionary<string, VMwareVMDiskStats>();
                            var statsNetTbl = new Dictionary<string, VMwareVMNetStats>();
                            var statsDatastoreTbl = new Dictionary<string, VMwareDatastoreVmStats>();
                            gather1VMsCPUStats(child, statsDiskTbl, statsNetTbl, cacheVM, vmStats, vmStatsProperties, hs);
                            gather1VMsDiskProperties(child, cacheVM, vmStatsProperties, newStats, vmStats);
                            gather1VMsDiskStats(child, statsDiskTbl, vmStatsProperties, newStats, vmStats, statsDatastoreTbl);
                            gather1VMsNetStats(child, cacheVM, vmStatsProperties, newStats, vmStats, statsNetTbl);
                            gatherVMsExtraConfig(child, cacheVM, vmStatsProperties);
                            gather1MemoryStats(child, cacheVM, vmStats, newStats);
                            gatherDatastoreVmStats(newStats, child, cacheVM, vmStats, host, statsDatastoreTbl);
                        }
                        else if (isActive(child.GetProperty(Topology.Property.powerState)))
                        {
                            // An active VM with no cache is only traced; an inactive one is
                            // skipped without a trace.
                            NTrace.post(2, TID, "Guest " + child.Id + " inactive, no stats collected for " + child.Name + " on host " + vmStats.hostName);
                        }
                    }
                    catch (Exception e)
                    {
                        // A failure in any step is logged with its stack trace and ends work on
                        // this VM only; the loop moves on to the next VM.
                        NTrace.error("VP190", TID, _t, "Failure on " + child.Name + "[" + child.Id + "], " + e.Message + ", " + e.StackTrace);
                    }
                }
            }
            Tally.stopTimer(startTime);
            // The count traced is the size of the whole VM list, not the number found on this
            // host.
            NTrace.post(3, TID, "End gatherVMStats, host: " + host.Id + ", VMs: " + vmList.Count);
        }
        
        /// <summary>
        /// Builds one VMwareDatastoreVmStats per datastore the VM uses, from the storage info in
        /// the VM cache, and merges them into newStats.datastoreVmStats; for API 2.5 nothing is
        /// done.
        /// </summary>
        private void gatherDatastoreVmStats(VMwareStatsCollection newStats, TopologyNode child, Hashtable cache, VMwareVMStats vmStats, TopologyNode host, Dictionary<string, VMwareDatastoreVmStats> statsDatastoreTbl)
        {

            try
            {
                NTrace.post(4, TID, "Begine gatherDatastoreVmStats, VM: " + child.Id);
                if (getVersionApi() > VcVersion.v2_5)
                {
                    VirtualMachineStorageInfo virtualMachineStorageInfo = (VirtualMachineStorageInfo)cache["storage"];
                    assert(virtualMachineStorageInfo, "VirtualMachineStorageInfo", child);
                    Hashtable cacheVmDatastoreStats = new Hashtable();
                    // A null perDatastoreUsage is treated as no datastores.
                    for (int i = 0; virtualMachineStorageInfo.perDatastoreUsage != null &&
                                    i < virtualMachineStorageInfo.perDatastoreUsage.Length; i++)
                    {
                        VMwareDatastoreVmStats datastoreStats = new VMwareDatastoreVmStats();
                        string datastoreMorId = virtualMachineStorageInfo.perDatastoreUsage[i].datastore.Value;
                        string datastoreUrl = mapDatastoreIdToDatastoreUrl(datastoreMorId);
                        datastoreStats.vmName = child.Name;
                        datastoreStats.hostName = host.Name;
                        datastoreStats.vmUniqueId = vmStats.vmUniqueId;
                        // The datastore id joins the target host name, the datastore reference
                        // value and its URL with colons.
                        datastoreStats.datastoreId = _client.getTarget().hostname + ":" + datastoreMorId + ":" + datastoreUrl;
                        datastoreStats.datastoreName = mapDatastoreIdToDatastoreName(datastoreMorId);
                        // usedStorageGB is the committed byte count converted to GB.
                        datastoreStats.usedStorageGB = toGbFromByte(virtualMachineStorageInfo.perDatastoreUsage[i].committed);
                        VMwareDatastoreVmStats diskStats;
                        // Latency and usage figures are copied from the per-VM table under the key
                        // vmName:datastoreName; with no entry they stay at their defaults.
                        if (statsDatastoreTbl.TryGetValue(datastoreStats.vmName + ":" + datastoreStats.datastoreName, out diskStats))
                        {
                            datastoreStats.writeLatency = diskStats.writeLatency;
                            datastoreStats.readLatency = diskStats.readLatency;
                            datastoreStats.commands = diskStats.commands;
                            // maxDiskLatency is the larger of write and read latency, so write 12
                            // and read 8 give 12.
                            datastoreStats.maxDiskLatency = diskStats.writeLatency > diskStats.readLatency ? diskStats.writeLatency : diskStats.readLatency;
                            datastoreStats.usageRate = diskStats.usageRate;
                        }
                        // Rows are keyed vmName:datastore reference value. Hashtable.Add throws on
                        // a repeated key; the catch then logs it, and since copying happens only
                        // after the loop, none of this VM's rows reach newStats.
                        cacheVmDatastoreStats.Add(datastoreStats.vmName + ":" + datastoreMorId, datastoreStats);
                    }
                    foreach (String key in cacheVmDatastoreStats.Keys)
                    {
                        // Assigning through the indexer replaces any row already stored under the
                        // same key.
                        newStats.datastoreVmStats[key] = cacheVmDatastoreStats[key];
                    }
                }
            }
            catch (Exception e)
            {
                NTrace.post(1, TID, "gatherDatastoreVmStats failed. " + e.ToString());
            }
            finally
            {
                // The finally block traces the end even after an exception.
                NTrace.post(4, TID, "End gatherDatastoreVmStats, VM: " + child.Id);
            }
        }
        #region gatherHostSwapInOut
        /// <summary>
        /// Adds one VM's swap-in and swap-out totals to running per-host sums in _oldSwapin and
        /// _oldSwapout, creating the entry with a host's first VM; nothing here resets the sums.
        /// </summary>
        private void gatherForHostSwapInOut(string HostName, long SwapIn, long SwapOut)
        {
            if (_oldSwapin.ContainsKey(HostName))
                _oldSwapin[HostName] = (long)_oldSwapin[(HostName)] + SwapIn;
            else
                _oldSwapin.Add(HostName, SwapIn);

            if (_oldSwapout.ContainsKey(HostName))
                _oldSwapout[HostName] = (long)_oldSwapout[(HostName)] + SwapOut;
            else
                _oldSwapout.Add(HostName, SwapOut);
        }

        /// <summary>
        /// Adds one VM's swap rate to the host's running sum, so two VMs at 1.5 and 2.0 on one host
        /// give 3.5.
        /// </summary>
        private void calculateHostSwapRate(string HostName, double SwapRateForVM)
        {
            if (_oldSwapRateHost.ContainsKey(HostName))
                _oldSwapRateHost[HostName] = (double)_oldSwapRateHost[(HostName)] + SwapRateForVM;
            else
                _oldSwapRateHost.Add(HostName, SwapRateForVM);
            NTrace.post(4, TID, "Memory swap rate for host:[" + HostName + "] increased " + SwapRateForVM);
        }
        #endregion

        /// <summary>
        /// Falls back to a fresh empty table when no query results are held, so a lookup returns
        /// null instead of throwing; nothing is kept in that fallback table.
        /// </summary>
        private Hashtable VmQueryResults { get { return _vmQueryResults != null ? _vmQueryResults : new Hashtable(); } }
        //Memory
        private void gather1MemoryStats(TopologyNode child, Hashtable cache, VMwareVMStats vmStats, VMwareStatsCollection newStats)
        {
            string cmClass = vmStats.GetType().Name;
            NTrace.post(4, TID, "Begin gather1MemoryStats, host:guest " + vmStats.hostName + ":" + child.Id);

            try
            {
                //Memory
                string morid = getMorValue(child.Payload);
                // The VM's query result is looked up by its managed object reference value; with
                // none, no swap figures change for this VM.
                QueryResult r = (QueryResult)VmQueryResults[morid];
                if (r is null)
                {
                    NTrace.post(3, TID, "gather1MemoryStats: No metrics from query");
                }
                else
                {
                    long oldSwapIn = 0;
                    long oldSwapOut = 0;
                    // The three swap tables are created on first use and keep their contents
                    // across cycles.
                    if (_oldSwapinVM == null)
                        _oldSwapinVM = new Hashtable();
                    if (_oldSwapoutVM == null)
                        _oldSwapoutVM = new Hashtable();
                    if (_oldSwapRateHost == null)
                        _oldSwapRateHost = new Hashtable();

                    // The previous cycle's totals for this VM are read and removed, then replaced
                    // by the current totals below; a VM seen for the first time has previous
                    // values of 0.
                    if (_oldSwapinVM.ContainsKey(vmStats.EntityID))
                    {
                        oldSwapIn = (long)_oldSwapinVM[vmStats.EntityID];
                        _oldSwapinVM.Remove(vmStats.EntityID);
                    }
                    if (_oldSwapoutVM.ContainsKey(vmStats.EntityID))
                    {
                        oldSwapOut = (long)_oldSwapoutVM[vmStats.EntityID];
                        _oldSwapoutVM.Remove(vmStats.EntityID);
                    }

                    _oldSwapinVM.Add(vmStats.EntityID, vmStats.memorySwapin);

                    NTrace.post(4, TID, "Memory total swapin for vm:[" + vmStats.vmName + "] = " + vmStats.memorySwapin + " at host:[" + vmStats.hostName + "]");

                    _oldSwapoutVM.Add(vmStats.EntityID, vmStats.memorySwapout);

                    NTrace.post(4, TID, "Memory total swapout for vm:[" + vmStats.vmName + "] = " + vmStats.memorySwapout + " at host:[" + vmStats.hostName + "]");

                    // Both swap totals feed one change figure: swapout 5000 after 3000 plus swapin
                    // 1200 after 1000 gives 2200, which over an interval of 300 is a rate of 7.33.
                    // On a VM's first cycle the whole totals count as change.
                    long swapped = vmStats.memorySwapout - oldSwapOut;
                    swapped = swapped + vmStats.memorySwapin - oldSwapIn;
                    NTrace.post(4, TID, "Memory total swapped for vm:[" + vmStats.vmName + "] = "
                                                 + swapped + " at host:[" + vmStats.hostName + "]");

                    if (newStats.interval > 0)
                    {
                        // Math.Abs keeps the rate non-negative when the combined totals went down.
                        vmStats.memorySwapRate = Math.Round(Math.Abs((double)swapped / newStats.interval), 2); // bytes per second
                        NTrace.post(4, TID, "Memory swap rate for vm:[" + vmStats.vmName + "] = " + vmStats.memorySwapRate
                                                     + " at host:[" + vmStats.hostName + "]");
                    }
                    else
                        NTrace.post(4, TID, "Interval less than 1. Can't calculate memorySwapRate");

                    // The host sums receive the VM's cumulative totals, not the deltas, plus the
                    // rate; with an interval of 0 the rate added is whatever memorySwapRate
                    // already held.
                    gatherForHostSwapInOut(vmStats.hostName, vmStats.memorySwapin, vmStats.memorySwapout);
                    calculateHostSwapRate(vmStats.hostName, vmStats.memorySwapRate);
                }
            }
            catch (Exception e)
            {
                NTrace.error("VP220", TID, _t, "gather1MemoryStats failed, " + e.Message);
            }
            NTrace.post(4, TID, "End gather1MemoryStats, host:guest " + vmStats.hostName + ":" + child.Id);
        }     
    }
}
