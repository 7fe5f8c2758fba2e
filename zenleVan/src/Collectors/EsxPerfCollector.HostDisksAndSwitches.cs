/*
 * Builds per-LUN disk statistics for an ESX host from its performance query results and places a
 * disk node for each LUN in the topology, under its HBA node or the host. It also fills properties
 * on distributed virtual switches and reports the link state of their physical NICs.
 * gatherHostDiskStats passes each query instance to createHostDisk. createHostDisk filters the
 * counter, finds the LUN's stats object or has CreateNewHostDisk create it, and adds the value.
 * Lookup caches created once per host are passed down through both calls. Host and adapter totals
 * are added up only after every instance has been processed, and multipath latency averaging runs
 * last. gatherDVSStats reads cached switch properties, sets node properties, and hands NIC sensor
 * lists from DvsNicsStateChecking to a reporter and the state provider.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Reflection;
using zenleVan.SensorObserver;
using ixtaNex;
using ixtaNex.Collectors;

namespace zenleVan.Collectors
{
    /// <summary>
    /// Collects ESX performance data and places them in topology.
    /// </summary>
    public partial class EsxPerfCollector : Collector, ixtaNex.Listeners.SettingsListener, IDisposable, PropertyChangeIF
    {
        /// <summary>
        /// For each known HBA device name found anywhere in key (case-insensitive), takes the part
        /// of key that starts at that name and compares it with each entry of hbaNameKey. On the
        /// first exact match it stores the entry in vmhba and returns true; otherwise vmhba is left
        /// unchanged. Example: key "x.vmhba2" with device name "vmhba" gives the suffix "vmhba2",
        /// which matches an entry "vmhba2".
        /// </summary>
        private bool CheckHbaKey(HashSet<string> hbaNameKey, string key, ref string vmhba)
        {
            foreach (var deviceName in _esxHbaDeviceNames.Where(t => key.IndexOf(t, StringComparison.InvariantCultureIgnoreCase) >= 0))
            {
                foreach (var hbaName in hbaNameKey)
                {
                    // IndexOf cannot return -1 here, because the Where filter already found
                    // deviceName in key.
                    var hbaKey = key.Substring(key.IndexOf(deviceName, StringComparison.InvariantCultureIgnoreCase));

                    // string.Equals without a comparison argument is ordinal, so the device search
                    // ignores case but this final match is case-sensitive.
                    if (string.Equals(hbaKey, hbaName))
                    {
                        vmhba = hbaName;
                        return true;
                    }
                }
            }

            return false;
        }

        #region gather infrastructure performance data

        /// <summary>
        /// Gathers performance data for host disks and populates
        /// the give tables with metrics and topology information.
        /// </summary>
        private void gatherHostDiskStats(TopologyNode host, Hashtable cache,
            VMwareStatsCollection newStats, VMwareHostStats hostStats)
        {
            // The type name is passed to createHostDisk as the filter for isMember, so only
            // counters that belong to host disk stats are applied.
            var statsTypeTxt = typeof(VMwareHostDiskStats).Name;
            var ht = Tally.startTimer("gatherHostDiskStats");
            NTrace.post(NTrace.LEVEL_FINE, TID, "Begin gatherHostDiskStats, host:[" + host.Id + "] " + host.Name);

            // Keyed by mapped disk name on API 6.0 and later, otherwise by raw LUN instance, so
            // every counter for one LUN updates the same stats object.
            Dictionary<string, VMwareHostDiskStats> hostDisksTbl = new Dictionary<String, VMwareHostDiskStats>();
            try
            {
                String morValue = getMorValue(host.Payload);
                // Query results are indexed by the host's managed object reference value; a host
                // with no entry gives null here.
                var qr = (QueryResult)(_hostQueryResults[morValue]);

                // There are three outcomes. With no query result the method only traces. With a
                // result but HostDiskStats set to 0, it still builds disk stats and host totals
                // but adds no topology nodes and no adapter rollups. Otherwise the full path in
                // the else branch runs.
                if (qr == null || _config.HostDiskStats == 0)
                {
                    if (qr == null)
                        NTrace.post(NTrace.LEVEL_DEBUG, TID, "gatherHostDiskStats: No metrics from query");
                    else
                    {
                        var instanceHash = new Dictionary<string, string>();
                        // The datastore list is looked up by the collector target's hostname first
                        // and falls back to the host node id; createHostDisk uses it to detect
                        // duplicated metrics.
                        ArrayList dsList = (ArrayList)_datastoresHost[this._t.hostname] ?? (ArrayList)_datastoresHost[host.Id];
                        // The skip and go sets remember LUNs already judged by
                        // SkipMetricIfDuplication, so each LUN is judged once per host.
                        var hbaNameSkipHash = new HashSet<string>();
                        var hbaNameGoHash = new HashSet<string>();
                        // By argument position, vhbaUrlHash caches datastore URLs, vhbaNameHash
                        // caches datastore ids and vhbaIdHash caches datastore names, all keyed
                        // "morValue.instance".
                        var vhbaUrlHash = new Dictionary<string, string>();
                        var vhbaIdHash = new Dictionary<string, string>();
                        var vhbaNameHash = new Dictionary<string, string>();

                        // Each index c selects matching entries in qr.counterId, qr.instance and
                        // qr.result, which together give one counter value for one LUN.
                        for (int c = 0; c < qr.instanceCount; c++)
                        {
                            createHostDisk(host, cache, hostStats, statsTypeTxt, hostDisksTbl, morValue, qr, c,
                                instanceHash, dsList, hbaNameSkipHash, hbaNameGoHash, vhbaUrlHash, vhbaNameHash, vhbaIdHash);
                        }

                        foreach (VMwareHostDiskStats disk in hostDisksTbl.Values)
                        {
                            newStats.hostDisks[disk.EntityID] = disk;
                            // Host throughput adds up the read and write rates of every disk.
                            hostStats.totalDiskKb += (disk.diskReadRate + disk.diskWriteRate);
                            NTrace.post(NTrace.LEVEL_FINE, "TotalDiskIO host's", "Calculating: " + disk.reads + " + " + disk.writes + "/" + qr.sampleSecs);
                            NTrace.post(NTrace.LEVEL_FINE, "TotalDiskIO host's", "Total:" + ((disk.reads + disk.writes) / qr.sampleSecs));
                            // IOPS is operations over the sample interval; for example, 300 reads
                            // plus 100 writes over 20 seconds gives 20.
                            disk.diskIOPS = (disk.reads + disk.writes) / qr.sampleSecs;
                            hostStats.totalDiskIOPS += disk.diskIOPS;
                            if (hostStats.maxDiskIops < disk.diskIOPS) hostStats.maxDiskIops = disk.diskIOPS;
                        }
                    }
                }
                else
                {
                    // This timer covers only the createHostDisk loop; topology work is timed
                    // separately below.
                    var ct = Tally.startTimer("createHostDisk");

                    bool isHostMultiPath;
                    string hostType;
                    // isHostMultiPath switches on latency weighting by command count, which
                    // changes the adapter latency math below.
                    SelectParsingType(out isHostMultiPath, out hostType, host);

                    var instanceHash = new Dictionary<string, string>();
                    ArrayList dsList = (ArrayList)_datastoresHost[this._t.hostname] ?? (ArrayList)_datastoresHost[host.Id];
                    var hbaNameSkipHash = new HashSet<string>();
                    var hbaNameGoHash = new HashSet<string>();
                    var vhbaUrlHash = new Dictionary<string, string>();
                    var vhbaIdHash = new Dictionary<string, string>();
                    var vhbaNameHash = new Dictionary<string, string>();

                    for (int c = 0; c < qr.instanceCount; c++)
                    {
                        createHostDisk(host, cache, hostStats, statsTypeTxt, hostDisksTbl, morValue, qr, c,
                            instanceHash, dsList, hbaNameSkipHash, hbaNameGoHash, vhbaUrlHash, vhbaNameHash, vhbaIdHash);
                    }

                    Tally.stopTimer(ct);
                    var adt = Tally.startTimer("addHostDiskInTopo");
                    // Collects the adapter keys this host's disks touched, so the averaging pass
                    // at the end divides only those adapters and not adapters of other hosts.
                    var adaptersOfHost = new HashSet<string>();

                    //add disk stats to topology
                    foreach (VMwareHostDiskStats dsk in hostDisksTbl.Values)
                    {
                        newStats.hostDisks[dsk.EntityID] = dsk;
                        // The node id is the disk's EntityID, the same key used in
                        // newStats.hostDisks.
                        TopologyNode dskNode = new TopologyNode(dsk.EntityID, TopologyNode.NodeTypeEnum.HostDisk, dsk.diskName);
                        dskNode.SetProperty(Topology.Property.serviceId, dsk.createServiceId());

                        dskNode.SetProperty(Topology.Property.datastoreName, dsk.datastoreName);
                        dskNode.SetProperty(Topology.Property.originalDiskName, dsk.originalDiskName);

                        // Every host datastore is scanned by name; if several match, the last
                        // match sets datastoreId.
                        foreach (var hostDatastoreId in newStats.hostDSS.Keys)
                        {
                            if ((newStats.hostDSS[hostDatastoreId] as VMwareDatastoreStats).datastoreName == dsk.datastoreName)
                            {
                                dskNode.SetProperty(Topology.Property.datastoreId,
                                    (newStats.hostDSS[hostDatastoreId] as VMwareDatastoreStats).createServiceId());
                            }
                        }

                        // On API 6.0 and later diskName is a mapped name, so the original LUN name
                        // is used for the URL lookup; on older APIs diskName is the LUN itself.
                        if (getVersionApi() >= VcVersion.VMAPI60)
                        {
                            var datastoreUrl = mapLunToDatastoreURL(morValue, dsk.originalDiskName, cache);
                            dskNode.SetProperty(Topology.Property.datastoreURL, datastoreUrl);
                        }
                        else
                        {
                            var datastoreUrl = mapLunToDatastoreURL(morValue, dsk.diskName, cache);
                            dskNode.SetProperty(Topology.Property.datastoreURL, datastoreUrl);
                        }

                        hostStats.totalDiskKb += (dsk.diskReadRate + dsk.diskWriteRate);
                        NTrace.post(NTrace.LEVEL_FINE, "TotalDiskIO host's", "Calculating: " + dsk.reads + " + " + dsk.writes + "/" + qr.sampleSecs);
                        NTrace.post(NTrace.LEVEL_FINE, "TotalDiskIO host's", "Total:" + ((dsk.reads + dsk.writes) / qr.sampleSecs).ToString(System.Globalization.CultureInfo.InvariantCulture));
                        dsk.diskIOPS = (dsk.reads + dsk.writes) / qr.sampleSecs;
                        hostStats.totalDiskIOPS += dsk.diskIOPS;
                        if (hostStats.maxDiskIops < dsk.diskIOPS) hostStats.maxDiskIops = dsk.diskIOPS;
                        // The host keeps the largest read latency seen on any of its disks.
                        if (hostStats.maxTotalReadLatency < dsk.totalReadLatency) hostStats.maxTotalReadLatency = dsk.totalReadLatency;
                        if (isHostMultiPath)
                        {
                            // In multipath mode each disk's latency is weighted by its command
                            // count, so adapter sums can later be divided by total commands.
                            // Example: 10 ms with 100 reads plus 2 ms with 300 reads gives 1600
                            // over 400 reads, an average of 4 ms.
                            dsk.totalReadLatencyMRCmd = dsk.totalReadLatency * dsk.reads;
                            dsk.totalWriteLatencyMWCmd = dsk.totalWriteLatency * dsk.writes;
                        }

                        // adapterName is a comma-joined list built in CreateNewHostDisk, so a disk
                        // reached through several HBAs is counted, and added to the topology,
                        // under each one.
                        string[] dskAdaptersNames = dsk.adapterName.Split(',');

                        foreach (string dskAdapterName in dskAdaptersNames)
                        {
                            // Adapter stats are keyed "hostName:adapterName"; when none exist for
                            // an adapter, the disk is attached directly to the host.
                            if (newStats.hostAdapterStats[host.Name + ":" + dskAdapterName] != null)
                            {
                                VMwareHostAdapterStats hostAdSt = (VMwareHostAdapterStats)newStats.hostAdapterStats[host.Name + ":" + dskAdapterName];
                                adaptersOfHost.Add(host.Name + ":" + dskAdapterName);

                                // The disk's command counts and weighted latencies are added to
                                // every adapter it uses.
                                if (isHostMultiPath)
                                {
                                    hostAdSt.totalWrites += dsk.writes;
                                    hostAdSt.totalReads += dsk.reads;
                                    hostAdSt.totalReadLatency += dsk.totalReadLatencyMRCmd;
                                    hostAdSt.totalWriteLatency += dsk.totalWriteLatencyMWCmd;
                                }

                                //kernel Latency
                                if (dsk.kernelReadLatency > hostAdSt.maxKernelLatency)
                                {
                                    // The read, write and command checks run in that order against
                                    // the running maximum, so the type records the largest kind
                                    // seen; comparisons are strict, so on a tie the earlier kind
                                    // is kept.
                                    hostAdSt.maxKernelLatency = dsk.kernelReadLatency;
                                    hostAdSt.maxKernelLatencyType = "read";
                                }

                                if (dsk.kernelWriteLatency > hostAdSt.maxKernelLatency)
                                {
                                    hostAdSt.maxKernelLatency = dsk.kernelWriteLatency;
                                    hostAdSt.maxKernelLatencyType = "write";
                                }

                                if (dsk.kernelCommandLatency > hostAdSt.maxKernelLatency)
                                {
                                    hostAdSt.maxKernelLatency = dsk.kernelCommandLatency;
                                    hostAdSt.maxKernelLatencyType = "command";
                                }

                                // The host's maximum kernel latency and its type follow the
                                // largest adapter maximum.
                                if (hostAdSt.maxKernelLatency > hostStats.maxKernelLatency)
                                {
                                    hostStats.maxKernelLatency = hostAdSt.maxKernelLatency;
                                    hostStats.maxKernelLatencyType = hostAdSt.maxKernelLatencyType;
                                }

                                // commandsFailed holds the aborts and resets summed per disk in
                                // createHostDisk.
                                hostAdSt.commandsFailed += dsk.commandsFailed;

                                //total Latency
                                if (dsk.totalLatency > hostAdSt.maxTotalLatency)
                                {
                                    hostAdSt.maxTotalLatency = dsk.totalLatency;
                                }

                                // The disk goes under the HBA node when the topology has one and
                                // otherwise under the host. A failed add is only traced, so one
                                // disk cannot stop the rest of the host.
                                var parentHba = _topo.GetNode(host.Name + ":" + dskAdapterName);
                                try
                                {
                                    _topo.AddChild(parentHba != null ? parentHba : host, dskNode);
                                }
                                catch (Exception ex)
                                {
                                    NTrace.post(NTrace.LEVEL_FINE, TID, "gatherHostDiskStats: cann't add disk under hba [" + (parentHba != null ? parentHba.Id : host.Name) + "], " + ex);
                                }
                            }
                            else
                            {
                                // No adapter stats exist for this name, so the disk is attached to
                                // the host with no HBA rollup.
                                _topo.AddChild(host, dskNode);
                            }
                        }
                    }

                    //divide by reads and writes
                    if (isHostMultiPath)
                    {
                        // Turns the weighted sums into averages. This must run after every disk
                        // has been added, and it skips the division when the read or write count
                        // is zero.
                        foreach (string key in newStats.hostAdapterStats.Keys)
                        {
                            if (!adaptersOfHost.Contains(key))
                                continue;
                            VMwareHostAdapterStats hostAdSt2 = (VMwareHostAdapterStats)newStats.hostAdapterStats[key];
                            if (hostAdSt2.totalReads != 0)
                                hostAdSt2.totalReadLatency /= hostAdSt2.totalReads;
                            if (hostAdSt2.totalWrites != 0)
                                hostAdSt2.totalWriteLatency /= hostAdSt2.totalWrites;
                        }

                    }

                    Tally.stopTimer(adt);
                }
            }
            catch (Exception ex)
            {
                // Any failure marks a parsing error for this host and logs it; disks already
                // copied into newStats.hostDisks before the failure remain there.
                _errorStorage.AddParsingErrorObject(TopologyNode.NodeTypeEnum.HostSystem, host.Name);
                NTrace.error("VP310", TID, _t, "gatherHostDiskStats failed, " + NTrace.getMessage(ex));
            }

            NTrace.post(NTrace.LEVEL_FINE, TID, "End gatherHostDiskStats, host:[" + host.Id + "] " + host.Name);
            Tally.stopTimer(ht);
        }

        /// <summary>
        /// Handles one query instance. It maps the counter id to a name and returns null for
        /// unknown counters, counters outside perfFilter, empty or skipped instances, and
        /// duplicates. Otherwise it finds or creates the LUN's stats object, applies the value, and
        /// returns that object; the caller ignores the return value.
        /// </summary>
        private VMwareHostDiskStats createHostDisk(TopologyNode host, Hashtable cache, VMwareHostStats hostStats, string perfFilter, Dictionary<string, VMwareHostDiskStats> statsTbl, string morValue,
            QueryResult qr, int count, Dictionary<string, string> instanceMapNameDictionary, ArrayList infoList, HashSet<string> skipList, HashSet<string> goOnList, Dictionary<string, string> datastoreURLDictionary,
            Dictionary<string, string> datastoreIdDictionary, Dictionary<string, string> Dictionary_dsNamePayload)
        {
            int counterId = qr.counterId[count];
            string lunInstance = qr.instance[count];
            // A null name means the counter id is not in the host counter group.
            string lorbetiaName = _counters.lookupLorbetiaName(counterId, Counters.counterGroup.host);

            if (lorbetiaName == null)
            {
                NTrace.post(NTrace.LEVEL_FINE, TID, "Ignoring unexpected counter, id=" + counterId);
                return null;
            }

            if (!isMember(lorbetiaName, perfFilter)) return null;
            // Values without an instance name belong to no LUN and are dropped.
            if (string.IsNullOrEmpty(lunInstance)) return null;
            if (skipList.Contains(lunInstance)) return null;
            // SkipMetricIfDuplication may add the LUN to skipList or goOnList, so later counters
            // for the same LUN stop at the skipList check above.
            if (SkipMetricIfDuplication(lunInstance, infoList, skipList, goOnList)) return null;

            long result = qr.result[count];
            // From here on lorbetiaName is the field name that setField writes, and all the
            // comparisons below use that converted name.
            lorbetiaName = _counters.getFieldName(lorbetiaName);

            VMwareHostDiskStats hostIo = null;

            // instanceName stays empty on APIs older than 6.0; CreateNewHostDisk uses it only on
            // 6.0 and later.
            var instanceName = "";

            if (getVersionApi() >= VcVersion.VMAPI60)
            {
                // The resolved storage name is cached per host, so GetTrueNameForStorage runs once
                // per LUN. Stats are looked up by this name, and CreateNewHostDisk stores them
                // under the mapped name it registers from the same value.
                var key = lunInstance;
                if (!instanceMapNameDictionary.TryGetValue(key, out instanceName))
                {
                    instanceName = GetTrueNameForStorage(cache, lunInstance, this._t.hostname, host.Id, host.Name);
                    instanceMapNameDictionary[key] = instanceName;
                }
                NTrace.post(NTrace.LEVEL_FINE, TID, "lorbetiaName=" + lorbetiaName + " id=" + counterId + " instance=" + instanceName + " result=" + result);
                statsTbl.TryGetValue(instanceName, out hostIo);
            }
            else
            {
                NTrace.post(NTrace.LEVEL_FINE, TID, "lorbetiaName=" + lorbetiaName + " id=" + counterId + " instance=" + lunInstance + " result=" + result);
                statsTbl.TryGetValue(lunInstance, out hostIo);
            }

            if (hostIo == null)
            {
                hostIo = CreateNewHostDisk(host, cache, hostStats, statsTbl, morValue, lunInstance, instanceName, datastoreURLDictionary, datastoreIdDictionary, Dictionary_dsNamePayload);
            }

            if (lorbetiaName == "kbWritten" || lorbetiaName == "kbRead")
            {
                // kbWritten and kbRead are multiplied by the sample length; a value of 50 with
                // sampleSecs 20 is stored as 1000.
                result = result * qr.sampleSecs;
            }

            if (lorbetiaName == "aborts" || lorbetiaName == "resets")
            {
                // Aborts and resets both count as failed commands for the disk and the host;
                // setField below still stores each one in its own field.
                hostIo.commandsFailed += result;
                hostStats.commandsFailed += result;
            }

            // Read and write device latency are summed into deviceLatency. When
            // _maxLatencySpikesInSeconds is positive and isExceeded flags the value, only a trace
            // is written. setField runs either way.
            if (lorbetiaName == "deviceReadLatency" || lorbetiaName == "deviceWriteLatency")
            {
                if (_maxLatencySpikesInSeconds > 0 && isExceeded(result))
                    NTrace.post(NTrace.LEVEL_FINE, TID, "will be ignore result that exceeds MaxLatencySpikesInSeconds=" + _maxLatencySpikesInSeconds + " lorbetiaName="
                        + lorbetiaName + " id=" + counterId + " instance=" + lunInstance + " result=" + result);
                else
                    hostIo.deviceLatency += result;
            }

            if (lorbetiaName == "kernelReadLatency")
            {
                if (_maxLatencySpikesInSeconds > 0 && isExceeded(result))
                    NTrace.post(NTrace.LEVEL_FINE, TID, "will be ignore result that exceeds MaxLatencySpikesInSeconds=" + _maxLatencySpikesInSeconds + " lorbetiaName="
                        + lorbetiaName + " id=" + counterId + " instance=" + lunInstance + " result=" + result);
                else
                    hostIo.kernelReadLatency += result;
            }

            if (lorbetiaName == "kernelWriteLatency")
            {
                if (_maxLatencySpikesInSeconds > 0 && isExceeded(result))
                    NTrace.post(NTrace.LEVEL_FINE, TID, "will be ignore result that exceeds MaxLatencySpikesInSeconds=" + _maxLatencySpikesInSeconds + " lorbetiaName="
                        + lorbetiaName + " id=" + counterId + " instance=" + lunInstance + " result=" + result);
                else
                    hostIo.kernelWriteLatency += result;
            }

            if (lorbetiaName == "diskWriteRate" || lorbetiaName == "diskReadRate")
            {
                // diskUsageRate is the sum of the read and write rates.
                hostIo.diskUsageRate += result;
            }

            // The field named by lorbetiaName receives the value through setField, whatever the
            // special cases above did.
            setField(hostIo, lorbetiaName, result);

            return hostIo;
        }

        /// <summary>
        /// Builds a new stats record for one LUN and registers it in statsTbl, under diskName on
        /// API 6.0 and later or under the raw instance otherwise. Datastore id, URL and name are
        /// resolved through per-host caches keyed "morValue.instance", so each lookup runs once per
        /// LUN.
        /// </summary>
        private VMwareHostDiskStats CreateNewHostDisk(TopologyNode host, Hashtable cache, VMwareHostStats hostStats, Dictionary<string, VMwareHostDiskStats> statsTbl, string morValue, string instance
            , string vhbaNameOfDStorage, Dictionary<string, string> datastoreURLDictionary, Dictionary<string, string> Dictionary_dsIdPayload, Dictionary<string, string> Dictionary_dsNamePayload)
        {
            var tt = Tally.startTimer("CreateNewHostDisk1");
            string datastoreID;
            // On a cache miss mapLunToDatastoreId is called once and its result is stored,
            // whatever that result is.
            if (!Dictionary_dsIdPayload.TryGetValue(morValue + "." + instance, out datastoreID))
            {
                datastoreID = mapLunToDatastoreId(morValue, instance, cache);
                Dictionary_dsIdPayload[morValue + "." + instance] = datastoreID;
            }

            string datastoreURL;
            if (!datastoreURLDictionary.TryGetValue(morValue + "." + instance, out datastoreURL))
            {
                datastoreURL = mapLunToDatastoreURL(morValue, instance, cache);
                datastoreURLDictionary[morValue + "." + instance] = datastoreURL;
            }
            mapLunToDatastoreURL(morValue, instance, cache);

            // datastoreId combines the vCenter hostname, the datastore URL and the datastore id as
            // "vc:url:id". adapterName joins the HBA names with commas, and gatherHostDiskStats
            // splits them on commas.
            VMwareHostDiskStats hostDisk = new VMwareHostDiskStats
            {
                originalDiskName = instance,
                adapterName = string.Join(",", GetHBANameForStorage(cache, instance, this._t.hostname, host.Id)),
                datastoreId = _t.hostname + ":" + datastoreURL + ":" + datastoreID,
                vcName = _t.hostname,
                clusterId = hostStats.clusterId,
                hostName = hostStats.hostName
            };

            NTrace.post(NTrace.LEVEL_FINE, TID, string.Format("Original disk name is {0}", hostDisk.originalDiskName));

            Tally.stopTimer(tt);
            var ttt = Tally.startTimer("CreateNewHostDisk2");
            if (getVersionApi() >= VcVersion.VMAPI60)
            {
                NTrace.post(NTrace.LEVEL_FINE, "Disk's", "Hash: " + _instanceDictionary.GetHashCode());
                // Registers the instance-to-name mapping for this host, then reads the mapped name
                // back as the disk's display name.
                AddToDictionaryMappedStorage(host.Name, instance, vhbaNameOfDStorage);
                hostDisk.diskName = GetMappedNameOfStorage(host.Name, instance);
            }
            else
            {
                hostDisk.diskName = instance;
            }
            Tally.stopTimer(ttt);
            var tttt = Tally.startTimer("CreateNewHostDisk3");
            string datastoreName;
            if (!Dictionary_dsNamePayload.TryGetValue(morValue + "." + instance, out datastoreName))
            {
                datastoreName = mapLunToDatastoreName(morValue, instance, cache);
                Dictionary_dsNamePayload[morValue + "." + instance] = datastoreName;
            }

            // A LUN with no datastore that is a known RDM disk gets a host-qualified RDM name
            // instead. The VMRDM form is checked before the PMRDM form, and any other LUN keeps
            // NO_DATASTORE_ASSIGNED.
            if (datastoreName == NO_DATASTORE_ASSIGNED)
            {
                if (_rdmDiskName.Contains(VMRDM_DISK + instance))
                {
                    datastoreName = host.Name + ":" + VMRDM_DISK + instance;
                }
                else if (_rdmDiskName.Contains(PMRDM_DISK + instance))
                {
                    datastoreName = host.Name + ":" + PMRDM_DISK + instance;
                }
            }

            hostDisk.datastoreName = datastoreName;
            Tally.stopTimer(tttt);
            var ttttt = Tally.startTimer("CreateNewHostDisk4");

            if (getVersionApi() >= VcVersion.VMAPI60)
            {
                try
                {
                    // The indexer overwrites any existing entry. A null diskName would make it
                    // throw; the exception is logged and the disk is returned without being
                    // registered.
                    statsTbl[hostDisk.diskName] = hostDisk;
                }
                catch (Exception exception)
                {
                    NTrace.post(NTrace.LEVEL_ERROR, TID, string.Format("Exception at GatherHostDiskStats : {0}", exception.Message));
                }
            }
            else
            {
                statsTbl[instance] = hostDisk;
            }
            Tally.stopTimer(ttttt);
            return hostDisk;
        }

        /// <summary>
        /// First gives Folder children of DVS folders the DVS folder type and service id. Then, for
        /// each node in _dvsList, it makes sure a reporter exists, reads the cached config,
        /// summary, port group and capability properties, sets the node's properties, and collects
        /// NIC sensors from every member host. The sensors are handed to the provider as tracked
        /// state. A failure on one switch is logged and the loop moves on to the next.
        /// </summary>
        private void gatherDVSStats()
        {
            try
            {
                NTrace.post(NTrace.LEVEL_FINE, TID, "Begin gatherDVSStats [" + _t.hostname + "].");

                // In DVS we changed the TypeNode, without changing the serviceID, so this loop will change the serviceID to the correct one
                List<TopologyNode> vmDvsFolders = _topo.GetChildren(_topo.Root, TopologyNode.NodeTypeEnum.DVSFolder);
                // Only Folder nodes directly under a DVSFolder that is a child of the root are
                // retyped.
                foreach (TopologyNode parentFolder in vmDvsFolders)
                {
                    List<TopologyNode> folders = _topo.GetChildren(parentFolder, TopologyNode.NodeTypeEnum.Folder);
                    foreach (TopologyNode d in folders)
                    {
                        // The service id takes the form "VMDVSFOLDER:vc:nodeId".
                        d.SetProperty(Topology.Property.serviceId, "VMDVSFOLDER:" + this._t.hostname + ":" + d.Id);
                        d.Type = TopologyNode.NodeTypeEnum.DVSFolder;
                    }
                }

                foreach (TopologyNode dvsNode in _dvsList)
                {
                    try
                    {
                        var dcNode = VimUtil.getDatacenter(dvsNode);
                        var dvsName = dvsNode.GetProperty(Topology.Property.serviceId);
                        // Drops the "DVS:" prefix from the service id, or falls back to the node
                        // name. The reporter is keyed by this name, created once and reused on
                        // later passes.
                        dvsName = string.IsNullOrEmpty(dvsName) ? dvsNode.Name : dvsName.Replace("DVS:", "");

                        if (!_reporter.ContainsKey(dvsName))
                        {
                            SensorObserver.NetSwitchStateReporter dvsReporter
                                = new SensorObserver.NetSwitchStateReporter(dvsName, dcNode == null ? "" : dcNode.Name, netType.DVS);
                            _reporter.Add(dvsName, dvsReporter);
                        }

                        Hashtable cachedProperties;
                        cachedProperties = getPropertiesCache(PropertyCaches.DVS, getMorValue(dvsNode.Payload));
                        // Each required cached property is checked with assert before it is used.
                        assert(cachedProperties, "cached properties", dvsNode);

                        VimApi60.DVSConfigInfo configInfo = (VimApi60.DVSConfigInfo)cachedProperties["config"];
                        assert(configInfo, "DVSConfigInfo", dvsNode);

                        VimApi60.DVSSummary summary = (VimApi60.DVSSummary)cachedProperties["summary"];
                        assert(summary, "DVSSummary", dvsNode);

                        VimApi60.ManagedObjectReference[] portGroups = (VimApi60.ManagedObjectReference[])cachedProperties["portgroup"];
                        assert(portGroups, "ManagedObjectReference", dvsNode);

                        VimApi60.DVSCapability capability = (VimApi60.DVSCapability)cachedProperties["capability"];
                        assert(capability, "DVSCapability", dvsNode);

                        ArrayList portGroupIds = new ArrayList();
                        // The port group reference values are passed to setDvSwitchProperty along
                        // with each vmknic network configuration.
                        for (int i = 0; i < portGroups.Length; i++)
                            portGroupIds.Add(portGroups[i].Value);

                        //set DVS properties
                        dvsNode.SetProperty(Topology.Property.vCenterName, this._t.hostname);
                        dvsNode.SetProperty(Topology.Property.datacenterName, dcNode == null ? "" : dcNode.Name);

                        dvsNode.SetProperty(Topology.Property.manufacturer, summary.productInfo.vendor);
                        dvsNode.SetProperty(Topology.Property.version, summary.productInfo.version != null ? summary.productInfo.version : "");
                        dvsNode.SetProperty(Topology.Property.numPorts, configInfo.numPorts.ToString());
                        // The uplink port count is set only for a name-array uplink policy; other
                        // policy types leave it unset, and a failure here is only traced.
                        if (configInfo.uplinkPortPolicy != null)
                        {
                            try
                            {
                                var dvsNameArrayUplinkPortPolicy = configInfo.uplinkPortPolicy as VimApi60.DVSNameArrayUplinkPortPolicy;
                                if (dvsNameArrayUplinkPortPolicy != null && dvsNameArrayUplinkPortPolicy.uplinkPortName != null)
                                {
                                    dvsNode.SetProperty(Topology.Property.uplinkNumPorts, dvsNameArrayUplinkPortPolicy.uplinkPortName.Length.ToString());
                                }
                            }
                            catch(Exception ex)
                            {
                                NTrace.post(NTrace.LEVEL_NORMAL, TID, "gatherDVSStats: uplinkNumPorts not set for " + dvsNode.Name + ", " + ex);
                            }
                        }

                        // directPathIO is "N/A" when there is no feature info, "Supported" when
                        // vmDirectPathGen2Supported is true, and "Unsupported" otherwise.
                        dvsNode.SetProperty(Topology.Property.directPathIO, capability.featuresSupported == null ? "N/A" :
                            capability.featuresSupported.vmDirectPathGen2Supported == true ? "Supported" : "Unsupported");
                        // IOControl is "Enabled" only when the value is both specified and true.
                        if (configInfo.networkResourceManagementEnabledSpecified &&
                            configInfo.networkResourceManagementEnabled == true)
                            dvsNode.SetProperty(Topology.Property.IOControl, "Enabled");
                        else
                            dvsNode.SetProperty(Topology.Property.IOControl, "Disabled");

                        // Fill custom tag 3
                        var tagList = GetCustomAttributes(cachedProperties);
                        // Copies custom attributes from the cached properties into the third
                        // custom tag property.
                        SetCustomAttributes(tagList, dvsNode, CylenoCustomTag3Name, Topology.Property.custom3);


                        //get DVS nicsStatus
                        List<VMwareSensorStats> dvsSensors = new List<VMwareSensorStats>();

                        var dvsHosts = configInfo.host;
                        // A switch with no host list gives an empty sensor list, but its state is
                        // still tracked.
                        for (int h = 0; dvsHosts != null && h < dvsHosts.Length; h++)
                        {
                            // get host network capabilities (vmotion, management, faultToleranceLogging)
                            Hashtable dvsHostProperties = getPropertiesCache(EsxPerfCollector.PropertyCaches.host, getMorValue(dvsHosts[h].config.host));
                            TopologyNode serverHost = _topo.GetNode(dvsHosts[h].config.host.Value);

                            VimApi60.HostVirtualNicManagerInfo vinmi;
                            // A host that is not in the topology is read from the
                            // config.virtualNicManagerInfo property, and other hosts from the full
                            // config. A missing value throws, which ends processing of this
                            // switch.
                            if(serverHost == null)
                            {
                                vinmi = (VimApi60.HostVirtualNicManagerInfo)dvsHostProperties["config.virtualNicManagerInfo"];
                            }
                            else
                            {
                                VimApi60.HostConfigInfo hostConfigInfo = (VimApi60.HostConfigInfo)dvsHostProperties["config"];
                                vinmi = hostConfigInfo.virtualNicManagerInfo;
                            }

                            if (vinmi == null)
                                throw new ArgumentException("config.virtualNicManagerInfo for host " + dvsHosts[h].config.host.Value + " is null");

                            var netConfigArray = vinmi.netConfig;
                            if (netConfigArray == null)
                                throw new ArgumentException("VirtualNicManagerNetConfig for host " + dvsHosts[h].config.host.Value + " is null");

                            // Only vmotion, fault tolerance logging and management NIC types are
                            // matched, by comparing with each property's Name; other types are
                            // ignored.
                            for (int n = 0; n < netConfigArray.Length; n++)
                            {
                                VimApi60.VirtualNicManagerNetConfig netConfig = netConfigArray[n];
                                if (netConfig.nicType == Topology.Property.vmotion.Name)
                                {
                                    setDvSwitchProperty(dvsNode, portGroupIds, netConfig, Topology.Property.vmotion);
                                }
                                else if (netConfig.nicType == Topology.Property.faultToleranceLogging.Name)
                                {
                                    setDvSwitchProperty(dvsNode, portGroupIds, netConfig, Topology.Property.faultToleranceLogging);
                                }
                                else if (netConfig.nicType == Topology.Property.management.Name)
                                {
                                    setDvSwitchProperty(dvsNode, portGroupIds, netConfig, Topology.Property.management);
                                }
                            }

                            //get DVS nicsStatuses 
                            VimApi60.HostNetworkInfo hostnetinfo = (VimApi60.HostNetworkInfo)dvsHostProperties["config.network"];
                            // Falls back from config.network to config.network inside the full
                            // config; a value that is still null is handled by
                            // DvsNicsStateChecking, which returns no sensors.
                            if (hostnetinfo == null)
                            {
                                var hostConfig = (VimApi60.HostConfigInfo)dvsHostProperties["config"];
                                hostnetinfo = hostConfig?.network;
                            }

                            var hostName = (string)dvsHostProperties["name"];
                            // When the cached host name is empty, the topology node's name is
                            // used; it stays empty if the node is missing.
                            if(string.IsNullOrEmpty(hostName))
                            {
                                var node = _topo.GetNode(dvsHosts[h].config.host.Value);
                                if(node != null)
                                {
                                    hostName = node.Name;
                                }
                            }
                            
                            dvsSensors.AddRange(DvsNicsStateChecking(hostnetinfo, dvsNode.Name, hostName));
                        }

                        // Subscribe reporter to provider
                        (_reporter[dvsName] as SensorObserver.NetSwitchStateReporter).Subscribe(_provider);
                        // The state combines the sensors from every member host; the reporter is
                        // subscribed to the provider on each pass before the state is tracked.
                        var state = new State(dvsSensors, dvsName, _frontEnd);

                        // Track state
                        _provider.TrackState(state);
                    }
                    catch (Exception ex)
                    {
                        NTrace.post(NTrace.LEVEL_NORMAL, TID, "gatherDVSStats failed for " + dvsNode.Name + ", " + ex.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                NTrace.post(NTrace.LEVEL_NORMAL, TID, "gatherDVSStats failed. " + ex.ToString());
            }
            finally
            {
                NTrace.post(NTrace.LEVEL_FINE, TID, "End gatherDVSStats [" + this._t.hostname + "].");
            }
        }

        /// <summary>
        /// Makes one sensor for each pairing of a physical NIC with a proxy switch entry whose
        /// dvsName matches and whose pnic list holds the NIC key. A NIC is down when linkSpeed is
        /// null and up otherwise, and the sensor name is "host:device". The caller passes the node
        /// name as dvsName.
        /// </summary>
        private List<VMwareSensorStats> DvsNicsStateChecking(VimApi60.HostNetworkInfo networkInfo, string dvsName, string host)
        {
            List<VMwareSensorStats> stats = new List<VMwareSensorStats>();
            // If the network info, the proxy switch list or the physical NIC list is missing, the
            // method returns an empty list.
            if (networkInfo == null || networkInfo.proxySwitch == null || networkInfo.pnic == null)
            {
                NTrace.post(NTrace.LEVEL_DEBUG, TID, "DvsNicsStateChecking: HostNetworkInfo is null [" + host + "]");
            }
            else
            {
                if (networkInfo?.proxySwitch != null)
                    foreach (var pnic in networkInfo.pnic)
                        stats.AddRange(networkInfo
                            .proxySwitch
                            .Where(dvs => dvs.pnic != null && dvs.dvsName == dvsName && dvs.pnic.Contains(pnic.key))
                            .Select(dvs => new VMwareSensorStats(false)
                            {
                                vcName = dvsName,
                                hostName = host,
                                healthState = (pnic.linkSpeed == null ? HealthState.down : HealthState.up).ToString(),
                                sensorType = "DVS",
                                sensorName = host + ":" + pnic.device
                            }));
            }

            return stats;
        }

        /// <summary>
        /// Works the same way for standard vSwitches, matching by switch name and using sensor type
        /// "VSW"; missing network info, vswitch list or NIC list gives an empty list.
        /// </summary>
        private List<VMwareSensorStats> VSwitchNicsStateChecking(VimApi60.HostNetworkInfo networkInfo, string vSwitchName, string host)
        {
            var stats = new List<VMwareSensorStats>();
            if (networkInfo == null || networkInfo.vswitch == null || networkInfo.pnic == null)
            {
                NTrace.post(NTrace.LEVEL_DEBUG, TID, "VSwitchNicsStateChecking: HostNetworkInfo is null [" + host + "]");
            }
            else
            {
                if (networkInfo?.vswitch != null)
                    foreach (var pnic in networkInfo.pnic)
                        stats.AddRange(networkInfo
                            .vswitch
                            .Where(vs => vs.pnic != null && vs.name == vSwitchName && vs.pnic.Contains(pnic.key))
                            .Select(vs => new VMwareSensorStats(false)
                            {
                                vcName = vSwitchName,
                                hostName = host,
                                healthState = (pnic.linkSpeed == null ? HealthState.down : HealthState.up).ToString(),
                                sensorType = "VSW",
                                sensorName = host + ":" + pnic.device
                            }));
            }

            return stats;
        }

        #endregion
    }
}
