/*
 * Converts one VM's performance samples into VM-wide totals and into per-disk and per-NIC stats
 * objects, and adds a Disk or Net topology node under the VM node the first time each disk or NIC
 * instance appears. The Process methods run once per sample (counter name, instance, value) and
 * either fill per-instance tables keyed by instance or add straight into the VMwareVMStats totals.
 * The gather1 methods then walk those tables, derive per-second values from the query's
 * sampleSecs, copy the entries into the new stats collection and roll sums up into the VM stats,
 * so the tables must be filled first. Most branches depend on getVersionApi() compared with
 * ApiVersions._4_1, and some also on whether the client version string contains "4.0". Each method
 * catches its own exceptions and logs them through NTrace, so a failure leaves partial results
 * instead of escaping to the caller.
 */
using ixtaNex;
using ixtaNex.Collectors;
using ixtaNex.Listeners;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using VimApi60;
using static ixtaNex.Topology;
using static ixtaNex.TopologyNode;

namespace zenleVan.Collectors
{
    public partial class EsxPerfCollector : Collector, SettingsListener, IDisposable, PropertyChangeIF
    {
        #region Gather VM stats
        /// <summary>
        /// Routes one CPU, memory or latency sample into the matching vmStats field after mapping
        /// the counter name to a field name. Percent fields and memoryActiveMB are overwritten with
        /// a converted value. Every other field accumulates, so several instance samples for the
        /// same counter add up into one VM-wide figure.
        /// </summary>
        private void ProcessVmCpuMetrics(VMwareVMStats vmStats, string lorbetiaName, int id, string instance, long result)
        {
            lorbetiaName = _counters.getFieldName(lorbetiaName);
            NTrace.post(4, TID, "lorbetiaName=" + lorbetiaName + " id=" + id + " instance=" + instance + " result=" + result);
            if (lorbetiaName == "cpuUsedPct" || lorbetiaName == "cpuLatency" || lorbetiaName == "memoryLatency")
            {
                setField(vmStats, lorbetiaName, to100Pct(result));
            }
            else if (lorbetiaName == "memoryActiveMB")
            {
                setField(vmStats, lorbetiaName, toMBfromKB(result, 0));
            }
            else
            {
                // A negative max-latency sample is clamped to 0 so it cannot reduce the running
                // sum.
                if (lorbetiaName == "diskMaxTotalLatency" && result < 0)
                {
                    result = 0;
                }

                // On 4.1 and later the running sum is kept as a double. Older APIs keep it as a
                // long in the branch below.
                if (getVersionApi() >= ApiVersions._4_1)
                {
                    // For these three counters, a sample with no instance is dropped, so only the
                    // instance-tagged samples add to the sum.
                    if (lorbetiaName == "cpuReadyPct" || lorbetiaName == "cpuSwapWaitPct" || lorbetiaName == "idleSec")
                    {
                        if (string.IsNullOrEmpty(instance))
                        {
                            return;
                        }
                    }
                    // The current field value is read back through its string form. double.Parse
                    // throws if that text is not a number, and this method has no catch. Example:
                    // a field holding 300 plus a result of 50 stores 350.
                    double sum = result + double.Parse(getField(vmStats, lorbetiaName).ToString());

                    setField(vmStats, lorbetiaName, sum); // new value
                    if (lorbetiaName == "idleSec")
                    {
                        // The idle total is also copied into cpuWaitPct, so the two fields always
                        // hold the same sum after an idleSec sample.
                        setField(vmStats, "cpuWaitPct", sum); // new value
                    }
                }
                else
                {
                    long oldVal = 0;

                    // If the stored value does not parse as a long, the sum restarts from 0
                    // instead of throwing.
                    if (long.TryParse(getField(vmStats, lorbetiaName).ToString(), out oldVal) == false)
                        oldVal = 0;

                    long sum = result + oldVal;

                    setField(vmStats, lorbetiaName, sum);
                    if (lorbetiaName == "idleSec")
                    {
                        setField(vmStats, "cpuWaitPct", sum);
                    }
                }
            }
        }

