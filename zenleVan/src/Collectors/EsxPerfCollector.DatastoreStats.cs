/*
 * Builds per-datastore, per-datastore-cluster (storage pod) and per-host-datastore statistics into
 * a shared VMwareStatsCollection. gatherDatastoreStats(entity, ...) turns the cached datastore
 * rows for one entity into VMwareDatastoreStats in hostDSS. While doing so it adds each member
 * datastore's uncommitted bytes to _storagePodUncommitted. gatherDatastoresClusterStats then reads
 * those hostDSS entries and that running total to compute pod VM counts, free space and pressure,
 * so it relies on the datastore pass having run first. gatherDatastoreHostMetrics walks each
 * host's performance query results and routes every counter to a datastore-level, host-disk or
 * host-datastore record. It raises latency maxima and rate totals on hostDSS entries, then derives
 * IOPS once all hosts are read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ixtaNex;

namespace zenleVan.Collectors
{
    using ixtaNex.Collectors;
    using ixtaNex.Listeners;
    using VimApi60;
    using System.Xml.Serialization;

    public partial class EsxPerfCollector : Collector, SettingsListener, IDisposable, PropertyChangeIF
    {
        /// <summary>
        /// Fills newStats.hostDSCluster with one VMwareDatastoreCluster per storage pod and writes
        /// display properties onto the pod's topology node. Relies on hostDSS and
        /// _storagePodUncommitted having been filled for the same collection.
        /// </summary>
        private void gatherDatastoresClusterStats(VMwareStatsCollection newStats)
        {
            try
            {
                NTrace.post(4, TID, "Begin gatherDatastoresClusterStats, for vc " + _t.hostname);
                // Collects the StoragePod nodes found under the topology root. Each pod is handled
                // independently, but an exception outside the inner try ends the whole loop at the
                // outer catch.
                List<TopologyNode> dataStores = _topo.GetChildren(_topo.Root, TopologyNode.NodeTypeEnum.StoragePod, true);
                foreach (TopologyNode ds in dataStores)
                {
                    // Pods without a cached entry in _datastoresCluster are skipped. The entry is
                    // a Hashtable read by the keys "podStorageDrsEntry" and "summary", and also
                    // handed to GetCustomAttributes.
                    if (_datastoresCluster.ContainsKey(ds.Id))
                    {
                        Hashtable ht = (Hashtable)_datastoresCluster[ds.Id];
                        PodStorageDrsEntry storageDrs = (PodStorageDrsEntry)ht["podStorageDrsEntry"];
                        double vmTotal = 0;
                        // vmTotal sums the VM counts of member datastores as already computed in
                        // hostDSS. A member that never reached hostDSS, for example because it was
                        // inaccessible or another host reported it first, adds nothing.
                        List<TopologyNode> childrenDataStores = _topo.GetChildren(ds, TopologyNode.NodeTypeEnum.Datastore, true);
                        foreach (TopologyNode dataStore in childrenDataStores)
                        {
                            string serviceId = dataStore.GetProperty(Topology.Property.serviceId);
                            // hostDSS is looked up by the datastore node's serviceId with every
                            // "DS:" removed. Nodes without a serviceId are skipped.
                            if (!String.IsNullOrEmpty(serviceId) && newStats.hostDSS.ContainsKey(serviceId.Replace("DS:","")))
                            {
                                VMwareDatastoreStats dss = (VMwareDatastoreStats)newStats.hostDSS[serviceId.Replace("DS:", "")];
                                vmTotal += dss.vmTotal;
                            }
                        }
                        try
                        {
                            // These SDRS, SIOC, automation and datacenter properties sit in their
                            // own try. If any step throws, the exception is logged at level 1 and
                            // the pod still gets its type, capacity and statistics below.
                            assert(storageDrs, "PodStorageDrsEntry", ds);
                            assert(storageDrs.storageDrsConfig, "StorageDrsConfigInfo", ds);
                            assert(storageDrs.storageDrsConfig.podConfig, "StorageDrsPodConfigInfo", ds);
                            ds.SetProperty(Topology.Property.SDRS, setPropetiesByFlag(storageDrs.storageDrsConfig.podConfig.enabled, "Enabled", "Disabled"));
                            ds.SetProperty(Topology.Property.SIOC, setPropetiesByFlag(storageDrs.storageDrsConfig.podConfig.ioLoadBalanceEnabled, "Enabled", "Disabled"));
                            // Only a defaultVmBehavior exactly equal to "automated" maps to "Fully
                            // Automated". Any other value, including null, maps to "Manual".
                            ds.SetProperty(Topology.Property.automationLevel, setPropetiesByFlag(storageDrs.storageDrsConfig.podConfig.defaultVmBehavior == "automated", "Fully Automated", "Manual"));
                            ds.SetProperty(Topology.Property.datacenterName, VimUtil.getDatacenter(ds).Name);
                        }
                        catch (Exception e1)
                        {
                            NTrace.post(1, TID, e1.ToString());
                        }
                        // The pod's type property is copied from the fstype of its first child
                        // node. A pod with no children keeps whatever type it already had.
                        if ((ds.Children != null) && (ds.Children.Count > 0))
                        {
                            ds.SetProperty(Topology.Property.type, ds.Children[0].GetProperty(Topology.Property.fstype));
                        }
                        ds.SetProperty(Topology.Property.vCenterName, _t.hostname);
                        StoragePodSummary storagePodSummary = (StoragePodSummary)ht["summary"];
                        assert(storagePodSummary, "StoragePodSummary", ds);
                        // Capacity is stored in GB, rounded to two places. For example,
                        // 214748364800 bytes becomes "200".
                        ds.SetProperty(Topology.Property.capacity, toGbFromByte(storagePodSummary.capacity).ToString());
                        VMwareDatastoreCluster stat = new VMwareDatastoreCluster();
                        stat.vmTotal = vmTotal;
                        stat.vcName = _t.hostname;
                        stat.clusterId = ds.Id;
                        stat.clusterName = ds.Name;
                        // The pod node's serviceId is overwritten with the id created by the
                        // statistics object, after clusterId and clusterName have been set on it.
                        ds.SetProperty(Topology.Property.serviceId, stat.createServiceId());
                        stat.freeGB = toGbFromByte(storagePodSummary.freeSpace);
                        // With zero capacity the percentages and pressure keep their initial
                        // values, which avoids dividing by zero GB.
                        if (storagePodSummary.capacity != 0)
                        {
                            // Example: capacity 200 GB and free 50 GB give freePct 25 and usedPct
                            // 75.
                            stat.freePct = Math.Round((stat.freeGB / toGbFromByte(storagePodSummary.capacity)) * 100, 2);
                            stat.usedPct = Math.Round(100 - stat.freePct, 2);
                            if (_storagePodUncommitted.ContainsKey(stat.clusterId))
                            {
                                // Pressure counts used space plus uncommitted space as a share of
                                // capacity. Example: capacity 200 GB, free 50 GB and 20 GB
                                // uncommitted give (200 - 50 + 20) * 100 / 200 = 85.
                                stat.pressure = Math.Round(((toGbFromByte(storagePodSummary.capacity) - stat.freeGB + toGbFromByte(_storagePodUncommitted[stat.clusterId])) * 100) / toGbFromByte(storagePodSummary.capacity), 2);
                            }
                            else
                            {
                                // The pod has no uncommitted total when none of its datastores
                                // passed through gatherDatastoreStats with this pod's name.
                                // Pressure then stays at its initial value.
                                NTrace.post(3, TID, "Uncommitted value wasn't calculate for storage pod id " + stat.clusterId);
                            }
                        }
                        Dictionary<string, string> customAttributes = GetCustomAttributes(ht);
                        SetCustomAttributes(customAttributes, ds, CylenoCustomTag3Name, Topology.Property.custom3);

                        // Assigning by EntityID replaces any earlier statistics stored for the
                        // same pod.
                        newStats.hostDSCluster[stat.EntityID] = stat;
                    }
                }
            }
            catch (Exception e)
            {
                // The error is logged with code VP330 and is not rethrown. Pods handled before the
                // failure stay in hostDSCluster.
                NTrace.error("VP330", TID, _t, "gatherDatastoresClusterStats failed, " + NTrace.getMessage(e) + NL + e.StackTrace);
            }
            finally
            {
                NTrace.post(4, TID, "End gatherDatastoreStats, for vc " + _t.hostname);
            }
        }
        /// <summary>
        /// Picks one of two labels from a boolean. It is used for the Enabled or Disabled style
        /// properties.
        /// </summary>
        private static string setPropetiesByFlag(bool flag, string returnIfTrue, string returnIfFalse)
        {
            if (flag)
            {
                return returnIfTrue;
            }
            return returnIfFalse;
        }
        /// <summary>
        /// Converts bytes to binary gigabytes (2^30) rounded to two decimals. For example,
        /// 1610612736 bytes gives 1.5 and 1000000 bytes gives 0.
        /// </summary>
        private static double toGbFromByte(double Byte)
        {
            return Math.Round((Byte / Math.Pow(2, 30)), 2);
        }
        /// <summary>
        /// Same conversion with 2^40. For example, 1099511627776 bytes gives 1.
        /// </summary>
        private static double toTBFromByte(double Byte)
        {
            return Math.Round((Byte / Math.Pow(2, 40)), 2);
        }
        /// <summary>
        /// Turns the cached rows in _datastoresHost[entity] into VMwareDatastoreStats entries in
        /// hostDSS and returns the collection, creating one if null was passed. Each row is an
        /// object[] whose slots are read by the casts below: 0 info, 1 summary, 3 custom
        /// attributes, 4 pod name, 5 SIOC info, 6 parent reference, 7 VM references.
        /// </summary>
        private VMwareStatsCollection gatherDatastoreStats(string entity, VMwareStatsCollection newStats)
        {
            NTrace.post(4, TID, "Begin gatherDatastoreStats, for vc " + entity);
            // trace records the step and row index reached, so the error log at the catch shows
            // where a failure happened, for example "C:3".
            string trace = "A";
            if (newStats == null)
            {
                newStats = new VMwareStatsCollection();
            }

            try
            {
                // A missing entry gives a null list, and the loop then does not run.
                ArrayList list = (ArrayList)_datastoresHost[entity];
                for (int i = 0; (list != null) && (i < list.Count); i++)
                {
                    object[] ob = (object[])list[i];
                    DatastoreInfo dsInfo = (DatastoreInfo)ob[0];
                    DatastoreSummary summary = (DatastoreSummary)ob[1];
                    StorageIORMInfo sioc = (StorageIORMInfo)ob[5];
                    ManagedObjectReference datastoreType = (ManagedObjectReference)ob[6];
                    ManagedObjectReference[] vms = (ManagedObjectReference[])ob[7];

                    // Gather only DS of hosts with access specified
                    if (entity == _t.hostname || (summary.multipleHostAccessSpecified && !summary.multipleHostAccess &&  (datastoreType.type != TopologyNode.NodeTypeEnum.StoragePod.ToString())))
                    {
                        trace = "B:" + i;
                        VMwareDatastoreStats stat = new VMwareDatastoreStats();
                        stat.vcName = _t.hostname;
                        stat.datastoreId = summary.datastore.Value;
                        stat.datastoreName = dsInfo.name;
                        stat.url = dsInfo.url;
                        stat.fsType = summary.type;
                        // A null VM array counts as zero VMs.
                        stat.vmTotal = (vms != null) ? vms.Length : 0;

                        // The mount point depends on the info subtype: VMFS uses "/vmfs/volumes/"
                        // plus the name, NAS uses the remote path, local uses its path, and
                        // anything else falls back to the VMFS form.
                        if (dsInfo is VmfsDatastoreInfo)
                        {
                            stat.mountPoint = "/vmfs/volumes/" + ((VmfsDatastoreInfo)dsInfo).name;
                            // The file system type becomes "vmfs" plus the first character of the
                            // VMFS version. For example, version "6.82" gives "vmfs6".
                            stat.fsType = "vmfs" + ((VmfsDatastoreInfo)dsInfo).vmfs.version.Substring(0, 1);
                        }
                        else if (dsInfo is NasDatastoreInfo)
                        {
                            stat.mountPoint = ((NasDatastoreInfo)dsInfo).nas.remotePath;
                        }
                        else
                        {
                            LocalDatastoreInfo ldsi = dsInfo as LocalDatastoreInfo;
                            stat.mountPoint = (ldsi != null) ? ldsi.path : "/vmfs/volumes/" + dsInfo.name;
                        }

                        trace = "C:" + i;
                        // Free space and size are in GB, and diskUse is their difference. Because
                        // each is rounded separately, diskUse can differ slightly from the rounded
                        // used bytes.
                        stat.free = toGbFromByte(summary.freeSpace);
                        stat.diskSize = toGbFromByte(summary.capacity);
                        stat.diskUse = stat.diskSize - stat.free;
                        if (stat.diskSize > 0)
                        {
                            // Example: diskSize 100 GB and free 25 GB give usedPct 100 - 25 = 75.
                            // A size of zero forces 0, which avoids a division by zero.
                            stat.usedPct = Math.Round((100.0 - (stat.free / stat.diskSize) * 100.0), 2);
                        }
                        else
                        {
                            stat.usedPct = 0;
                        }
                        if (ob[4] != null)
                        {
                            // The pod is found by the name stored in slot 4. When a node exists,
                            // the stat is linked to it, and the pod's uncommitted bytes grow by
                            // this datastore's uncommitted value.
                            TopologyNode storagePodNode = _topo.FindByName((string)ob[4], TopologyNode.NodeTypeEnum.StoragePod);
                            if (storagePodNode != null)
                            {
                                stat.datastoreClusterId = _t.hostname + ":" + storagePodNode.Id;
                                stat.datastoreClusterName = storagePodNode.Name;
                                if (_storagePodUncommitted.ContainsKey(storagePodNode.Id))
                                {
                                    // The total is kept per pod id across the datastores seen.
                                    // gatherDatastoresClusterStats divides the GB form of this sum
                                    // by pod capacity.
                                    _storagePodUncommitted[storagePodNode.Id] += summary.uncommitted;
                                }
                                else
                                {
                                    _storagePodUncommitted.Add(storagePodNode.Id, summary.uncommitted);
                                }
                            }
                        }
                        if (getVersionApi() >= VcVersion.VMAPI50)
                        {
                            // Provisioned space is capacity plus uncommitted minus free, all in
                            // bytes before conversion. For example, 100 GB + 30 GB - 40 GB gives
                            // 90 GB.
                            stat.provisioned = toGBround((summary.capacity + summary.uncommitted) - summary.freeSpace, 2);
                            if (stat.diskSize > 0)
                            {
                                // Example: diskUse 60 GB, 30 GB uncommitted and diskSize 100 GB
                                // give pressure (60 + 30) * 100 / 100 = 90.
                                stat.pressure = Math.Round((stat.diskUse + toGbFromByte(summary.uncommitted)) * 100 / stat.diskSize, 2);
                            }
                            else
                            {
                                stat.pressure = 0;
                            }
                        }
                        else
                        {
                            // For API versions below VMAPI50 there is no uncommitted figure, so
                            // provisioned equals used space and pressure equals usedPct.
                            stat.provisioned = Math.Round(stat.diskUse, 2);
                            stat.pressure = stat.usedPct;
                        }
                        // Update DatastoreBrowsInfo: Datastore Unknown size
                        DatastoreBrowsInfo browsInfo = null;
                        // Don't change for QuerryStats
                        if (getVersionApi() > VcVersion.VMAPI50 && _DatastoreVmCommited != null && this is VcPerfCollector)  // It's for VC v6
                        {
                            // Update Reported size. For check that all files, which was reported in VM*DatastoreCommitedGB, from DS are reported in DatastoreDiskSize.
                            if (_DatastoreVmCommited.TryGetValue(stat.datastoreId, out browsInfo))
                            {
                                // The cached browse info is refreshed with this pass's size and
                                // free space. unknownFilesGB is then used space minus the GB the
                                // cache attributes to VM files. Example: 100 GB size, 40 GB free
                                // and 50 GB committed give 10.
                                browsInfo.Size = stat.diskSize;
                                browsInfo.FreeSize = stat.free;
                                stat.unknownFilesGB = Math.Round(browsInfo.Size - browsInfo.FreeSize - toGbFromByte(browsInfo.VmCommited), 2);
                            }
                            else
                            {
                                // Without a cached entry, a new DatastoreBrowsInfo is built only
                                // to compute unknownFilesGB from its VmCommited value. It is not
                                // added to _DatastoreVmCommited here.
                                browsInfo = new DatastoreBrowsInfo(this);
                                browsInfo.Size = stat.diskSize;
                                browsInfo.FreeSize = stat.free;
                                browsInfo.DatastoreId = stat.datastoreId;
                                stat.unknownFilesGB = Math.Round(browsInfo.Size - browsInfo.FreeSize - toGbFromByte(browsInfo.VmCommited), 2);
                            }
                        }

                        // Records the datastore's URL under its name in the dsUrl family of the
                        // StateManager.
                        StateManager.getInstance().set(StateManager.Family.dsUrl, stat.datastoreName, stat.url, stat.datastoreName);

                        Dictionary<string, string> expectedCustomAttributes = (Dictionary<string, string>)ob[3];

                        if (summary.accessible)
                        {
                            // The DatastoreMgmt key joins vcName, datastoreId and url. A non-null
                            // return names the host that already reported this datastore, and only
                            // the first reporter's stat goes into hostDSS.
                            string parent = DatastoreMgmt.getInstance().add(stat.hostName, stat.vcName + stat.datastoreId + stat.url);
                            if (parent != null)
                            {
                                // it is already a member of the tree, no need to add it.
                                NTrace.post(4, TID, "Host " + parent + " already reported datastore " + stat.url);
                            }
                            else
                            {
                                trace = "D:" + i;
                                newStats.hostDSS[stat.EntityID] = stat;
                            }
                        }
                        else
                        {
                            // Inaccessible datastores are logged and never stored in hostDSS, but
                            // the code below still runs for them.
                            NTrace.post(3, TID, string.Concat("Datastore ", stat.datastoreName, "(", stat.url, ") is inaccessible."));
                        }

                        trace = "E:" + i;
                        string dsType = "";
                        // This is an exact type check, unlike the is test above. A subclass of
                        // VmfsDatastoreInfo would leave dsType empty.
                        if (dsInfo.GetType() == typeof(VmfsDatastoreInfo))
                            dsType = ((VmfsDatastoreInfo)dsInfo).vmfs.version;

                        // A null SIOC object counts as disabled.
                        stat.iormConfiguration = setPropetiesByFlag((sioc != null) && sioc.enabled, "Enabled", "Disabled");
                        string moRef = summary.datastore.Value;
                        // addPropertiesToDatastore is called for every row that passed the filter,
                        // whether or not it was stored in hostDSS.
                        addPropertiesToDatastore(stat, null, dsType, moRef, expectedCustomAttributes);

                    }
                }
            }
            catch (Exception e)
            {
                // The trace marker is added to the log, and the partly filled collection is still
                // returned.
                NTrace.error("VP330", TID, _t, "gatherDatastoreStats failed, " + NTrace.getMessage(e) + " @" + trace + NL + e.StackTrace);
            }
            finally
            {
                NTrace.post(4, TID, "End gatherDatastoreStats, vc " + entity);
            }
            return newStats;

        }

        /// <summary>
        /// Reads each host's datastore performance results into newStats. Each counter becomes a
        /// datastore-level value, a host-disk value or a per-host-datastore value, and running
        /// maxima and totals are raised on the matching hostDSS entries. After all hosts are read,
        /// IOPS are derived for host disks and host-datastore pairs, and the pairs are merged into
        /// newStats.datastoreHostStats. hostDSS must already hold this pass's datastores for
        /// latency and totals to be recorded.
        /// </summary>
        private void gatherDatastoreHostMetrics(VMwareStatsCollection newStats)
        {
            NTrace.post(4, TID, "Begin gatherDatastoreHostMetrics, vc " + _t.hostname);
            try
            {
                if (newStats == null)
                {
                    NTrace.post(4, TID, "newStats is null. VCName " + _t.hostname);
                    newStats = new VMwareStatsCollection();
                }
                // With no Datastore nodes, or no hosts with datastores, the method returns before
                // reading any results. The finally block still logs the end.
                List<TopologyNode> disks = _topo.GetChildren(_topo.Root, TopologyNode.NodeTypeEnum.Datastore, true);
                if (((disks == null) || (disks.Count == 0)))
                {
                    NTrace.post(4, TID, "no datastores for " + _t.hostname);
                    return;
                }
                if ((_datastoresHostNames == null) || (_datastoresHostNames.Count == 0))
                {
                    NTrace.post(4, TID, "no hosts for datastores. [" + _t.hostname + "]");
                    return;
                }
                // These type names let isMember decide whether a counter belongs to host-datastore
                // records, host-disk records or, failing both, datastore records.
                string typeDatastoreHostStats = new VMwareDatastoreHostStats().GetType().Name; // to be used in isMember for fields exclusive to datastoreHost. E.g. reads
                string typeHostDiskStats = new VMwareHostDiskStats().GetType().Name; // to be used in isMember for fields exclusive to host disk, e.g. reads
                // dss holds one VMwareDatastoreHostStats per "hostName:instance" key for the whole
                // run. It is merged into newStats only after every host is read.
                Hashtable dss = new Hashtable(); // created for updating iops values after the loop
                // v4Vector collects "hostName:instance" keys where no host-datastore record could
                // be built for a latency, queue depth, read or write counter. The IOPS loop uses
                // these keys to choose its formula.
                Dictionary<string, int> v4Vector = new Dictionary<string, int>();
                // instSecs ends up holding the sampleSecs of the last result row read. It stays 0
                // when no rows are read.
                int instSecs = 0;
                foreach (string hostMor in _datastoresHostNames.Keys)
                {
                    string hostName = "";
                    // The host name comes from the "name" key of the host's Hashtable. An empty
                    // table leaves it as "".
                    if (((Hashtable)_datastoresHostNames[hostMor]).Count > 0)
                    {
                        hostName = ((Hashtable)_datastoresHostNames[hostMor])["name"].ToString();
                    }

                    // Hosts without a cached query result are skipped.
                    QueryResult results = (QueryResult)_hostDatastoreQueryResults[hostMor];
                    if (results == null)
                    {
                        NTrace.post(4, TID, "_hostDatastoreQueryResults for " + hostMor + " is null.");
                        continue;
                    }

                    // A host missing from the topology is looked for in both deleted-node lists.
                    // SingleOrDefault throws if a list holds the same id twice, which ends at the
                    // outer catch. A host found nowhere is skipped.
                    TopologyNode host = _topo.GetNode(hostMor);
                    //Search host in deleted at host with cluster
                    if (host == null)
                    {
                        host = _deletedNodeList.SingleOrDefault(hostnode => hostnode.Id.Equals(hostMor));
                        // Search _deletedhostWithoutClusterList
                        if (host == null)
                        {
                            host = _deletedHostWithoutClusterList.SingleOrDefault(hostnode => hostnode.Id.Equals(hostMor));
                        }
                    }
                    // Check to see if host is deleted to see if we should not get the stats for the host (it doesn't exist anymore)
                    if (host != null)
                    {
                        // find related disks at host

                        List<TopologyNode> disks_host = _topo.GetChildren(host, TopologyNode.NodeTypeEnum.HostDisk, true);

                        TopologyNode dataCenterHost = VimUtil.getDatacenter(host); 

                        // These per-host caches are passed to every gatherHostDiskStats call for
                        // this host's results.
                        Dictionary<string, string> storagePodsByHost = new Dictionary<string, string>();
                        Dictionary<string, string> vmwareDiskNameHash = new Dictionary<string, string>();
                        Dictionary<string, string> diskUuidByDisk = new Dictionary<string, string>();

                        // counterId, instance and result are parallel arrays indexed by n up to
                        // instanceCount.
                        for (int n = 0; n < results.instanceCount; n++)
                        {
                            instSecs = results.sampleSecs;
                            int id = results.counterId[n];
                            string instance = results.instance[n];    // This is the instance name for non-aggregate instances
                            long result = results.result[n];
                            // Counter ids with no name in the datastore counter group are ignored.
                            string expectedCounterName = _counters.lookupLorbetiaName(id, Counters.counterGroup.datastore);
                            if (expectedCounterName == null)
                            {
                                NTrace.post(4, TID, "Ignoring unexpected counter, id=" + id);
                                continue;
                            }

                            // Counters that belong to neither host-datastore nor host-disk records
                            // are handed to the datastore-level overload, which may update several
                            // hostDSS entries.
                            if (!isMember(expectedCounterName, typeDatastoreHostStats) && !isMember(expectedCounterName, typeHostDiskStats))
                            {
                                gatherDatastoreStats(newStats, instance, result, expectedCounterName);
                                continue;
                            }

                            // else, the expected counter is of host type
                            if (string.IsNullOrEmpty(instance))
                            {
                                // Host-level counters without an instance name cannot be tied to a
                                // datastore or disk and are dropped.
                                continue;
                            }
                            
                            // For API versions above VMAPI50 with a client version string lacking
                            // "4.0", host-disk counters go straight to gatherHostDiskStats and no
                            // host-datastore record is made. Only reads and writes are forwarded;
                            // other host-disk fields are dropped.
                            if ( getVersionApi() > VcVersion.VMAPI50 && !_client.getVersion().Contains("4.0") && isMember(expectedCounterName, typeHostDiskStats))
                            {
                                string fieldName = _counters.getFieldName(expectedCounterName);
                                if (fieldName == "reads" || fieldName == "writes")
                                {
                                    gatherHostDiskStats(newStats, hostMor, hostName, instance, result, fieldName, diskUuidByDisk, storagePodsByHost, vmwareDiskNameHash, false);
                                }
                                continue;
                            }
                            // A record is created once per host and instance, and later counters
                            // for the same pair update it.
                            VMwareDatastoreHostStats datastoreHostStats = (VMwareDatastoreHostStats)dss[hostName + ":" + instance];
                            if (datastoreHostStats == null)
                            {
                                // When no datastore matches the instance, latency, queue depth,
                                // read and write counters are recorded as host-disk values. The
                                // returned disk node, if any, is used to build the record, and a
                                // still-missing record marks the key in v4Vector.
                                datastoreHostStats = CreateDatastoreHostStats(disks_host, hostName, disks, dataCenterHost, instance);
                                if (datastoreHostStats == null)
                                {
                                    string fieldName = _counters.getFieldName(expectedCounterName);
                                    if ((fieldName == "deviceReadLatency") || (fieldName == "deviceWriteLatency") || (fieldName == "maxQueueDepth") || (fieldName == "reads") || (fieldName == "writes"))
                                    {
                                        TopologyNode disk = gatherHostDiskStats(newStats, hostMor, hostName, instance, result, fieldName, diskUuidByDisk, storagePodsByHost, vmwareDiskNameHash, true);
                                        if (disk != null)
                                        {
                                            datastoreHostStats = InstantiateDatastoreHostStats(host.Name, disk);
                                        }
                                        if ((!v4Vector.ContainsKey(hostName + ":" + instance)) && (datastoreHostStats == null))
                                        {
                                            v4Vector.Add(hostName + ":" + instance, results.sampleSecs);
                                        }
                                    }
                                }
                                if (datastoreHostStats == null)
                                {
                                    continue;
                                }
                                // Only a successfully built record is stored. Counters for an
                                // unmatched instance are skipped after the host-disk handling
                                // above.
                                dss.Add(hostName + ":" + instance, datastoreHostStats);
                            }
                            string fieldName2 = _counters.getFieldName(expectedCounterName);
                            if ((fieldName2 == "deviceReadLatency") || (fieldName2 == "deviceWriteLatency") || (fieldName2 == "maxQueueDepth") || (fieldName2 == "reads") || (fieldName2 == "writes"))
                            {
                                // NFS records forward all five fields to gatherHostDiskStats.
                                // Other file systems forward only the two latencies and queue
                                // depth.
                                if ((datastoreHostStats.fstype == "NFS") || (datastoreHostStats.fstype != "NFS" && (fieldName2 == "deviceReadLatency" || fieldName2 == "deviceWriteLatency" || fieldName2 == "maxQueueDepth")))
                                {
                                    gatherHostDiskStats(newStats, hostMor, hostName, instance, result, fieldName2, diskUuidByDisk, storagePodsByHost, vmwareDiskNameHash, true);
                                }

                                if ((fieldName2 == "deviceReadLatency") || (fieldName2 == "deviceWriteLatency"))
                                {
                                    // exclude the possibility of accounting for spikes done in the period
                                    if (_maxLatencySpikesInSeconds > 0 && isExceeded(result))
                                    {
                                        NTrace.post(4, TID,
                                            "will be ignore result that exceeds MaxLatencySpikesInSeconds=" + this._maxLatencySpikesInSeconds +
                                             " lorbetiaName=" + fieldName2 + " id=" + id + " instance=" + instance + " result=" + result);
                                    }
                                    else
                                    {
                                        // The maximum latency is raised on this host-datastore
                                        // record. On the matching hostDSS entry, the overall, read
                                        // and write maxima are raised too, and the read and write
                                        // maxima record which host reported them.
                                        datastoreHostStats.maxDeviceLatency = (result > datastoreHostStats.maxDeviceLatency) ? result : datastoreHostStats.maxDeviceLatency;
                                        if (newStats.hostDSS != null && newStats.hostDSS.ContainsKey(datastoreHostStats.datastoreId))
                                        {
                                            if (result > ((VMwareDatastoreStats)newStats.hostDSS[datastoreHostStats.datastoreId]).maxDeviceLatency)
                                            {
                                                ((VMwareDatastoreStats)newStats.hostDSS[datastoreHostStats.datastoreId]).maxDeviceLatency = result;
                                            }

                                            if (fieldName2 == "deviceReadLatency" && result > ((VMwareDatastoreStats)newStats.hostDSS[datastoreHostStats.datastoreId]).maxDeviceReadLatency)
                                            {
                                                ((VMwareDatastoreStats)newStats.hostDSS[datastoreHostStats.datastoreId]).maxDeviceReadLatency = result;
                                                ((VMwareDatastoreStats)newStats.hostDSS[datastoreHostStats.datastoreId]).maxDeviceReadLatencyHost = host.Name;
                                            }
                                            if (fieldName2 == "deviceWriteLatency" && (result > ((VMwareDatastoreStats)newStats.hostDSS[datastoreHostStats.datastoreId]).maxDeviceWriteLatency))
                                            {
                                                ((VMwareDatastoreStats)newStats.hostDSS[datastoreHostStats.datastoreId]).maxDeviceWriteLatency = result;
                                                ((VMwareDatastoreStats)newStats.hostDSS[datastoreHostStats.datastoreId]).maxDeviceWriteLatencyHost = host.Name;
                                            }

                                        }

                                    }
                                }
                            }
                            // Per-interval read and write counters (field names "read" and
                            // "write") add to the datastore's total usage and to its separate read
                            // or write total.
                            if ((newStats.hostDSS != null) && (newStats.hostDSS.ContainsKey(datastoreHostStats.datastoreId)))
                            {
                                if (fieldName2 == "write" || fieldName2 == "read")
                                {
                                    ((VMwareDatastoreStats)newStats.hostDSS[datastoreHostStats.datastoreId]).totalDiskUsageRate += result;
                                    if (fieldName2 == "read")
                                        ((VMwareDatastoreStats)newStats.hostDSS[datastoreHostStats.datastoreId]).totalReadRate += result;
                                    else
                                        ((VMwareDatastoreStats)newStats.hostDSS[datastoreHostStats.datastoreId]).totalWriteRate += result;
                                }
                            }

                            // Latency and queue depth are kept only through the maxima above.
                            // Every other field is written onto the record by name.
                            if ((fieldName2 != "deviceReadLatency") && (fieldName2 != "deviceWriteLatency") && (fieldName2 != "maxQueueDepth"))
                            {
                                setField(datastoreHostStats, fieldName2, (object)result);
                            }
                        }
                    }
                }

                //update iops values
                foreach (string hostDisk_Id in newStats.hostDisks.Keys)
                {
                    // Host disk IOPS is reads plus writes, divided by sample seconds unless the
                    // version check holds and the disk id is in v4Vector. Example: 600 reads, 300
                    // writes and 20 seconds give 45. With instSecs 0 the float division gives
                    // infinity or NaN, and Convert.ToInt64 then throws OverflowException into the
                    // outer catch.
                    VMwareHostDiskStats disk = (VMwareHostDiskStats)newStats.hostDisks[hostDisk_Id];
                    if (getVersionApi() > VcVersion.VMAPI50 && !_client.getVersion().Contains("4.0") && v4Vector.ContainsKey(hostDisk_Id))
                    {
                        disk.diskIOPS = disk.reads + disk.writes;
                    }
                    else
                    {
                        disk.diskIOPS = Convert.ToInt64((float)(disk.reads + disk.writes) / instSecs);
                    }
                    // Only disks whose id appears in v4Vector add their IOPS to the datastore
                    // total, since those counters produced no host-datastore record.
                    if ((newStats.hostDSS != null) && (newStats.hostDSS.ContainsKey(disk.datastoreId)) && v4Vector.ContainsKey(hostDisk_Id))
                    {
                        ((VMwareDatastoreStats)newStats.hostDSS[disk.datastoreId]).totalIOPS += disk.diskIOPS;
                    }
                }
                // Each host-datastore record gets its IOPS, using the same version rule as for
                // disks, and adds it to the datastore total. It is then merged into
                // datastoreHostStats: an existing entry adds the IOPS and keeps the larger
                // latency, otherwise the record is inserted.
                foreach (string d in dss.Keys)
                {
                    VMwareDatastoreHostStats d1 = (VMwareDatastoreHostStats)dss[d];
                    if (getVersionApi() > VcVersion.VMAPI50 && !_client.getVersion().Contains("4.0"))
                    {
                        d1.hostIOPS += d1.reads + d1.writes;
                    }
                    else
                    {
                        d1.hostIOPS += Convert.ToInt64((float)(d1.reads + d1.writes) / instSecs);
                    }
                    if ((newStats.hostDSS != null) && (newStats.hostDSS.ContainsKey(d1.datastoreId)))
                    {
                        ((VMwareDatastoreStats)newStats.hostDSS[d1.datastoreId]).totalIOPS += d1.hostIOPS;
                    }
                    if (newStats.datastoreHostStats.ContainsKey(d1.EntityID))
                    {
                        ((VMwareDatastoreHostStats)newStats.datastoreHostStats[d1.EntityID]).hostIOPS += d1.hostIOPS;
                        if ((d1.maxDeviceLatency) > (((VMwareDatastoreHostStats)newStats.datastoreHostStats[d1.EntityID]).maxDeviceLatency))
                        {
                            ((VMwareDatastoreHostStats)newStats.datastoreHostStats[d1.EntityID]).maxDeviceLatency = d1.maxDeviceLatency;
                        }
                    }
                    else
                    {
                        newStats.datastoreHostStats[d1.EntityID] = (VMwareDatastoreHostStats)dss[d];
                    }
                }
            }
            catch (Exception e)
            {
                // Failures are logged with code VP330. Work already written to newStats is kept.
                NTrace.error("VP330", TID, _t, "gatherDatastoreHostMetrics failed, " + NTrace.getMessage(e));
            }
            finally
            {
                NTrace.post(4, TID, "End gatherDatastoreHostMetrics, vc " + _t.hostname);
            }
        }
        /// <summary>
        /// Create VMwareDatastoreHostStats by Datastore TopologyNode and dataCenterHost TopologyNode
        /// </summary>
        private VMwareDatastoreHostStats CreateDatastoreHostStats(List<TopologyNode> disks, string hostName, List<TopologyNode> datastore, TopologyNode dataCenterHost, string instance)
        {
            // Looks first for a Datastore node whose serviceId contains the instance text and
            // whose datacenter is the host's. The first such node wins.
            VMwareDatastoreHostStats datastoreHostStats = null;
            foreach (TopologyNode datastoreNode in datastore)
            {
                TopologyNode datacenter = VimUtil.getDatacenter(datastoreNode);
                string serviceId = datastoreNode.GetProperty(Topology.Property.serviceId);
                if ((serviceId ?? "").Contains(instance))
                {
                    if (datacenter == dataCenterHost)
                    {
                        datastoreHostStats = InstantiateDatastoreHostStats(hostName, datastoreNode);
                        break;
                    }
                }
            }
            if (datastoreHostStats == null)
            {
                // As a fallback, host disks whose id contains the instance are resolved to
                // datastores by their datastoreName property. The first one in the host's
                // datacenter is used, and null is returned when nothing matches.
                foreach (TopologyNode disk in disks.Where(disk => disk.Id.Contains(instance)))
                {
                    TopologyNode ds = _topo.FindByName(disk.GetProperty(Topology.Property.datastoreName), TopologyNode.NodeTypeEnum.Datastore);
                    if (ds != null)
                    {
                        TopologyNode datacenter = VimUtil.getDatacenter(ds);
                        if (datacenter == dataCenterHost)
                        {
                            datastoreHostStats = InstantiateDatastoreHostStats(hostName, ds);
                            break;
                        }
                    }
                }
            }
            return datastoreHostStats;
        }
        private VMwareDatastoreHostStats InstantiateDatastoreHostStats(string hostName, TopologyNode tn)
        {
            VMwareDatastoreHostStats datastoreHostStats = new VMwareDatastoreHostStats
            {
                datastoreName = tn.Name,
                url = tn.GetProperty(Topology.Property.datastoreURL)
            };
            // The datastoreId has the form "<hostname from _t>:<node id>:<url>", and the matching
            // hostDSS entries are looked up by this key.
            datastoreHostStats.datastoreId = _t.hostname + ":" + tn.Id + ":" + datastoreHostStats.url;
            datastoreHostStats.hostName = hostName;
            datastoreHostStats.vcName = _t.hostname;
            datastoreHostStats.fstype = tn.GetProperty(Topology.Property.fstype);
            return datastoreHostStats;
        }


        /// <summary>
        /// Writes one datastore-level counter value onto every hostDSS entry whose key contains the
        /// instance text. Nothing is written when hostDSS is missing or empty, when the counter is
        /// not a VMwareDatastoreStats field, or when the instance is empty.
        /// </summary>
        private void gatherDatastoreStats(VMwareStatsCollection newStats, string instance, long result, string lorbetiaName)
        {
            try
            {
                NTrace.post(4, TID, "Begin gatherDatastoreStats, vc " + _t.hostname + " datastore instance=" + instance);
                if (((newStats == null) || (newStats.hostDSS == null) || (newStats.hostDSS.Count <= 0)))
                {
                    string message = "Skip gatherDatastoreStats " + (newStats == null ? "newStats = null" : newStats.hostDSS == null ? "newStats.hostDSS = null" : "newStats.hostDSS.Count==0");
                    NTrace.post(4, TID, message + ", vc " + _t.hostname + " datastore instance=" + instance);
                }
                else
                {
                    // Optimize: datastore stats can be any instance
                    string typeDatastoreStats = new VMwareDatastoreStats().GetType().Name; // to be used in isMember for fields exclusive to datastore, e.g. reads
                    if (isMember(lorbetiaName, typeDatastoreStats) && !string.IsNullOrEmpty(instance))
                    {
                        foreach (string dsId in newStats.hostDSS.Keys)
                        {
                            // This is a substring test, so one instance can match several
                            // datastore keys, and each one gets the value.
                            if (dsId.Contains(instance))
                            {
                                VMwareDatastoreStats datastoreStats = (VMwareDatastoreStats)newStats.hostDSS[dsId];
                                // lorbetiaName is replaced by its field name on the first match.
                                // Later matches in this loop pass the already converted value to
                                // getFieldName again.
                                lorbetiaName = _counters.getFieldName(lorbetiaName);
                                setField(datastoreStats, lorbetiaName, result);
                            }
                        }
                    }
                }
                NTrace.post(4, TID, "End gatherDatastoreStats, vc " + _t.hostname + " datastore instance=" + instance);
            }
            catch
            {
                // Exceptions are rethrown unchanged and are handled by the catch in
                // gatherDatastoreHostMetrics.
                throw;
            }
        }
    }
}
