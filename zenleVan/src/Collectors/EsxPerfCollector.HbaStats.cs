/*
 * Gathers host bus adapter and host disk performance figures for one host at a time, and attaches
 * adapter and datastore nodes to the shared topology. gatherHBAStatsHostDiskStat runs three steps
 * in order: HBA counters, disk statistics, then HBA path health. For the counters,
 * SelectParsingType decides from the API and host versions whether samples are keyed by disk or by
 * adapter. GatherHba then builds a table of adapter statistics keyed "hostName:adapterName" from
 * the host's config cache, and ProcessMetrics folds each sample from the host's query result into
 * that table and into newStats. Path health becomes sensor entries, built from LUN paths whose
 * adapter has an HBA node, and is handed to a per-host reporter through the state provider.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ixtaNex;
using ixtaNex.Collectors;
using ixtaNex.Listeners;
using zenleVan.SensorObserver;
using VimApi60;

namespace zenleVan.Collectors
{
    public partial class EsxPerfCollector : Collector, SettingsListener, IDisposable, PropertyChangeIF
    {
        #region Private methods
        /// <summary>
        /// Records one disk counter sample for instance on host hostMor. It returns the topology
        /// node stored under the sample's datastore id, or null when newStats is null or no such
        /// node exists. The three dictionaries act as per-pass caches keyed "hostMor.instance", so
        /// each LUN is mapped to a datastore id, name and URL once and later samples for the same
        /// LUN reuse the results. Latency samples also feed the per-datastore maxima in
        /// newStats.hostDSS when treeCalculate is set.
        /// </summary>
        private TopologyNode gatherHostDiskStats(VMwareStatsCollection newStats, string hostMor, string hostName, string instance, long result, string lorbetiaName, Dictionary<string, string> dsIdDict, Dictionary<string, string> dsUrlDict, Dictionary<string, string> dsNameDict, bool treeCalculate)
        {
            try
            {
                TopologyNode datastoreNode = null;
                NTrace.post(3, TID, "Begin gatherHostDiskStats, host:[" + hostMor + "] " + hostName + " lorbetiaName=" + lorbetiaName + " disk instance=" + instance);
                if (newStats != null)
                {
                    string dsName;
                    // For example, hostMor "host-12" and instance "naa.01" give the cache key
                    // "host-12.naa.01". The same key is used for all three dictionaries.
                    if (!dsIdDict.TryGetValue(hostMor + "." + instance, out dsName))
                    {
                        dsName = mapLunToDatastoreId(hostMor, instance, _datastoresHostNames);
                        dsIdDict[hostMor + "." + instance] = dsName;

                    }
                    string dsPublicName;
                    if (!dsNameDict.TryGetValue(hostMor + "." + instance, out dsPublicName))
                    {
                        dsPublicName = mapLunToDatastoreName(hostMor, instance, _datastoresHostNames);
                        dsNameDict[hostMor + "." + instance] = dsPublicName;
                    }
                    string dsUrl;
                    if (!dsUrlDict.TryGetValue(hostMor + "." + instance, out dsUrl))
                    {
                        dsUrl = mapLunToDatastoreURL(hostMor, instance, _datastoresHostNames);
                        dsUrlDict[hostMor + "." + instance] = dsUrl;
                    }
                    // The default id is "<hostname>:<instance>". The latency maxima below are only
                    // recorded when the final storeId is a key of newStats.hostDSS, so this format
                    // has to agree with how those keys are built.
                    string storeId = _t.hostname + ":" + instance;
                    //Fix for PSCOL-1827 to map disk stats to Datastore node. 
                    if (dsName != NO_DATASTORE_ASSIGNED)
                        storeId = _t.hostname + ":" + dsName + ":" + dsUrl;
                    datastoreNode = _topo.GetNode(dsName);

                    // A LUN with no datastore is reported under its raw instance name.
                    if (dsPublicName == NO_DATASTORE_ASSIGNED)
                        dsPublicName = instance;
                    VMwareHostDiskStats hds = null;
                    // Disk entries are keyed by the host display name plus instance, unlike the
                    // dictionaries above, which use hostMor. Names, adapters and datastore fields
                    // are filled only when the entry is first created; later samples reuse the
                    // entry as it is.
                    if ((newStats.hostDisks != null) && (newStats.hostDisks.ContainsKey(hostName + ":" + instance)))
                    {
                        hds = (VMwareHostDiskStats)newStats.hostDisks[hostName + ":" + instance];
                    }
                    else
                    {
                        newStats.hostDisks[(hostName + ":" + instance)] = hds = new VMwareHostDiskStats();
                        hds.originalDiskName = instance;
                        Hashtable infoCache;
                        // Prefers the host's entry in _datastoresHostNames when it already holds a
                        // "config" property, and falls back to the host property cache otherwise.
                        if (((Hashtable)_datastoresHostNames[hostMor]) != null && ((Hashtable)_datastoresHostNames[hostMor]).ContainsKey("config"))
                            infoCache = (Hashtable)_datastoresHostNames[hostMor];
                        else
                            infoCache = getPropertiesCache(PropertyCaches.host, hostMor);
                        hds.diskName = GetTrueNameForStorage(infoCache, instance, _t.hostname, hostMor, hostName);
                        // All adapters serving the LUN are joined with commas, for example
                        // "vmhba1,vmhba2".
                        hds.adapterName = String.Join(",", GetHBANameForStorage(infoCache, instance, _t.hostname, hostMor));
                        hds.hostName = hostName;
                        hds.datastoreId = storeId;
                        hds.datastoreName = dsPublicName;
                    }
                    // Only the two latency counters get spike filtering and maximum tracking.
                    // Every other counter just sets its field.
                    if (lorbetiaName == "deviceReadLatency" || lorbetiaName == "deviceWriteLatency")
                    {
                        // A zero or negative _maxLatencySpikesInSeconds disables the filter. A
                        // sample rejected here leaves newStats unchanged.
                        if (_maxLatencySpikesInSeconds > 0 && isExceeded(result))
                        {
                            NTrace.post(4, TID, "will be ignore result that exceeds MaxLatencySpikesInSeconds=" + _maxLatencySpikesInSeconds + " lorbetiaName=" + lorbetiaName + " storeId=" + storeId + " instance=" + instance + " result=" + result);
                        }
                        else
                        {
                            // deviceLatency is a running sum of read and write samples, kept only
                            // for hosts present in the topology; a read of 4 followed by a write
                            // of 6 adds 10. setField stores the individual value either way.
                            if (_topo.GetNode(hostMor) != null)
                                hds.deviceLatency += result;
                            setField(hds, lorbetiaName, result);
                            if (newStats.hostDSS.ContainsKey(storeId))
                            {
                                if (treeCalculate)
                                {
                                    // The comparisons are strict, so a later equal value does not
                                    // replace the recorded host. If host A reports a read latency
                                    // of 5 and host B reports 12 for the same storeId,
                                    // maxDeviceReadLatency becomes 12 with host B; a later 12 from
                                    // host C changes nothing.
                                    if (result > ((VMwareDatastoreStats)newStats.hostDSS[storeId]).maxDeviceLatency)
                                        ((VMwareDatastoreStats)newStats.hostDSS[storeId]).maxDeviceLatency = result;
                                    if (lorbetiaName == "deviceReadLatency" && result > ((VMwareDatastoreStats)newStats.hostDSS[storeId]).maxDeviceReadLatency)
                                    {
                                        ((VMwareDatastoreStats)newStats.hostDSS[storeId]).maxDeviceReadLatency = result;
                                        ((VMwareDatastoreStats)newStats.hostDSS[storeId]).maxDeviceReadLatencyHost = hostName;
                                    }
                                    else if (lorbetiaName == "deviceWriteLatency" && result > ((VMwareDatastoreStats)newStats.hostDSS[storeId]).maxDeviceWriteLatency)
                                    {
                                        ((VMwareDatastoreStats)newStats.hostDSS[storeId]).maxDeviceWriteLatency = result;
                                        ((VMwareDatastoreStats)newStats.hostDSS[storeId]).maxDeviceWriteLatencyHost = hostName;
                                    }
                                }

                            }
                        }


                    }
                    else
                        setField(hds, lorbetiaName, result);
                }
                else
                    NTrace.post(3, TID, "Skiping gatherHostDiskStats newStats is null, host:[" + hostMor + "] " + hostName);
                NTrace.post(3, TID, "End gatherHostDiskStats, host:[" + hostMor + "] " + hostName + " disk instance=" + instance);
                return datastoreNode;
            }
            catch (Exception)
            {
                // The rethrow keeps the original stack trace, so any failure here reaches the
                // caller unchanged.
                throw;
            }
        }

        /// <summary>
        /// Creates a Datastore node once per service id. Later calls for the same datastore, from
        /// other hosts, only extend its usedBy list. The node is placed under hostNode when one is
        /// given, otherwise under a "Datastores" folder.
        /// </summary>
        private void addDatastoreToTopo(VMwareDatastoreStats dss, TopologyNode hostNode, string version, string vmwareId, Dictionary<string, string> dsCustomAttrs)
        {
            try
            {
                TopologyNode ds = null;
                // This overwrites vcName on the caller's object; the target property set below
                // reads it back.
                dss.vcName = _t.hostname;

                string serviceId = dss.createServiceId();
                ds = _topo.GetNode(serviceId);

                if (ds != null)
                {
                    string usedBy = ds.GetProperty(Topology.Property.usedBy);
                    // The test is a substring match, so a name already appearing anywhere in the
                    // text is not added again. Repeat calls from "esx1" and then "esx2" give
                    // "esx1, esx2".
                    if (usedBy.IndexOf(dss.hostName) < 0)
                    {
                        usedBy += ", " + dss.hostName;
                        ds.SetProperty(Topology.Property.usedBy, usedBy);
                    }
                    // An existing node keeps all its other properties; capacity, usage and the
                    // rest are not refreshed on this path.
                    return;
                }
                NTrace.post(3, TID, "addDatastoreToTopo: " + dss.datastoreName);

                ds = new TopologyNode(serviceId, TopologyNode.NodeTypeEnum.Datastore, dss.datastoreName);
                ds.SetProperty(Topology.Property.serviceId, serviceId);
                ds.SetProperty(Topology.Property.datastoreURL, dss.url);
                if (!string.IsNullOrEmpty(version))
                    ds.SetProperty(Topology.Property.version, version);

                // A zero diskSize leaves capacity unset. Otherwise the rounded value is formatted
                // with no decimals and a " GB" suffix.
                if (dss.diskSize != 0)
                {
                    string capacity = String.Format("{0:F0} GB", toGBfromKBround((long)dss.diskSize, 0));
                    ds.SetProperty(Topology.Property.capacity, capacity);
                }

                ds.SetProperty(Topology.Property.vmwareId, vmwareId);
                ds.SetProperty(Topology.Property.usedBy, dss.hostName);
                ds.SetProperty(Topology.Property.fstype, dss.fsType);
                ds.SetProperty(Topology.Property.mountpoint, dss.mountPoint);
                // usedPct is written with a percent sign, so 42 becomes "42%".
                ds.SetProperty(Topology.Property.diskUsed, dss.usedPct.ToString() + "%");
                ds.SetProperty(Topology.Property.target, dss.vcName);
                if (!string.IsNullOrEmpty(dss.datastoreClusterName))
                    ds.SetProperty(Topology.Property.StoragePod, dss.datastoreClusterName);
                // Custom attributes are applied only when the dictionary has entries.
                if (dsCustomAttrs != null && dsCustomAttrs.Count > 0)
                    ds.SetCustomAttributes(dsCustomAttrs);

                if (hostNode != null)
                    _topo.AddChild(hostNode, ds);
                else
                    VimUtil.addDatastore(_client.getTarget(), _topo, ds, "Datastores", TopologyNode.NodeTypeEnum.Folder);

            }
            catch
            {
                throw;
            }

        }
        /// <summary>
        /// Refreshes properties on an existing datastore node, found by vmwareId rather than by the
        /// service id that addDatastoreToTopo uses. When the topology has no such node, only the
        /// service id and URL are copied onto the matching node in _deletedDatastoreList.
        /// </summary>
        private void addPropertiesToDatastore(VMwareDatastoreStats dss, TopologyNode hostNode, string version, string vmwareId, Dictionary<string, string> dsCustomAttrs)
        {

            TopologyNode ds = null;

            var serviceId = dss.createServiceId();
            ds = _topo.GetNode(vmwareId);

            if (ds == null)
            {
                NTrace.post(4, TID, "no datastores name = " + dss.datastoreName + " in topology.");
                // Only the first node whose Id equals vmwareId is updated. If none matches,
                // nothing changes.
                foreach (TopologyNode removedDatastore in _deletedDatastoreList)
                    if (removedDatastore.Id == vmwareId)
                    {
                        removedDatastore.SetProperty(Topology.Property.serviceId, serviceId);
                        removedDatastore.SetProperty(Topology.Property.datastoreURL, dss.url);
                        break;
                    }
                return;
            }
            NTrace.post(3, TID, "addPropertiesToDatastore: " + dss.datastoreName);


            ds.SetProperty(Topology.Property.serviceId, serviceId);
            ds.SetProperty(Topology.Property.datastoreURL, dss.url);

            if (!string.IsNullOrEmpty(version))
                ds.SetProperty(Topology.Property.version, version);
            // Capacity here is the raw diskSize number with no unit formatting, unlike the "GB"
            // text written by addDatastoreToTopo.
            ds.SetProperty(Topology.Property.capacity, dss.diskSize.ToString());
            ds.SetProperty(Topology.Property.vmwareId, vmwareId);
            ds.SetProperty(Topology.Property.fstype, dss.fsType);
            ds.SetProperty(Topology.Property.target, dss.vcName);
            ds.SetProperty(Topology.Property.SIOC, dss.iormConfiguration);
            ds.SetProperty(Topology.Property.vCenterName, dss.vcName);

            {
                var dc = VimUtil.getDatacenter(ds);
                // datacenterName becomes an empty string when no datacenter is found for the node.
                ds.SetProperty(Topology.Property.datacenterName, (dc != null) ? dc.Name : "");

                // Each of the three tag names is mapped onto its own custom property. The whole
                // dictionary is then applied when it is non-empty.
                SetCustomAttributes(dsCustomAttrs, ds, CylenoCustomTag1Name, Topology.Property.custom1);
                SetCustomAttributes(dsCustomAttrs, ds, CylenoCustomTag2Name, Topology.Property.custom2);
                SetCustomAttributes(dsCustomAttrs, ds, CylenoCustomTag3Name, Topology.Property.custom3);

                if (!string.IsNullOrEmpty(dss.datastoreClusterName))
                    ds.SetProperty(Topology.Property.StoragePod, dss.datastoreClusterName);

                if (dsCustomAttrs != null && dsCustomAttrs.Count > 0)
                    ds.SetCustomAttributes(dsCustomAttrs);
            }
        }

        /// <summary>
        /// Runs in a fixed order. gatherHBAStats adds the HBA nodes "hostName:adapterName" to the
        /// topology before ProcessHbaStatus looks them up, so adapters first seen in this pass
        /// already get status entries. One timer covers all three steps.
        /// </summary>
        private void gatherHBAStatsHostDiskStat(TopologyNode host,
                                                Hashtable cache,
                                                VMwareStatsCollection newStats,
                                                VMwareHostStats hostStats)
        {
            NTrace.post(4, TID, "Begin gatherHBAaHostDiskStat, host:[" + host.Id + "] " + host.Name);
            int timer = Tally.startTimer("gatherHBAStatsHostDiskStat");
            gatherHBAStats(host, cache, newStats, hostStats);
            gatherHostDiskStats(host, cache, newStats, hostStats);
            ProcessHbaStatus(host, cache);

            Tally.stopTimer(timer);
            NTrace.post(4, TID, "End gatherHBAaHostDiskStat, host:[" + host.Id + "] " + host.Name);
        }

        private void gatherHBAStats(TopologyNode host,
                                    Hashtable cache,
                                    VMwareStatsCollection newStats,
                                    VMwareHostStats hostStats)
        {
            int timer = Tally.startTimer("gatherHBAStats");
            NTrace.post(4, TID, "Begin gatherHBAStats, host:[" + host.Id + "] " + host.Name);
            try
            {
                bool parsedDisk;
                string perfFilter;
                // perfFilter names the statistics class whose counters are accepted, and
                // parsedDisk tells ProcessMetrics how to read each instance.
                SelectParsingType(out parsedDisk, out perfFilter, host);
                var statsTbl = GatherHba(cache, host, newStats);
                string morName = getMorValue(host.Payload);
                // A host with no query result still has its adapter table built and its HBA nodes
                // added, but no counters are applied.
                QueryResult qr = (QueryResult)_hostQueryResults[morName];
                if (qr != null)
                {
                    // The query result holds parallel arrays indexed by i: counter id, instance
                    // and value.
                    for (int i = 0; i < qr.instanceCount; i++)
                    {
                        int cID = qr.counterId[i];
                        string instance = qr.instance[i];
                        long result = qr.result[i];
                        // Counters not known for the host group are traced and skipped.
                        string lorbetiaName1 = _counters.lookupLorbetiaName(cID, Counters.counterGroup.host);
                        if (lorbetiaName1 == null)
                        {
                            NTrace.post(4, TID, "Ignoring unexpected counter, id=" + cID);
                            continue;
                        }
                        // Counters outside perfFilter are skipped, as are samples with an empty
                        // instance.
                        if (!isMember(lorbetiaName1, perfFilter) || String.IsNullOrEmpty(instance))
                        {
                            continue;
                        }
                        NTrace.post(4, TID, "lorbetiaName=" + lorbetiaName1 + " id=" + cID + " instance=" + instance + " result=" + result);
                        ProcessMetrics(host, cache, hostStats, parsedDisk, statsTbl, qr.sampleSecs,
                                       instance, result, lorbetiaName1, newStats);
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception, including a division by zero in ProcessMetrics, is logged here.
                // The remaining samples for this host are dropped, but the caller still goes on to
                // the disk and status steps.
                NTrace.error("VP310", TID, _t, "gatherHBAStats failed, " + NTrace.getMessage(e));
            }
            NTrace.post(4, TID, "End gatherHBAStats, host:[" + host.Id + "] " + host.Name);
            Tally.stopTimer(timer);
        }

        /// <summary>
        /// Keeps one HbaStateReporter per host name in _reporter, created on the first call and
        /// reused afterwards. Each call subscribes that reporter to _provider and passes a new
        /// State built from the current path list. Failures are logged at level 1 and not rethrown.
        /// </summary>
        private void ProcessHbaStatus(TopologyNode host, Hashtable cache)
        {
            int timer = Tally.startTimer("ProcessHbaStatus");
            try
            {
                if (!_reporter.ContainsKey(host.Name))
                {
                    _reporter.Add(host.Name, new HbaStateReporter(host.Name));
                }
                
                // The cache has to hold the host's HostConfigInfo under "config".
                var pInfo = (HostConfigInfo)cache["config"];
                assert(pInfo, "HostConfigInfo", host);
                List<VMwareSensorStats> status = GatherHbaStatus(pInfo.storageDevice, 
                                                                 host.Name, 
                                                                 host.Id,
                                                                 cache);
                
                ((HbaStateReporter)_reporter[host.Name]).Subscribe(_provider);                
                State s = new State(status, host.Name, _frontEnd);
                _provider.TrackState(s);
            }
            catch(Exception e)
            {
                NTrace.post(1, TID, "ProcessHbaStatus failed, " + e);
            }

            Tally.stopTimer(timer);
        }

        /// <summary>
        /// Builds health entries by walking each LUN that has paths, each configured HBA device
        /// name and each path. An entry is created only when the path's adapter text contains the
        /// device name and the topology already has that HBA node. The result is an empty list when
        /// storage or multipath information is missing.
        /// </summary>
        private List<VMwareSensorStats> GatherHbaStatus(HostStorageDeviceInfo storageDevice,
                                                        string hostName,
                                                        string hostId,
                                                        Hashtable cache)
        {
            List<VMwareSensorStats> status = new List<VMwareSensorStats>();
                        
            if (storageDevice != null && 
                storageDevice.multipathInfo != null &&
                storageDevice.multipathInfo.lun != null)
            {
                foreach (var lun in storageDevice.multipathInfo.lun.Where
                    (lun => lun.path != null && lun.path.Length > 0))
                {
                    foreach (var hbaDeviceName in _esxHbaDeviceNames)
                    {
                        foreach (var path in lun.path)
                        {
                            var hbaName = String.Empty;
                            // The match is ordinal and case-sensitive. hbaName is the adapter text
                            // from the first occurrence of the device name onward, so
                            // "key-vim.host.ScsiHba-vmhba2" with device name "vmhba" gives
                            // "vmhba2".
                            if (path.adapter.IndexOf(hbaDeviceName, StringComparison.Ordinal) >= 0)
                            {
                                hbaName = path.adapter.Substring(path.adapter.IndexOf(hbaDeviceName, StringComparison.Ordinal));
                            }
                                                        
                            if (!string.IsNullOrEmpty(hbaName))
                            {
                                var topologyNode = _topo.GetNode(hostName + ":" + hbaName);
                                if (topologyNode != null)
                                {
                                    var s = new VMwareSensorStats(false);
                                    s.vcName = _t.hostname;
                                    s.hostName = hostName;
                                    // A path in state "dead" is down; every other state counts as
                                    // up.
                                    s.healthState = ((HealthState)((path.state == "dead") ? 
                                                    (byte)HealthState.down : (byte)HealthState.up)).ToString();
                                    s.sensorType = "HBA";
                                    var pathName = GetHbaPathName(storageDevice.plugStoreTopology, path.name);
                                    // The path's LUN key is first turned into a canonical disk
                                    // name by GetDiskKey, then mapped to a datastore name through
                                    // this host's cache.
                                    var dsName = mapLunToDatastoreName(hostId, GetDiskKey(storageDevice.scsiLun, path.lun), cache);
                                    var model = topologyNode.GetProperty(Topology.Property.model);                                    
                                    
                                    // Produces text such as "vmhba2(ModelX),vmhba2:C0:T1:L3
                                    // DS:ds01". An empty model leaves out the parentheses.
                                    s.sensorName = hbaName + ((String.IsNullOrEmpty(model)) ? "" : "(" + model + ")") + "," +
                                                   pathName + " DS:" + dsName;
                                    status.Add(s);
                                }
                            }
                        }
                    }
                }
            }

            return status;
        }

        /// <summary>
        /// Finds the single plug-store path named pathName and builds "&lt;adapter
        /// suffix&gt;:C&lt;channel&gt;:T&lt;target&gt;:L&lt;lun&gt;" from the first configured HBA
        /// device name found in its lowercased adapter text. Channel 0, target 1 and LUN 3 give
        /// "vmhba2:C0:T1:L3". It returns "" when the topology is missing or no device name matches.
        /// It also returns "" when no path or more than one path has that name, because Single
        /// throws and the exception is caught.
        /// </summary>
        private string GetHbaPathName(HostPlugStoreTopology plugStoreTopology, string pathName)
        {
            try
            {
                if (plugStoreTopology != null && plugStoreTopology.path != null)
                {
                    var path = plugStoreTopology.path.Single(val => val.name == pathName);
                    foreach (var hbaStr in _esxHbaDeviceNames.Where(hbaStr => path.adapter.ToLower().Contains(hbaStr)))
                    {
                        var name = path.adapter.Substring(path.adapter.IndexOf(hbaStr, StringComparison.Ordinal)) + ":C" +
                                   path.channelNumber + ":T" + path.targetNumber + ":L" + path.lunNumber;
                        return name;
                    }
                }
            }
            catch (Exception e)
            {
                NTrace.post(4, TID, "GetHbaPathName failed, " + e);
            }
            
            return "";
        }

        /// <summary>
        /// Returns the canonical name of the only ScsiLun whose uuid occurs in key. It returns ""
        /// when none matches, when more than one matches (SingleOrDefault throws), or when lun is
        /// null; the exception is caught in each case.
        /// </summary>
        private string GetDiskKey(ScsiLun[] lun, string key)
        {
            try
            {
                var diskLun = lun.SingleOrDefault(val => key.Contains(val.uuid));
                return (diskLun == null) ? "" : diskLun.canonicalName;
            }
            catch (Exception e)
            {
                NTrace.post(4, TID, "GetDiskKey failed, " + e);
            }
            return "";
        }

        /// <summary>
        /// Applies one counter sample to the adapter statistics. In disk mode, instance is a disk
        /// and the sample is fanned out to every HBA that serves it. In adapter mode, instance is
        /// itself the adapter name, so the set has exactly one element.
        /// </summary>
        private void ProcessMetrics(TopologyNode host,
                                    Hashtable cache,
                                    VMwareHostStats hostStats,
                                    bool parsedDisk,
                                    Hashtable statsTbl,
                                    int sampleSecs,
                                    string instance,
                                    long result,
                                    string lorbetiaName,
                                    VMwareStatsCollection newStats)
        {
            HashSet<string> resultHbaList;
            // The counter name is translated with getFieldName first, so all the comparisons below
            // are against field names.
            lorbetiaName = _counters.getFieldName(lorbetiaName);
            if (parsedDisk)
                resultHbaList = GetHBANameForStorage(cache, instance, _t.hostname, host.Id);
            else
                resultHbaList = new HashSet<string>(){instance};

            // Keys are built as "hostName:hba", the same format GatherHba uses for statsTbl.
            foreach (var hbaKey in resultHbaList.Select(hba => host.Name + ":" + hba))
            {
                var hbaStatsNode = (VMwareHostAdapterStats) statsTbl[hbaKey];
                // The host-wide command total is increased once for each HBA key visited, before
                // the null check.
                if (lorbetiaName == "commandsPS")
                    hostStats.totalCommandsPS += result;
                // When an adapter is missing from the table, the method returns and any remaining
                // adapters for this sample are not updated.
                if (hbaStatsNode == null)
                    return;

                // The same stats object is stored in newStats, so updates made below are visible
                // there.
                newStats.hostAdapterStats[host.Name + ":" + hbaStatsNode.adapterName ] = hbaStatsNode;

                if (parsedDisk)
                {
                    switch(lorbetiaName)
                    {
                        case "diskReadRate":
                        {
                            hbaStatsNode.readRate += result;
                            hbaStatsNode.totalUsageRate += result;
                            break;
                        }
                        case "diskWriteRate":
                        {
                            hbaStatsNode.writeRate += result;
                            hbaStatsNode.totalUsageRate += result;
                            break;
                        }
                        case "commandsPS":
                        {
                            // This is integer division: a result of 600 over 20 sample seconds
                            // adds 30, and any remainder is dropped. A sampleSecs of 0 throws, and
                            // gatherHBAStats catches the exception.
                            hbaStatsNode.commandsPS += result / sampleSecs;
                            break;
                        }
                        default:
                        {
                            break;
                        }
                    }
                }
                else
                {
                    // In adapter mode, read and write rates are also added to totalUsageRate, and
                    // the value itself is then stored by setField.
                    if (lorbetiaName == "writeRate" || lorbetiaName == "readRate")
                        hbaStatsNode.totalUsageRate += result;
                    else if (lorbetiaName == "OIOsPct")
                    {
                        // OIOsPct is converted with to100Pct. The return skips the plain setField
                        // below, and since the set holds one element in this mode it only ends the
                        // method.
                        setField(hbaStatsNode, lorbetiaName, to100Pct(result));
                        return;
                    }
                    setField(hbaStatsNode, lorbetiaName, result);
                }
            }
        }

        /// <summary>
        /// Disk mode is chosen when the API version is below VC40. It is also chosen when the API
        /// is exactly VC40 and the client version contains "4.0", or when the host version starts
        /// with "4.0" or "3.5", ignoring case. All other cases use adapter mode; for example, a
        /// host version of "5.5" on an API above VC40 selects adapter stats.
        /// </summary>
        private void SelectParsingType(out bool parsedDisk, out string perfFilter, TopologyNode host)
        {
            parsedDisk = false;
            perfFilter = "";

            var version = host.GetProperty(Topology.Property.vmwareVersion);
            if (getVersionApi() >= VcVersion.VC40)
            {
                if ((getVersionApi() == VcVersion.VC40 && _client.getVersion().Contains("4.0")) ||
                    (version != null && (version.StartsWith("4.0", StringComparison.InvariantCultureIgnoreCase) || version.StartsWith("3.5", StringComparison.InvariantCultureIgnoreCase))))
                {
                    parsedDisk = true;
                    // The filter is the class name as text, for example "VMwareHostDiskStats".
                    perfFilter = new VMwareHostDiskStats().GetType().Name;
                    return;
                }

                perfFilter = new VMwareHostAdapterStats().GetType().Name;

                return;
            }

            parsedDisk = true;
            perfFilter = new VMwareHostDiskStats().GetType().Name;
        }

        /// <summary>
        /// Builds the adapter table from the host's "config" entry. Above VC20, nodes are added
        /// only for adapters that have at least one non-cdrom plug-store path, and paths are
        /// counted per adapter. On older APIs, every adapter in the table gets a node.
        /// </summary>
        private Hashtable GatherHba(Hashtable cache,
                                    TopologyNode host,
                                    VMwareStatsCollection newStats)
        {
            Hashtable statsTbl = new Hashtable();
            
            var pInfo = (HostConfigInfo)cache["config"];
            assert(pInfo, "HostConfigInfo", host);

            HashSet<string> hbaNames = new HashSet<string>();
            // Receives the uuids of cdrom LUNs from MakeHbaStats, so paths to those devices can be
            // left out.
            HashSet<string> cdRoomKey = new HashSet<string>();

            MakeHbaStats(host, statsTbl, pInfo, hbaNames, cdRoomKey);

            if (getVersionApi() > VcVersion.VC20)
                FilterHbaWithoutPathClone(host, statsTbl, pInfo, hbaNames, cdRoomKey);
            else
            {
                foreach (var hbaName in statsTbl.Keys)
                {
                    var hbaStats = (VMwareHostAdapterStats)statsTbl[hbaName];
                    AddHbaNodeInTopo(host, hbaStats);
                }
            }
            return statsTbl;
        }

        /// <summary>
        /// Sums path counts across all multipath LUNs: 3 LUNs with 2 paths each give 6. It returns
        /// 0 when multipath information is missing.
        /// </summary>
        private int GetHostNumPath(HostConfigInfo info)
        {
            if (info.storageDevice != null && info.storageDevice.multipathInfo != null && info.storageDevice.multipathInfo.lun != null)
            {
                return info.storageDevice.multipathInfo.lun.Sum(lun => lun.path.Length); 
            }
            return 0;
        }
        /// <summary>
        /// Remove HBA without path, also calculate NumPath
        /// </summary>
        private void FilterHbaWithoutPath(TopologyNode host,
                                          Hashtable statsTbl,
                                          HostConfigInfo info,
                                          HashSet<string> hbaNames,
                                          HashSet<string> cdRoomKey)
        {
            // Considers only plug-store adapters that have both paths and a key, and only those
            // whose key CheckHbaKey resolves. The first non-cdrom device whose path list contains
            // one of the adapter's paths sets totalNumPaths to the adapter's own path count, and a
            // node is then added. Adapters that never get a node are dropped from statsTbl.
            bool added;
            string hbaName;
            int logicalUnitSize, logicalUnitPathSize;
            foreach (var logicalUnit in info.storageDevice.plugStoreTopology.adapter.Where(adapter => adapter.path != null && adapter.key != null))
            {
                hbaName = string.Empty;
                added = false;
                if (CheckHbaKey(hbaNames, logicalUnit.key, ref hbaName))
                {
                    logicalUnitSize = logicalUnit.path.Length;
                    
                    foreach (var device in info.storageDevice.plugStoreTopology.device)
                    {
                        for (logicalUnitPathSize = 0; device.path != null && logicalUnitPathSize < device.path.Length; logicalUnitPathSize++)
                        {
                            for (var deviceIndex = 0; deviceIndex < logicalUnit.path.Length; deviceIndex++)
                            {
                                // This is a substring test between a device path string and an
                                // adapter path string.
                                if (device.path[logicalUnitPathSize].Contains(logicalUnit.path[deviceIndex]))
                                {
                                    // The device's LUN key, with the "key-vim.host.ScsiLun-"
                                    // prefix removed, is compared with the cdrom uuids. A device
                                    // with an empty LUN counts as non-cdrom.
                                    if(string.IsNullOrEmpty(device.lun) || !cdRoomKey.Contains(device.lun.Replace("key-vim.host.ScsiLun-", "")))
                                    {
                                        var hbaStats =
                                            (VMwareHostAdapterStats)
                                            statsTbl[host.Name + ":" + hbaName];
                                        hbaStats.totalNumPaths = logicalUnitSize;
                                        if (AddHbaNodeInTopo(host, hbaStats))
                                        {
                                            added = true;
                                            break;
                                        }
                                    }
                                }
                            }
                            // The added flag carries the break out through the enclosing loops
                            // once a node has been added.
                            if (added) break;
                        }
                        if (added) break;
                    }
                }
                if (!added && !string.IsNullOrEmpty(hbaName))
                {
                    statsTbl.Remove(host.Name + ":" + hbaName);
                }
            }
        }

        /// <summary>
        /// Remove HBA without path, also count the paths of each HBA
        /// </summary>
        private void FilterHbaWithoutPathClone(TopologyNode host,
                                          Hashtable statsTbl,
                                          HostConfigInfo info,
                                          HashSet<string> hbaNames,
                                          HashSet<string> cdRoomKey)
        {
            // Walks every plug-store path once. Each non-cdrom path whose adapter CheckHbaKey
            // resolves adds one to that adapter's totalNumPaths and makes sure its node exists. An
            // adapter with 4 paths, one of them to a cdrom device, gains 3. Adapters missing from
            // statsTbl are skipped through the "as" cast returning null.
            string hbaName;
            VMwareHostAdapterStats hbaStats;
            foreach (var logicalUnit in info.storageDevice.plugStoreTopology.path)
            {
                hbaName = string.Empty;
                if (CheckHbaKey(hbaNames, logicalUnit.adapter, ref hbaName))
                {
                    // The device key loses its "key-vim.host.PlugStoreTopology.Device-" prefix
                    // before it is checked against the cdrom uuids.
                    if (string.IsNullOrEmpty(logicalUnit.device) || !cdRoomKey.Contains(logicalUnit.device.Replace("key-vim.host.PlugStoreTopology.Device-", "")))
                    {
                        hbaStats = statsTbl[host.Name + ":" + hbaName] as VMwareHostAdapterStats;
                        if (hbaStats != null)
                        {
                            // The node is created on the adapter's first path. Later calls return
                            // false, and the result is ignored here.
                            AddHbaNodeInTopo(host, hbaStats);
                            hbaStats.totalNumPaths += 1;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds an HBA node with id "hostName:adapterName" under the host and returns true only
        /// when the node was created. An existing node is left as it is, with no property refresh.
        /// </summary>
        private bool AddHbaNodeInTopo(TopologyNode host, VMwareHostAdapterStats hbaStats)
        {
            if (_topo.GetNode(host.Name + ":" + hbaStats.adapterName) == null)
            {
                var n = new TopologyNode(host.Name + ":" + hbaStats.adapterName, TopologyNode.NodeTypeEnum.HBA,
                                         hbaStats.adapterName);
                n.SetProperty(Topology.Property.model, hbaStats.model);
                n.SetProperty(Topology.Property.type, hbaStats.type);
                n.SetProperty(Topology.Property.hbaKey, hbaStats.wwn);
                n.SetProperty(Topology.Property.serviceId, hbaStats.createServiceId());
                _topo.AddChild(host, n);
                return true;
            }
            NTrace.post(4, TID, "AddHbaNodeInTopo: this hba already in topology.");
            return false;
        }

        /// <summary>
        /// Collects cdrom LUN uuids and adds one stats entry per non-null adapter to statsTbl and
        /// hbaNames. Nothing happens when info or its storage device is null.
        /// </summary>
        private void MakeHbaStats(TopologyNode host, Hashtable statsTbl,
                                  HostConfigInfo info,
                                  HashSet<string> hbaNames,
                                  HashSet<string> cdRoomKey)
        {
            if (info == null || info.storageDevice == null)
                return;
            foreach (var device in info.storageDevice.scsiLun)
            {
                if (device.deviceType == "cdrom")
                    cdRoomKey.Add(device.uuid);
            }

            for (int i = 0; info.storageDevice.hostBusAdapter != null && i < info.storageDevice.hostBusAdapter.Length; i++)
            {
                var a = info.storageDevice.hostBusAdapter[i];
                if (a != null)
                {
                    var s = new VMwareHostAdapterStats();
                    s.adapterName = a.device;
                    s.hostName = host.Name;
                    s.vcName = _t.hostname;
                    string busType = "";
                    string wwn = "";
                    // The bus type comes from the adapter's runtime class. Only iSCSI and Fibre
                    // Channel adapters get a wwn value; all others leave it empty.
                    if (a is HostInternetScsiHba)
                    {
                        busType = "iSCSI";
                        wwn = ((HostInternetScsiHba)a).iScsiName;
                    }
                    else if (a is HostBlockHba)
                    {
                        busType = "Block SCSI";
                    }
                    else if (a is HostFibreChannelHba)
                    {
                        var fcs = a as HostFibreChannelHba;
                        busType = "Fibre Channel";

                        // On a little-endian machine, reversing the bytes puts the most
                        // significant byte first, and each byte becomes two hex digits.
                        // 0x2000001B32A1B2C3 becomes "20:00:00:1b:32:a1:b2:c3"; the port name
                        // follows after a space.
                        var values = BitConverter.GetBytes(fcs.nodeWorldWideName).Reverse().Select(b => b.ToString("x2")).ToArray();
                        wwn = String.Join(":", values);
                        wwn += " ";
                        values = BitConverter.GetBytes(fcs.portWorldWideName).Reverse().Select(b => b.ToString("x2")).ToArray();
                        wwn += String.Join(":", values);
                    }
                    else if (a is HostParallelScsiHba)
                    {
                        busType = "SCSI";
                    }
                    else
                        busType = "unknown";
                    s.model = a.model;
                    s.type = busType;
                    s.wwn = wwn;
                    // Hashtable.Add throws on a duplicate key, so two adapters with the same
                    // device name on one host make the whole gather fail in gatherHBAStats.
                    statsTbl.Add(host.Name + ":" + s.adapterName, s);
                    hbaNames.Add(s.adapterName);
                }

            }

        }

        #endregion
    }
}