        /// <summary>
        /// Builds one disk-properties record per guest disk from the "guest" entry in the cache.
        /// While doing so it updates the VM's lowest free percentage and appends to its
        /// comma-terminated disk lists. It then stamps every record with the finished lists and
        /// publishes them into newStats.vmDiskProps.
        /// </summary>
        private void gather1VMsDiskProperties(TopologyNode child, Hashtable cache, VMwareVMProperties vmProps,
            VMwareStatsCollection newStats, VMwareVMStats vmStats)
        {
            NTrace.post(4, TID, "Begin gather1VMsDiskProperties, host:guest " + vmProps.host + ":" + child.Id);

            try
            {
                // Local staging table, so each record can receive the VM-wide lists only after all
                // disks have been seen.
                Dictionary<string, VMwareVMDiskProperties> InnerPropTable = new Dictionary<string, VMwareVMDiskProperties>();

                // If the cache has no guest entry, guest is null and reading guest.disk throws;
                // the catch below logs the failure.
                GuestInfo guest = (GuestInfo)cache["guest"];
                // The null check in the loop condition lets a guest with no disk array produce no
                // records.
                for (int i = 0; guest.disk != null && i < guest.disk.Length; i++)
                {
                    VMwareVMDiskProperties props = new VMwareVMDiskProperties();
                    props.vcName = _t.hostname;
                    props.hostName = vmProps.host;
                    props.vmName = vmProps.vmName;
                    props.vmUniqueId = vmProps.id;
                    props.guestHostName = vmProps.guestHostName;
                    props.diskPath = guest.disk[i].diskPath;

                    props.freeSpace = toMB(guest.disk[i].freeSpace, 2);
                    props.powerState = vmStats.powerState;

                    // A zero capacity would make the percentage a division by zero, so all three
                    // values are set to 0 for that disk.
                    if (guest.disk[i].capacity == 0)
                    {
                        props.usedPct = 0;
                        props.freePct = 0;
                        props.capacity = 0;
                    }
                    else
                    {
                        // Example: 25 free out of 100 capacity gives freePct 25.00 and usedPct
                        // 75.00, both rounded to two decimals.
                        props.freePct = Math.Round(((double)guest.disk[i].freeSpace / (double)guest.disk[i].capacity) * 100, 2);
                        props.usedPct = Math.Round(100 - props.freePct, 2);
                        props.capacity = toGBround(guest.disk[i].capacity, 2);
                    }

                    // A minFreePct of -1 means no disk has been recorded yet. The cast to long
                    // truncates, so a freePct of 12.7 is stored as 12.
                    if (vmStats.minFreePct > props.freePct || vmStats.minFreePct == -1)
                    {
                        vmStats.minFreePct = (long)props.freePct;
                        vmStats.minFreePctDiskName = props.diskPath;
                    }
                    // Each disk appends its path, free MB and free percent with a trailing comma.
                    // Two disks give lists such as "a,b,". The invariant culture keeps the decimal
                    // point independent of the host locale.
                    vmStats.DiskFreePctNames = vmStats.DiskFreePctNames + props.diskPath + ",";
                    vmStats.DiskFreeMB = vmStats.DiskFreeMB + props.freeSpace.ToString(CultureInfo.InvariantCulture) + ",";
                    vmStats.DiskFreePct = vmStats.DiskFreePct + props.freePct.ToString(CultureInfo.InvariantCulture) + ",";

                    // Records are keyed by EntityID, so two disks with the same EntityID keep only
                    // the last one.
                    string instanceKey = props.EntityID;
                    InnerPropTable[instanceKey] = props;
                }

                // This second pass runs after the loop because the lists are complete only then.
                // Every record gets identical copies of the whole VM's lists.
                foreach (string key in InnerPropTable.Keys)
                {
                    VMwareVMDiskProperties vmDiskProps = InnerPropTable[key];
                    vmDiskProps.DiskFreePctNames = vmStats.DiskFreePctNames;
                    vmDiskProps.DiskFreeMB = vmStats.DiskFreeMB;
                    vmDiskProps.DiskFreePct = vmStats.DiskFreePct;
                    newStats.vmDiskProps[key] = vmDiskProps;
                }
            }
            catch (Exception e)
            {
                NTrace.error("VP230", TID, _t, "gather1VMsDiskProperties failed, " + NTrace.getMessage(e) + NL + e.StackTrace);
            }

            NTrace.post(4, TID, "End gather1VMsDiskProperties, host:guest " + vmProps.host + ":" + child.Id);
        }

        /// <summary>
        /// Turns the per-instance disk stats that ProcessVmDiskMetrics collected into rates. It
        /// publishes each one to newStats.vmDisks, adds its figures to the VM totals, and merges it
        /// into a per-VM, per-datastore entry in statsDatastoreTbl. Nothing happens when the VM has
        /// no query result or disk stats are disabled in the config.
        /// </summary>
        private void gather1VMsDiskStats(TopologyNode child, Dictionary<string, VMwareVMDiskStats> statsDiskTbl, VMwareVMProperties vmProps, VMwareStatsCollection newStats, VMwareVMStats vmStats, Dictionary<string, VMwareDatastoreVmStats> statsDatastoreTbl)
        {
            NTrace.post(4, TID, "Begin gather1VMsDiskStats, host:guest " + vmProps.host + ":" + child.Id);

            try
            {
                // The VM's managed-object reference value is the key for the query results
                // gathered for this VM; qr supplies the sample interval used below.
                string vmMorID = getMorValue(child.Payload);
                QueryResult qr = (QueryResult)VmQueryResults[vmMorID];
                if (qr != null && _config.VMDiskStats != 0)
                {
                    foreach (VMwareVMDiskStats statsDisk in statsDiskTbl.Values)
                    {
                        // The same object is stored in newStats, so the fields assigned later in
                        // this loop also appear there.
                        newStats.vmDisks[statsDisk.EntityID] = statsDisk;

                        NTrace.post(4, "TotalDisk vms", "Calculating: " + statsDisk.reads + " + "
                            + statsDisk.writes + "/" + qr.sampleSecs);
                        NTrace.post(4, "TotalDisk vms", "Total: " + ((statsDisk.reads + statsDisk.writes) / qr.sampleSecs));

                        // The same version test as in ProcessVmDiskMetrics. Here reads plus writes
                        // is used as is; otherwise it is divided by sampleSecs. Example: 600 reads
                        // and 400 writes over 20 seconds give 1000 in the first case and 50 in the
                        // second.
                        if (getVersionApi() >= ApiVersions._4_1 && !_client.getVersion().Contains("4.0"))
                        {
                            statsDisk.commands = statsDisk.reads + statsDisk.writes;
                        }
                        else
                        {
                            statsDisk.commands = (statsDisk.reads + statsDisk.writes) / qr.sampleSecs;
                        }
                        // kbRead and kbWritten were multiplied by sampleSecs when stored, so
                        // dividing here returns the sampled value. Example: a kbRead sample of 100
                        // with sampleSecs 20 is stored as 2000 and comes back as 100.
                        vmStats.totalDiskUsageRate += (statsDisk.kbRead + statsDisk.kbWritten) / qr.sampleSecs;
                        vmStats.totalDiskIOPS += statsDisk.commands;

                        // Outstanding I/Os are the sum of read and write queue depths, kept per
                        // disk and added into the VM total.
                        statsDisk.outstandingIOs = statsDisk.readOIO + statsDisk.writeOIO;
                        vmStats.outstandingIOs += statsDisk.outstandingIOs;

                        statsDisk.usageRateKB = (statsDisk.kbRead + statsDisk.kbWritten) / qr.sampleSecs;

                        VMwareDatastoreVmStats val;

                        // The key is vmName plus ":" plus datastore name. Several disks of one VM
                        // on the same datastore therefore merge into one entry, with their
                        // latencies, commands and rates summed.
                        if (!statsDatastoreTbl.TryGetValue(vmStats.vmName + ":" + statsDisk.datastoreName, out val))
                        {
                            val = new VMwareDatastoreVmStats()
                            {
                                datastoreName = statsDisk.datastoreName,
                                vmName = vmStats.vmName
                            };
                        }

                        val.readLatency += statsDisk.readLatency;
                        val.writeLatency += statsDisk.writeLatency;
                        val.commands += statsDisk.commands;
                        val.usageRate += (statsDisk.kbRead + statsDisk.kbWritten) / qr.sampleSecs;

                        statsDatastoreTbl[vmStats.vmName + ":" + statsDisk.datastoreName] = val;
                    }
                }
            }
            catch (Exception e)
            {
                NTrace.error("VP240", TID, _t, "gather1VMsDiskStats failed, " + NTrace.getMessage(e) + NL + e.StackTrace);
            }
            NTrace.post(4, TID, "End gather1VMsDiskStats, host:guest " + vmProps.host + ":" + child.Id);
        }

        /// <summary>
        /// Stores one disk counter sample for one disk instance of the VM. The first sample for an
        /// instance creates its stats object in statsTbl and adds a Disk topology node under the VM
        /// node, with datastore name, URL and id. Later samples for that instance only set the
        /// field. The branch choice matches the version test in gather1VMsDiskStats, so values
        /// stored here are read back consistently there.
        /// </summary>
        private void ProcessVmDiskMetrics(TopologyNode child, VMwareVMProperties vmProps, QueryResult qr, string hostId,
            int id, long result, string instance, String lorbetiaName, Dictionary<string, VMwareVMDiskStats> statsTbl, String perfFilter, Hashtable cache)
        {
            try
            {
                if (getVersionApi() >= ApiVersions._4_1 && !_client.getVersion().Contains("4.0"))
                {
                    // Only counters in perfFilter are stored, and only samples tagged with a disk
                    // instance.
                    if (isMember(lorbetiaName, perfFilter))
                    {
                        if (!string.IsNullOrEmpty(instance))
                        {
                            String fieldName = _counters.getFieldName(lorbetiaName);
                            NTrace.post(4, TID, "lorbetiaName=" + fieldName + " id=" + id + " instance=" + instance + " result=" + result);
                            VMwareVMDiskStats statsDisk;
                            if (!statsTbl.TryGetValue(instance, out statsDisk))
                            {
                                statsDisk = new VMwareVMDiskStats();
                                statsDisk.hostName = vmProps.host;
                                statsDisk.vmName = vmProps.vmName;
                                statsDisk.guestHostName = vmProps.guestHostName;
                                statsDisk.hostDiskName = instance;
                                statsDisk.vmUniqueId = vmProps.id;
                                statsDisk.diskName = instance;
                                statsTbl[instance] = statsDisk;

                                TopologyNode volume = new TopologyNode(statsDisk.EntityID, NodeTypeEnum.Disk, statsDisk.diskName);
                                volume.SetProperty(Topology.Property.serviceId, statsDisk.createServiceId());
                                volume.SetProperty(Topology.Property.originalDiskName, statsDisk.hostDiskName);
                                // The controller-to-datastore map is keyed by the VM node id
                                // joined directly with the instance name. Instances without an
                                // entry get a node with no datastore properties and keep an unset
                                // datastoreName.
                                if (_controllerNameDatastore.ContainsKey(child.Id + instance))
                                {
                                    string instName = _controllerNameDatastore[child.Id + instance];

                                    string dsId = instName;

                                    // The RDM marker strings are removed so the remainder can be
                                    // looked up as a datastore id for the URL and name.
                                    if (instName.Contains(VMRDM_DISK)) dsId = instName.Replace(VMRDM_DISK, "");
                                    if (instName.Contains(PMRDM_DISK)) dsId = instName.Replace(PMRDM_DISK, "");

                                    string url = mapDatastoreIdToDatastoreUrl(dsId);
                                    string name = mapDatastoreIdToDatastoreName(dsId);
                                    String instValue = "";

                                    // RDM disks have no datastore: the id becomes
                                    // NO_DATASTORE_ASSIGNED and the name becomes host plus ":"
                                    // plus the unstripped instance name. Other disks get an id of
                                    // vCenter host name, instance name and URL joined by ":".
                                    if (instName.Contains(PMRDM_DISK) || instName.Contains(VMRDM_DISK))
                                    {
                                        instValue = NO_DATASTORE_ASSIGNED;
                                        name = vmProps.host + ":" + instName;

                                    }
                                    else
                                    {
                                        instValue = _t.hostname + ":" + instName + ":" + url;
                                    }

                                    statsDisk.datastoreName = name;
                                    volume.SetProperty(Topology.Property.datastoreName, name);
                                    volume.SetProperty(Topology.Property.datastoreURL, url);
                                    volume.SetProperty(Topology.Property.datastoreId, instValue);
                                }

                                _topo.AddChild(child, volume);
                            }

                            // KB counters are scaled up by the sample interval here and divided
                            // back by it in gather1VMsDiskStats.
                            if (fieldName == "kbWritten" || fieldName == "kbRead")
                            {
                                result = result * qr.sampleSecs;
                            }

                            // Negative abort or reset values are only logged at trace level 2.
                            // They are still stored below.
                            if (fieldName == "aborts" || fieldName == "resets") {
                                if (result < 0)
                                {
                                    NTrace.post(2, TID, "gather1VMsDiskStats: Negative data, field=" + fieldName + ", value=" + result);
                                }
                            }

                            setField(statsDisk, fieldName, result); // new value
                        }
                    }
                }
                else
                {
                    if (isMember(lorbetiaName, perfFilter))
                    {
                        if (!string.IsNullOrEmpty(instance))
                        {
                            String fieldName = _counters.getFieldName(lorbetiaName);
                            NTrace.post(4, TID, "lorbetiaName=" + fieldName + " id=" + id + " instance=" + instance + " result=" + result);
                            VMwareVMDiskStats statsDisk;

                            // These three lookup tables are created on every call, so they start
                            // empty. Each lookup below misses and calls its mapping function once
                            // for the new instance.
                            Dictionary<string, string> DatastoreUrlTable = new Dictionary<String, String>();
                            Dictionary<string, string> DatastoreNameTable = new Dictionary<String, String>();
                            Dictionary<string, string> DatastoreValueTable = new Dictionary<String, String>();

                            if (!statsTbl.TryGetValue(instance, out statsDisk))
                            {
                                statsDisk = new VMwareVMDiskStats();
                                statsDisk.hostName = vmProps.host;
                                statsDisk.vmName = vmProps.vmName;
                                statsDisk.guestHostName = vmProps.guestHostName;
                                statsDisk.hostDiskName = instance;
                                statsDisk.vmUniqueId = vmProps.id;
                                statsDisk.diskName = instance;
                                // Add would throw on a duplicate key, but it runs only after
                                // TryGetValue found none.
                                statsTbl.Add(instance, statsDisk);

                                TopologyNode volume = new TopologyNode(statsDisk.EntityID, NodeTypeEnum.Disk, statsDisk.diskName);
                                volume.SetProperty(Topology.Property.serviceId, statsDisk.createServiceId());

                                String datastoreName;
                                if (!DatastoreNameTable.TryGetValue(hostId + "." + statsDisk.hostDiskName, out datastoreName))
                                {
                                    datastoreName = mapLunToDatastoreName(hostId, statsDisk.hostDiskName, cache);
                                    DatastoreNameTable[hostId + "." + statsDisk.hostDiskName] = datastoreName;
                                }

                                volume.SetProperty(Topology.Property.datastoreName, datastoreName);

                                String datastoreURL;
                                if (!DatastoreUrlTable.TryGetValue(hostId + "." + statsDisk.hostDiskName, out datastoreURL))
                                {
                                    datastoreURL = mapLunToDatastoreURL(hostId, statsDisk.hostDiskName, cache);
                                    DatastoreUrlTable[hostId + "." + statsDisk.hostDiskName] = datastoreURL;
                                }

                                volume.SetProperty(Topology.Property.datastoreURL, datastoreURL);

                                String instValue;
                                if (!DatastoreValueTable.TryGetValue(hostId + "." + statsDisk.hostDiskName, out instValue))
                                {
                                    // The datastore id property joins the vCenter host name, the
                                    // LUN's datastore id and its URL with ":".
                                    instValue = this._t.hostname + ":" + mapLunToDatastoreId(hostId, statsDisk.hostDiskName, cache) + ":" + datastoreURL;
                                    DatastoreValueTable[hostId + "." + statsDisk.hostDiskName] = instValue;
                                }
                                volume.SetProperty(Topology.Property.datastoreId, instValue);
                                statsDisk.datastoreName = datastoreName;
                                _topo.AddChild(child, volume);

                            }
                            if (fieldName == "kbWritten" || fieldName == "kbRead")
                            {
                                result = result * qr.sampleSecs;
                            }

                            if (fieldName == "aborts" || fieldName == "resets")
                            {
                                if (result < 0)
                                {
                                    NTrace.post(2, TID, "gather1VMsDiskStats: Negative data, field=" + fieldName + ", value=" + result);
                                }
                            }

                            setField(statsDisk, fieldName, result); // new value
                        }
                    }
                }
            }
            catch (Exception e)
            {
                NTrace.error("VP240", TID, _t, "ProcessVmDiskMetrics failed, " + NTrace.getMessage(e) + NL + e.StackTrace);
            }
        }

        /// <summary>
        /// Adds one disk counter sample straight into the VM-wide totals without keeping per-disk
        /// state. KB samples are added as they come, and read and write counts are divided by
        /// sampleSecs. Example: 400 reads over 20 seconds add 20 to totalDiskIOPS. This version
        /// test does not check for "4.0", unlike the per-disk overload.
        /// </summary>
        private void ProcessVmDiskMetrics(VMwareVMStats vmStats, long result, QueryResult qr, string lorbetiaName, string instance, String perfFilter)
        {
            try
            {
                if (getVersionApi() >= ApiVersions._4_1)
                {
                    if (isMember(lorbetiaName, perfFilter))
                    {
                        // On 4.1 and later a sample without an instance is ignored. Older APIs
                        // count every filtered sample.
                        if (!string.IsNullOrEmpty(instance))
                        {
                            String fieldName = _counters.getFieldName(lorbetiaName);
                            if (fieldName == "kbWritten" || fieldName == "kbRead") {
                                vmStats.totalDiskUsageRate += result;
                            }

                            if (fieldName == "reads" || fieldName == "writes") {
                                vmStats.totalDiskIOPS += result / qr.sampleSecs;
                            }

                        }
                    }
                }
                else
                {
                    if (isMember(lorbetiaName, perfFilter))
                    {
                        String fieldName = _counters.getFieldName(lorbetiaName);
                        if (fieldName == "kbWritten" || fieldName == "kbRead") {
                            vmStats.totalDiskUsageRate += result;
                        }

                        if (fieldName == "reads" || fieldName == "writes") {
                            vmStats.totalDiskIOPS += result / qr.sampleSecs;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                NTrace.error("VP240", TID, _t, "ProcessVmDiskMetrics failed, " + NTrace.getMessage(e) + NL + e.StackTrace);
            }
        }

        /// <summary>
        /// Looks for the replica-summary extraConfig entry and collects the JobName, OrigHostName
        /// and OrigVmId children of every Summary element. It writes them, joined by commas, to the
        /// VM node's replicaSource property and to vmProps.reserved1; both get an empty string when
        /// nothing is found. A failure is logged at trace level 1 and leaves both values unset.
        /// </summary>
        private void gatherVMsExtraConfig(TopologyNode child, Hashtable cache, VMwareVMProperties vmProps)
        {
            try
            {
                NTrace.post(4, TID, "Begin gatherVMsExtraConfig, host:guest " + vmProps.host + ":" + child.Id);

                VirtualMachineConfigInfo vminfo = (VirtualMachineConfigInfo)cache["config"];
                List<string> replicaList = new List<string>();

                assert(vminfo, "VirtualMachineConfigInfo", child);

                if (vminfo.extraConfig != null)
                {
                    var replicaSummary = vminfo.extraConfig.FirstOrDefault(val => val.key == @"CylenoReplicaSummary");

                    if (replicaSummary != null)
                    {
                        XmlDocument xmlDoc = new XmlDocument();
                        // With no resolver, the parser does not fetch external entities or DTDs
                        // referenced by the XML.
                        xmlDoc.XmlResolver = null;
                        string value = replicaSummary.value as String;
                        // An empty value becomes "", which LoadXml rejects with an exception, so
                        // the method ends in the catch without setting the properties.
                        xmlDoc.LoadXml(string.IsNullOrEmpty(value) ? "" : value);

                        XmlNodeList summaryNodes = xmlDoc.GetElementsByTagName("Summary");

                        foreach (XmlNode summaryNode in summaryNodes)
                        {
                            if (summaryNode != null && summaryNode.ChildNodes.Count > 0)
                            {
                                foreach (XmlNode summaryChildNode in summaryNode.ChildNodes)
                                {
                                    if (summaryChildNode.Name == "JobName" || summaryChildNode.Name == "OrigHostName" || summaryChildNode.Name == "OrigVmId")
                                    {
                                        // Each match is stored as "name:text", for example
                                        // "JobName:j1". Repeated Summary elements add more
                                        // entries.
                                        replicaList.Add(String.Format("{0}:{1}", summaryChildNode.Name, summaryChildNode.InnerText));
                                    }
                                }
                            }
                        }
                    }
                }

                child.SetProperty(Topology.Property.replicaSource, replicaList.Count > 0 ? String.Join(",", replicaList) : "");
                vmProps.reserved1 = replicaList.Count > 0 ? String.Join(",", replicaList) : "";

                NTrace.post(4, TID, "End gatherVMsExtraConfig, host:guest " + vmProps.host + ":" + child.Id);
            }
            catch (Exception e)
            {
                NTrace.post(1, TID, "Failed gatherVMsExtraConfig, host:guest " + vmProps.host + ":" + child.Id + ", " + e);
            }
        }

        /// <summary>
        /// Publishes every collected NIC stats object into newStats.vmNets by EntityID and adds
        /// each NIC's receive and transmit rates to the VM's total network rate. Only the exception
        /// message is logged on failure.
        /// </summary>
        private void gather1VMsNetStats(TopologyNode child, Hashtable cache, VMwareVMProperties vmProps, VMwareStatsCollection newStats, VMwareVMStats vmStats, Dictionary<string, VMwareVMNetStats> statsNetTbl)
        {
            NTrace.post(4, TID, "Begin gather1VMsNetStats, host:guest " + vmProps.host + ":" + child.Id);

            try
            {
                foreach (VMwareVMNetStats stats in statsNetTbl.Values)
                {
                    newStats.vmNets[stats.EntityID] = stats;
                    vmStats.totalNetUsageRate += (stats.receiveRate + stats.transmitRate);
                }
            }
            catch (Exception e)
            {
                NTrace.error("VP250", TID, _t, "gather1VMsNetStats failed, " + e.Message);
            }

            NTrace.post(4, TID, "End gather1VMsNetStats, host:guest " + vmProps.host + ":" + child.Id);
        }

        /// <summary>
        /// Stores one network counter sample for one NIC instance. The first sample for an instance
        /// creates its stats object, resolves its MAC and guest IP addresses, and adds a Net
        /// topology node under the VM node; later samples only set the field. traceError records
        /// how far setup got, so the error log names the failing step.
        /// </summary>
        private void ProcessVmNetMetrics(TopologyNode child, VMwareVMProperties vmProps, int id, long result,
            String lorbetiaName, string instance, Hashtable nicTbl, Hashtable deviceTbl,
            Dictionary<string, VMwareVMNetStats> statsNetTbl, String perfFilter)
        {
            string traceError = string.Empty;

            try
            {
                if (getVersionApi() >= ApiVersions._4_1)
                {
                    if (isMember(lorbetiaName, perfFilter))
                    {
                        if (!string.IsNullOrEmpty(instance))
                        {
                            String fieldName = _counters.getFieldName(lorbetiaName);
                            NTrace.post(4, TID, "lorbetiaName=" + fieldName + " id=" + id + " instance=" + instance + " result=" + result);
                            VMwareVMNetStats statsNet;
                            traceError = "gather1VMsNetStats-D";
                            if (!statsNetTbl.TryGetValue(instance, out statsNet))
                            {
                                statsNet = new VMwareVMNetStats();
                                statsNet.vcName = _t.hostname;
                                statsNet.hostName = vmProps.host;
                                statsNet.vmName = vmProps.vmName;
                                statsNet.vmUniqueId = vmProps.id;

                                traceError = "gather1VMsNetStats-E";
                                // deviceTbl is indexed by instance; a missing entry yields null.
                                VirtualEthernetCard vEthernetCard = (VirtualEthernetCard)deviceTbl[instance];
                                if (vEthernetCard != null)
                                {
                                    statsNet.macAddress = vEthernetCard.macAddress;
                                }
                                else if (getVersionApi() >= ApiVersions._5_0)
                                { // no device for this instance, skip it
                                    // On 5.0 and later an instance with no matching ethernet card
                                    // is skipped. Nothing is stored for it, so every later sample
                                    // for that instance is skipped the same way.
                                    return;
                                }

                                // Without a card MAC, the instance name stands in as the MAC
                                // address.
                                if (String.IsNullOrEmpty(statsNet.macAddress))
                                {
                                    statsNet.macAddress = instance;
                                }

                                traceError = "gather1VMsNetStats-F";

                                validateCast(nicTbl[instance], typeof(GuestNicInfo), traceError);
                                GuestNicInfo nicInfo = (GuestNicInfo)nicTbl[instance];
                                // Blank entries are skipped, and a comma goes in only when
                                // something was already written. Example: ["a", " ", "b"] gives
                                // "a,b".
                                for (int i = 0; nicInfo != null && nicInfo.ipAddress != null && i < nicInfo.ipAddress.Length; i++)
                                {
                                    string ip = nicInfo.ipAddress[i];
                                    if (!string.IsNullOrWhiteSpace(ip))
                                    {
                                        if (i > 0)
                                            statsNet.ipAddress += (!String.IsNullOrEmpty(statsNet.ipAddress) ? "," : "");
                                        statsNet.ipAddress += ip;
                                    }
                                }
                                statsNet.netName = "NIC." + instance;
                                statsNetTbl[instance] = statsNet;

                                TopologyNode nic = new TopologyNode(statsNet.EntityID, NodeTypeEnum.Net, statsNet.netName);
                                nic.SetProperty(Topology.Property.serviceId, statsNet.createServiceId());

                                if (!string.IsNullOrEmpty(statsNet.ipAddress))
                                {
                                    nic.SetProperty(Topology.Property.ipAddress, statsNet.ipAddress);
                                }
                                nic.SetProperty(Topology.Property.macAddress, statsNet.macAddress);

                                _topo.AddChild(child, nic);

                            }
                            setField(statsNet, fieldName, result); // new value
                        }
                    }
                }
                else
                {
                    // Before 4.1 there is no instance check. A null instance makes TryGetValue
                    // throw, and the catch logs it with the current stage.
                    if (isMember(lorbetiaName, perfFilter))
                    {
                        String fieldName = _counters.getFieldName(lorbetiaName);
                        NTrace.post(4, TID, "lorbetiaName=" + fieldName + " id=" + id + " instance=" + instance + " result=" + result);
                        VMwareVMNetStats statsNet;
                        traceError = "gather1VMsNetStats-D";
                        if (!statsNetTbl.TryGetValue(instance, out statsNet))
                        {
                            statsNet = new VMwareVMNetStats();
                            statsNet.vcName = _t.hostname;
                            statsNet.hostName = vmProps.host;
                            statsNet.vmName = vmProps.vmName;
                            statsNet.vmUniqueId = vmProps.id;

                            traceError = "gather1VMsNetStats-E";

                            // Unlike the 4.1 branch, a missing card does not skip the instance;
                            // the MAC falls back to the instance name.
                            VirtualEthernetCard vEthernetCard = (VirtualEthernetCard)deviceTbl[instance];
                            if (vEthernetCard != null)
                            {
                                statsNet.macAddress = vEthernetCard.macAddress;
                            }
                            if (String.IsNullOrEmpty(statsNet.macAddress))
                            {
                                statsNet.macAddress = instance;
                            }

                            traceError = "gather1VMsNetStats-F";

                            validateCast(nicTbl[instance], typeof(GuestNicInfo), traceError);
                            GuestNicInfo nicInfo = (GuestNicInfo)nicTbl[instance];
                            for (int i = 0; nicInfo != null && nicInfo.ipAddress != null && i < nicInfo.ipAddress.Length; i++)
                            {
                                string ip = nicInfo.ipAddress[i];
                                if (!string.IsNullOrWhiteSpace(ip))
                                {
                                    if (i > 0)
                                        statsNet.ipAddress += (!String.IsNullOrEmpty(statsNet.ipAddress) ? "," : "");
                                    statsNet.ipAddress += ip;
                                }
                            }
                            statsNet.netName = "NIC." + instance;
                            statsNetTbl[instance] = statsNet;

                            TopologyNode nic = new TopologyNode(statsNet.EntityID, NodeTypeEnum.Net, statsNet.netName);
                            nic.SetProperty(Topology.Property.serviceId, statsNet.createServiceId());

                            if (!string.IsNullOrEmpty(statsNet.ipAddress))
                            {
                                nic.SetProperty(Topology.Property.ipAddress, statsNet.ipAddress);
                            }
                            nic.SetProperty(Topology.Property.macAddress, statsNet.macAddress);

                            _topo.AddChild(child, nic);
                        }
                        setField(statsNet, fieldName, result); // new value
                    }
                }
            }
            catch (Exception e)
            {
                NTrace.error("VP250", TID, _t, "ProcessVmNetMetrics failed @ " + traceError + ", " + e.Message);
            }
        }

        /// <summary>
        /// Adds transmit and receive samples straight into the VM's total network rate without
        /// keeping per-NIC state. On 4.1 and later only instance-tagged samples count; older APIs
        /// count every filtered sample.
        /// </summary>
        private void ProcessVmNetMetrics(VMwareVMStats vmStats, long result, string instance, String lorbetiaName, String perfFilter)
        {
            try
            {
                if (getVersionApi() >= ApiVersions._4_1)
                {
                    if (isMember(lorbetiaName, perfFilter))
                    {
                        if (!string.IsNullOrEmpty(instance))
                        {
                            String fieldName = _counters.getFieldName(lorbetiaName);

                            if (fieldName == "transmitRate" || fieldName == "receiveRate")
                            {
                                vmStats.totalNetUsageRate += result;
                            }

                        }
                    }
                }
                else
                {
                    if (isMember(lorbetiaName, perfFilter))
                    {
                        String fieldName = _counters.getFieldName(lorbetiaName);

                        if (fieldName == "transmitRate" || fieldName == "receiveRate")
                        {
                            vmStats.totalNetUsageRate += result;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                NTrace.error("VP250", TID, _t, "ProcessVmNetMetrics failed, " + e.Message);
            }
        }
        #endregion
    }
}
