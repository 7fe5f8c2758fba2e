/*
 * Builds network and storage naming data for VMware hosts inside the collector. For storage,
 * _instanceDictionary maps an original storage name to per-host display names.
 * AddToDictionaryMappedStorage fills that map, and the renaming methods use it to rewrite topology
 * nodes and VM disk stats. GetTrueNameForStorage and GetHBANameForStorage resolve names from a
 * host's cached "config" entry or from the datastore lists in _datastoresHost, which are keyed by
 * vCenter id or host id. gatherHostNetStats creates one Net topology node and one stats object per
 * physical NIC, and calls SetIpSwitchForHostNet to attach IPs and switch names. It then feeds each
 * query-result instance through createHostNet and adds the receive and transmit rates to the
 * host's total.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using System.Text.RegularExpressions;
using System.Globalization;

using ixtaNex;
using ixtaNex.Listeners;
using ixtaNex.Collectors;

namespace zenleVan.Collectors
{
    /// <summary>
    /// Generic performance data collection for VMware host systems v2.
    /// Is capable of collecting data for VC, Host, VM and storage topology
    /// and running orthogonally to other collectors. 
    /// </summary>
    public partial class EsxPerfCollector : Collector, SettingsListener, IDisposable, PropertyChangeIF
    {
        /// <summary>
        /// Sets VC Dvswitch name 
        /// to Port Group Names where the host physical nic is bind
        /// and set the Dvswitch name for VM
        /// </summary>
        /// <param name="dvSwitch">DvSwitch Node for VC</param>
        /// <param name="pgroup">Collection of Port Groups</param>
        /// <param name="vNicsConfigSpec">VM Nic settings</param>
#pragma warning disable IDE1006 // Naming Styles
        private void setDvSwitchProperty(TopologyNode dvSwitch, ArrayList pgroup, VimApi60.VirtualNicManagerNetConfig vNicsConfigSpec, SpecProperty prop)
#pragma warning restore IDE1006 // Naming Styles
        {
            // Any exception is traced and the switch property keeps its previous value, because
            // SetProperty is inside the try.
            try
            {
                // The selected vmknic keys go into an ArrayList so Contains can test membership. A
                // null selectedVnic leaves the list empty, which later forces "Disabled".
                ArrayList sNicArray = new ArrayList();
                if (vNicsConfigSpec.selectedVnic != null)
                {
                    sNicArray.AddRange(vNicsConfigSpec.selectedVnic);
                }
                VimApi60.HostVirtualNic[] nicsInfo = vNicsConfigSpec.candidateVnic;
                // Starts from the node's current value for this property, so matches are appended
                // to whatever an earlier call stored there.
                string host = dvSwitch.GetProperty(prop);
                for (int i = 0; nicsInfo != null && i < nicsInfo.Length; i++)
                {
                    // Counts only candidate vmknics that have no standard port group name, are in
                    // the selected set, and sit on a distributed port group listed in pgroup.
                    if (string.IsNullOrEmpty(nicsInfo[i].portgroup)
                        && sNicArray.Contains(nicsInfo[i].key) 
                        && pgroup.Contains(nicsInfo[i].spec.distributedVirtualPort.portgroupKey))
                    {
                        // The DV port group cache supplies a readable name. With no cache entry,
                        // the raw port group key is used instead. For example, vmk1 on a group
                        // named PG-A appended to "vmk0-PG-B" gives "vmk0-PG-B,vmk1-PG-A".
                        Hashtable pgTotal = getPropertiesCache(PropertyCaches.DVPG, nicsInfo[i].spec.distributedVirtualPort.portgroupKey);
                        host += (!string.IsNullOrEmpty(host) ? "," : "") + nicsInfo[i].device + "-"
                            + (pgTotal != null ? pgTotal["name"] : nicsInfo[i].spec.distributedVirtualPort.portgroupKey);
                    }
                }

                // "Disabled" replaces the value when nothing matched and there was no prior value.
                // It also replaces any prior value when there are no candidate vmknics or none are
                // selected.
                if (string.IsNullOrEmpty(host) || nicsInfo == null || sNicArray.Count == 0)
                {
                    host = "Disabled";
                }

                dvSwitch.SetProperty(prop, host);
            }
            catch (Exception ex)
            {
                NTrace.post((int)traceKinds.Errors, TID, ex.ToString());
            }
        }

        /// <summary>
        /// Gets Pnics bind to Vmknic
        /// </summary>
        /// <param name="vNicsConfigSpec"></param>
        /// <param name="prop"></param>
        /// <returns>string</returns>
#pragma warning disable IDE1006 // Naming Styles
        private string getVSwitchProperty(VimApi60.VirtualNicManagerNetConfig vNicsConfigSpec, SpecProperty prop)
#pragma warning restore IDE1006 // Naming Styles
        {
            // Stays null when no vmknic matches or an exception occurs, so callers get null rather
            // than an empty string.
            string host = null;
            try
            {
                ArrayList sNicArray = new ArrayList();
                if (vNicsConfigSpec.selectedVnic != null)
                {
                    sNicArray.AddRange(vNicsConfigSpec.selectedVnic);
                }
                VimApi60.HostVirtualNic[] nicsInfo = vNicsConfigSpec.candidateVnic;
                for (int i = 0; nicsInfo != null && i < nicsInfo.Length; i++)
                {
                    // This is the counterpart of setDvSwitchProperty's filter: it takes selected
                    // vmknics that do have a standard port group name. For example, selected vmk0
                    // on "Mgmt" and vmk1 on "vMotion" give "Mgmt,vMotion". Concatenating onto null
                    // yields the bare name, and the IsNullOrEmpty test prevents a leading comma.
                    if (!string.IsNullOrEmpty(nicsInfo[i].portgroup)
                        && sNicArray.Contains(nicsInfo[i].key))
                    {
                            host += (!string.IsNullOrEmpty(host) ? "," : "") + nicsInfo[i].portgroup;
                    }
                }
            }
            catch (Exception ex)
            {
                NTrace.post((int)traceKinds.Errors, TID, ex.ToString());
            }

            return host;
        }

        /// <summary>
        /// Add Key and Value to ins dictionary
        /// </summary>
        /// <param name="originalName"></param>
        /// <param name="mappedName"></param>
        private void AddToDictionaryMappedStorage(string hostname, string originalName, string mappedName)
        {
            // _instanceDictionary has two levels: original storage name, then host name, then
            // mapped name.
            IDictionary<string, string> HostDisk = null;
            if (_instanceDictionary.ContainsKey(originalName))
                HostDisk = _instanceDictionary[originalName];
            // The inner per-host map is created the first time an original name is seen.
            if (HostDisk == null)
            {
                HostDisk = new Dictionary<string, string>();
                _instanceDictionary.Add(originalName, HostDisk);
            }
            // The first mapping recorded for a host is kept. A later call with the same original
            // name and host does not overwrite it.
            if (!HostDisk.ContainsKey(hostname))
                HostDisk.Add(hostname, mappedName);
        }

        /// <summary>        
        /// Get mapped name of storage 
        /// </summary>
        /// <param name="hostname"></param>
        /// <param name="originalName"></param>
        /// <returns></returns>
        private string GetMappedNameOfStorage(string hostname, string originalName)
        {
            // Both levels must hit. Any miss returns string.Empty, which is what callers compare
            // against.
            if (_instanceDictionary.ContainsKey(originalName) && _instanceDictionary[originalName].ContainsKey(hostname))
                return _instanceDictionary[originalName][hostname];

            return string.Empty;
        }

        /// <summary>
        ///  Set true name for virtual machines
        /// </summary>
        /// <param name="vms">List of virtual machines</param>
        private void SetTrueNameForStorageVm(ICollection<TopologyNode> vms)
        {
            // An empty collection only writes a trace line.
            if (vms.Count > 0)
            {
                string hostname;
                foreach (TopologyNode vm in vms)
                {
                    NTrace.post((int)traceKinds.Verbose4, "StorageName", "Disk " + vm.Name);
                    // Reset for each node. It is taken from a HostSystem parent, or from the node
                    // that the parent's host property points to. Otherwise it stays empty, and
                    // only mappings stored under an empty host name can match.
                    hostname = string.Empty;
                    //not VM drive
                    if (vm.Parent != null && vm.Parent.Type == TopologyNode.NodeTypeEnum.HostSystem)
                        hostname = vm.Parent.Name;
                    //for VM drive
                    else if (vm.Parent != null && ((_topo.GetNode(vm.Parent.GetProperty(Topology.Property.host))).Type == TopologyNode.NodeTypeEnum.HostSystem))
                        hostname = _topo.GetNode(vm.Parent.GetProperty(Topology.Property.host)).Name;

                    string newName;
                    // Each original name in the map is tested as a substring of the node's
                    // serviceId.
                    foreach (KeyValuePair<string, IDictionary<string, string>> HostNames in _instanceDictionary)
                    {
                        // The try sits inside the loop, so a failure while testing one key logs a
                        // warning and the loop continues with the next key.
                        try
                        {
                            // The first dictionary key found in the serviceId renames the node. If
                            // that key has no entry for this host, the name is kept.
                            if (vm.GetProperty(Topology.Property.serviceId).Contains(HostNames.Key))
                            {
                                newName = GetMappedNameOfStorage(hostname, HostNames.Key);
                                if (newName != string.Empty)
                                    vm.Name = newName;
                                // Stops testing further keys once one key matches, even when that
                                // key gave no name for this host.
                                break;
                            }
                        }
                        catch (Exception ex)
                        {
                            NTrace.post((int)traceKinds.Warnings, TID, string.Format("Get mapped name of storage failed {0}", ex.Message));
                        }
                    }
                }
            }
            else
                NTrace.post((int)traceKinds.Verbose4, "StorageName", "There no virtual machine's...");

        }

        /// <summary>
        /// Set true name for VM storage statistic
        /// </summary>
        /// <param name="newStats">Statistic for set true storage name</param>
        private void SetTrueNameForVmDiskStats(VMwareStatsCollection newStats)
        {
            // Renames disk stats in place using the same two-level map, keyed by disk name and the
            // disk's own host name. For example, disk "A" on host "h1" mapped to "B" becomes "B".
            // Disks with no mapping keep their names.
            foreach (VMwareVMDiskStats vmdisk in newStats.vmDisks.Values)
            {
                if (_instanceDictionary.ContainsKey(vmdisk.diskName) && _instanceDictionary[vmdisk.diskName].ContainsKey(vmdisk.hostName))
                    vmdisk.diskName = _instanceDictionary[vmdisk.diskName][vmdisk.hostName];
            }
        }

        /// <summary>
        /// Find real name for storage (cached bbb or scsi-1234..) and vCenter connected over NFS:xxx.xxx.xxx
        /// </summary>
        /// <param name="cache"></param>
        /// <param name="nameOfStorage"></param>
        /// <param name="vcId"></param>
        /// <param name="hostId"></param>
        /// <param name="hostName"></param>
        /// <returns></returns>
        private string GetTrueNameForStorage(Hashtable cache, string nameOfStorage, string vcId, string hostId, string hostName)
        {
            var trueNameOfStorage = string.Empty;
            // The cache holds host properties keyed by property path. A missing "config" entry
            // gives null, which skips the SCSI LUN search.
            VimApi60.HostConfigInfo config = (VimApi60.HostConfigInfo)cache["config"];
            if (config != null && config.storageDevice != null)
                if (config.storageDevice.scsiLun != null)
                    foreach (var path in config.storageDevice.scsiLun.Where(path => path.displayName != null && path.displayName.Contains(nameOfStorage)))
                    {
                        // Takes the display name of the first LUN whose display name contains the
                        // requested name.
                        trueNameOfStorage = path.displayName;
                        break;
                    }
            if (string.IsNullOrEmpty(trueNameOfStorage))
            {
                // The Hashtable indexer returns null for a missing key, so the vCenter entry is
                // used when present and the host entry otherwise. Each list item is an object
                // array: [0] datastore info, [1] summary, [2] host mounts.
                ArrayList datastoresHostInfo = (ArrayList)_datastoresHost[vcId] ?? (ArrayList)_datastoresHost[hostId];
                if (datastoresHostInfo != null)
                    for (int i = 0; i < datastoresHostInfo.Count; i++)
                    {
                        object[] dsInfo = (object[])datastoresHostInfo[i];
                        VimApi60.DatastoreSummary dsSummary = (VimApi60.DatastoreSummary)dsInfo[1];
                        var dsMounts = (VimApi60.DatastoreHostMount[])dsInfo[2];
                        if (dsMounts.Any(t => t.mountInfo.path != null && t.mountInfo.path.Contains(nameOfStorage)))
                        {
                            if (dsSummary.type == "NFS")
                            {
                                NTrace.post((int)traceKinds.Verbose4, TID, "nfs disk " + dsSummary.name + " added to " + vcId);
                                trueNameOfStorage = @"NFS";
                                if (dsInfo[0] != null || dsInfo[0] is VimApi60.NasDatastoreInfo)
                                {
                                    VimApi60.NasDatastoreInfo nasInfo = (VimApi60.NasDatastoreInfo)dsInfo[0];
                                    trueNameOfStorage += nasInfo.nas != null ? @":" + nasInfo.nas.remoteHost + nasInfo.nas.remotePath : "";
                                }
                            }
                            // Ends the scan at the first datastore whose mount path contains the
                            // name, whatever its type. A non-NFS match therefore leaves the name
                            // empty.
                            i = datastoresHostInfo.Count;
                        }
                    }
            }
            // When neither source produced a name, the input name is returned unchanged, so the
            // result is never empty unless the input was.
            if (string.IsNullOrEmpty(trueNameOfStorage))
                trueNameOfStorage = nameOfStorage;

            return trueNameOfStorage;
        }

        /// <summary>
        /// Find HBA name for storage (vmhba1:L2:R0) and vCenter connected over NFS:xxx.xxx.xxx
        /// </summary>
        /// <param name="cache"></param>
        /// <param name="nameOfStorage"></param>
        /// <param name="vcId"></param>
        /// <param name="hostId"></param>
        /// <returns></returns>
        private HashSet<string> GetHBANameForStorage(Hashtable cache, string nameOfStorage, string vcId, string hostId)
        {
            // An empty or null storage name returns an empty set.
            HashSet<string> HBAName = new HashSet<string>();

            if (!string.IsNullOrEmpty(nameOfStorage))
            {

                //for ESXi 5.5+
                VimApi60.HostConfigInfo config = (VimApi60.HostConfigInfo)cache["config"];
                // The plug-store topology is consulted only when the API version value is above 2.
                // Its path keys are matched by substring against the storage name.
                if ((int)getVersionApi() > 2)
                    if (config != null && config.storageDevice != null)
                        if (config.storageDevice.plugStoreTopology != null
                            && config.storageDevice.plugStoreTopology.path != null)
                        {
                            var vSANpath = config.storageDevice.plugStoreTopology.path;
                            //visorVMFS6130D3900F3 for vsan
                            foreach (var path in vSANpath.Where(
                                path =>
                                    path.key != null && path.adapter != null && path.key.Contains(nameOfStorage)
                                    && !HBAName.Contains(path.adapter.Replace("key-vim.host.PlugStoreTopology.Adapter-", ""))))
                            {
                                // Strips the adapter key prefix. For example,
                                // "key-vim.host.PlugStoreTopology.Adapter-vmhba1" becomes
                                // "vmhba1". The set and the Where filter keep each adapter once.
                                HBAName.Add(path.adapter.Replace("key-vim.host.PlugStoreTopology.Adapter-", ""));
                            }
                        }

                //for NFS
                if (_datastoresHost != null)
                {
                    // The datastore lookup runs only when the plug-store step found no adapter.
                    if (HBAName.Count == 0)
                    {
                        ArrayList datastoresHostInfo = (ArrayList)_datastoresHost[vcId] ?? (ArrayList)_datastoresHost[hostId];
                        if (datastoresHostInfo != null)
                            for (int i = 0; i < datastoresHostInfo.Count; i++)
                            {
                                object[] dsInfo = (object[])datastoresHostInfo[i];
                                VimApi60.DatastoreSummary dsSummary = (VimApi60.DatastoreSummary)dsInfo[1];
                                VimApi60.DatastoreHostMount[] dsMounts = (VimApi60.DatastoreHostMount[])dsInfo[2];
                                if (dsMounts != null && dsSummary != null)
                                    if (dsMounts.Any(t => t.mountInfo != null && (t.mountInfo.path != null && t.mountInfo.path.Contains(nameOfStorage))))
                                    {
                                        // A matching NFS datastore contributes its datastore name
                                        // as the adapter name.
                                        if (dsSummary.type.ToString(CultureInfo.InvariantCulture) == "NFS")
                                        {
                                            NTrace.post((int)traceKinds.Verbose4, TID, "nfs disk " + dsSummary.name + " added to " + vcId);
                                            HBAName.Add(dsSummary.name);
                                        }
                                        // Stops at the first datastore whose mount path matches,
                                        // even a non-NFS one. That leaves the set empty for the
                                        // fallback below.
                                        i = datastoresHostInfo.Count;
                                    }
                            }
                    }
                }
                else
                    NTrace.post((int)traceKinds.Verbose4, TID, "GetHBANameForStorage: _datastoresHost is NULL VC[" + vcId + "] [" + hostId + "]");

                //for ESXi 5.0-5.1 
                if (HBAName.Count == 0)
                    HBAName.Add(((int)getVersionApi() < 3 && nameOfStorage.IndexOf(@":", StringComparison.InvariantCultureIgnoreCase) > 0
                        ? nameOfStorage.Substring(0, nameOfStorage.IndexOf(@":", StringComparison.InvariantCultureIgnoreCase))
                    : nameOfStorage));
            }
            // The fallback applies on API version below 3 when a colon appears after position 0:
            // the text before the first colon is used, so "vmhba1:C0:T0:L2" gives "vmhba1".
            // Otherwise the whole name is used. A non-empty input therefore yields at least one
            // entry.
            return HBAName;
        }

        /// <summary>
        ///  Check Storage metric on duplication ( NFS vs iSCSI/blockdevice) 
        /// </summary>
        /// <param name="nameOfStorage"></param>
        /// <param name="vcId"></param>
        /// <param name="hostId"></param>
        /// <returns></returns>
        private bool SkipMetricIfDuplication(string nameOfStorage, string vcId, string hostId)
        {
            // Becomes true when any datastore mounted at a path containing the name is not of type
            // NFS. Every datastore is scanned, with no early exit.
            bool DublicationPresent = false;

            //Find instance in datastore to check duplication metrics for NFS vs iSCSI
            ArrayList datastoresHostInfo = (ArrayList)_datastoresHost[vcId] ?? (ArrayList)_datastoresHost[hostId];

            // With no datastore list for either id, no duplication is reported.
            if (datastoresHostInfo != null)
            {
                foreach (object o in datastoresHostInfo)
                {
                    object[] dsInfo = (object[])o;
                    VimApi60.DatastoreHostMount[] dsMounts = (VimApi60.DatastoreHostMount[])dsInfo[2];
                    if (dsMounts.Any(t => t.mountInfo.path != null && t.mountInfo.path.Contains(nameOfStorage)))
                    {
                        VimApi60.DatastoreSummary dsSummary = (VimApi60.DatastoreSummary)dsInfo[1];
                        if (dsSummary.type != @"NFS")
                        {
                            DublicationPresent = true;
                        }
                    }
                }
            }
            return DublicationPresent;
        }

        /// <summary>
        /// Check Storage metric on duplication ( NFS vs iSCSI/blockdevice) 
        /// </summary>
        /// <param name="nameOfStorage"></param>
        /// <param name="infoList"></param>
        /// <param name="skipList"></param>
        /// <param name="goOnList"></param>
        /// <returns></returns>
        private bool SkipMetricIfDuplication(string nameOfStorage, IEnumerable infoList, ISet<string> skipList, ISet<string> goOnList)
        {
            // The caller's two sets memoize results across calls: skipList collects names found to
            // be duplicates, and goOnList collects names cleared to proceed.
            bool DublicationPresent = false;

            // A name already cleared returns false without scanning. skipList is not consulted
            // first, so a previously skipped name is scanned again.
            if (goOnList.Contains(nameOfStorage))
                return false;

            if (infoList != null)
                foreach (object o in infoList)
                {
                    object[] dsInfo = (object[])o;
                    VimApi60.DatastoreHostMount[] dsMounts = (VimApi60.DatastoreHostMount[])dsInfo[2];
                    if (dsMounts.Any(t => t.mountInfo.path != null && t.mountInfo.path.Contains(nameOfStorage)))
                    {
                        VimApi60.DatastoreSummary dsSummary = (VimApi60.DatastoreSummary)dsInfo[1];
                        if (dsSummary.type != @"NFS")
                        {
                            // The first non-NFS datastore whose mount path contains the name marks
                            // it as a duplicate and returns immediately.
                            skipList.Add(nameOfStorage);
                            DublicationPresent = true;
                            return DublicationPresent;
                        }
                    }
                }
            // Reached when no non-NFS match exists, including a null infoList, so the name is
            // cleared for later calls.
            goOnList.Add(nameOfStorage);
            return DublicationPresent;
        }

        /// <summary>
        /// Gather host Net stats.
        /// </summary>
        /// <param name="host">Host</param>
        /// <param name="cache">Caches</param>
        /// <param name="newStats">vmwareStats</param>
        /// <param name="hostStats">Host net</param>
        private void gatherHostNetStats(TopologyNode host, Hashtable cache, VMwareStatsCollection newStats, VMwareHostStats hostStats)
        {
            // The timer is stopped at the end, after the catch, so it is recorded even when
            // gathering fails.
            int timer = Tally.startTimer("gatherHostNetStats");
            // Evaluates to the text "VMwareHostNetStats" and is passed to createHostNet for each
            // instance.
            string counterGroupName = (new VMwareHostNetStats()).GetType().Name;
            // debugFlag records how far the method got, and the error trace reports it if an
            // exception escapes.
            string debugFlag = "A";
            NTrace.post((int)traceKinds.Verbose4, TID, "Begin gatherHostNetStats, host:[" + host.Id + "] " + host.Name);
            var tmpHostNets = new Dictionary<string, VMwareHostNetStats>();
            try
            {
                //Check for NET constants Host Configuration -> network
                VimApi60.HostPciDevice[] pTmp = (VimApi60.HostPciDevice[])cache["hardware.pciDevice"];
                // Maps PCI id to "vendor device" text for the adapter property. A duplicate PCI id
                // makes Add throw, which lands in the outer catch and ends gathering for this
                // host.
                var pciDevice = new Dictionary<string, string>();
                for (int i = 0; pTmp != null && i < pTmp.Length; i++)
                {
                    pciDevice.Add(pTmp[i].id, pTmp[i].vendorName + @" " + pTmp[i].deviceName);
                }
                VimApi60.HostConfigInfo config = (VimApi60.HostConfigInfo)cache["config"];
                var pCfg = new Dictionary<string, VimApi60.PhysicalNic>();
                if (config != null && config.network != null && config.network.pnic != null)
                {
                    foreach (VimApi60.PhysicalNic pn in config.network.pnic)
                    {
                        // pCfg maps device name to its PhysicalNic and is handed to createHostNet.
                        // A repeated device name would throw in the same way.
                        pCfg.Add(pn.device, pn);

                        var netStats = new VMwareHostNetStats();
                        netStats.hostName = host.Name;
                        netStats.vcName = _t.hostname;
                        netStats.clusterId = hostStats.clusterId;

                        // Make Node Pnic
                        if (pn.linkSpeed != null)
                            netStats.linkSpeed = pn.linkSpeed.speedMb;
                        netStats.netName = pn.device;
                        // Each stats object is prefilled from config and stored by EntityID. The
                        // same dictionary is passed to createHostNet for every query instance.
                        tmpHostNets[netStats.EntityID] = netStats;

                        // The node id combines host and device, for example "h1:vmnic0". It is
                        // added under the host before its properties are set.
                        TopologyNode pnode = new TopologyNode(host.Name + ":" + pn.device, TopologyNode.NodeTypeEnum.Net, pn.device);
                        debugFlag = "H";
                        // The node and the stats object are linked through the serviceId that the
                        // stats object creates.
                        pnode.SetProperty(Topology.Property.serviceId, netStats.createServiceId());
                        _topo.AddChild(host, pnode);
                        debugFlag = "I";

                        /* Node properties section*/
                        VimApi60.PhysicalNic p = pn;
                        debugFlag = "J";
                        if (p.linkSpeed != null)
                        {
                            // Speed is written in Mb with invariant culture, and the duplex flag
                            // becomes text. A NIC without link speed gets "N/A" for both.
                            pnode.SetProperty(Topology.Property.speed, p.linkSpeed.speedMb.ToString(CultureInfo.InvariantCulture));
                            pnode.SetProperty(Topology.Property.duplex, p.linkSpeed.duplex ? "Full Duplex" : "Half Duplex");
                        }
                        else
                        {
                            pnode.SetProperty(Topology.Property.speed, "N/A");
                            pnode.SetProperty(Topology.Property.duplex, "N/A");
                        }
                        pnode.SetProperty(Topology.Property.pci, p.pci);
                        // Looks up the adapter description by the NIC's PCI id. An unknown id
                        // gives an empty string.
                        pnode.SetProperty(Topology.Property.adapter, pciDevice.ContainsKey(p.pci) ? pciDevice[p.pci] : @"");
                        pnode.SetProperty(Topology.Property.macAddress, p.mac);

                        // Run for each physical NIC with the whole host config, so it can match
                        // port groups, vSwitches and DV uplinks against this NIC.
                        SetIpSwitchForHostNet(config, pnode, p, netStats);
                    }
                }
                // Called even when config is null or the host has no physical NICs.
                AddVirtualSwitch(host, config);

                string hostValue = getMorValue(host.Payload);
                // Query results for hosts are keyed by the managed object reference value of the
                // host payload.
                QueryResult qr = (QueryResult)_hostQueryResults[hostValue];
                // Both this branch and the else branch with a non-null result feed every instance
                // to createHostNet and publish all stats. They differ only in progress markers and
                // a null check.
                if (qr != null && _config.HostNetStats != 0)
                {
                    debugFlag = "B";
                    for (int j = 0; j < qr.instanceCount; j++)
                    {
                        createHostNet(hostStats, counterGroupName, ref debugFlag, tmpHostNets, pCfg, qr, j);
                    }
                    // Every per-NIC stats object is published, including NICs that no query
                    // instance touched. Receive plus transmit rate is added to the host total; for
                    // example, 120 and 30 add 150.
                    foreach (VMwareHostNetStats netStats in tmpHostNets.Values)
                    {
                        debugFlag = "G";
                        newStats.hostNets[netStats.EntityID] = netStats;
                        hostStats.totalNetKb += netStats.receiveRate + netStats.transmitRate;
                    }
                }
                else
                {
                    if (qr == null)
                    {
                        // Without a query result the NIC nodes remain in the topology, but no host
                        // net stats are published.
                        NTrace.post((int)traceKinds.Debug, TID, "gatherHostNetStats: No metrics from query");
                    }
                    else
                    {
                        for (int j = 0; j < qr.instanceCount; j++)
                        {
                            createHostNet(hostStats, counterGroupName, ref debugFlag, tmpHostNets, pCfg, qr, j);
                        }
                        foreach (VMwareHostNetStats netStats in tmpHostNets.Values)
                        {
                            newStats.hostNets[netStats.EntityID] = netStats;

                            if (netStats != null)
                            {
                                hostStats.totalNetKb += netStats.receiveRate + netStats.transmitRate;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Records a parsing error for the host. Nodes added before the failure stay in the
                // topology.
                _errorStorage.AddParsingErrorObject(TopologyNode.NodeTypeEnum.HostSystem, host.Name);
                NTrace.error("VP320", TID, _t, "gatherHostNetStats failed[" + debugFlag + "], " + NTrace.getMessage(e) + ", " + e.StackTrace);
            }
            NTrace.post((int)traceKinds.Verbose4, TID, "End gatherHostNetStats, host:[" + host.Id + "] " + host.Name);
            Tally.stopTimer(timer);
        }

        /// <summary>
        /// Set IpAddress and VirtualSwitch on HostNet
        /// </summary>
        /// <param name="config"></param>
        /// <param name="node"></param>
        /// <param name="pnic"></param>
        /// <param name="netStats"></param>
        private void SetIpSwitchForHostNet(VimApi60.HostConfigInfo config,
                TopologyNode node,
                VimApi60.PhysicalNic pnic,
                VMwareHostNetStats netStats)
        {
            try
            {
                // Without network config there is nothing to match, so no IP or switch property is
                // set.
                if (config.network == null)
                {
                    NTrace.post((int)traceKinds.Debug, TID, @"SetIpSwitchForHostNet skip, config.network = null");
                    return;
                }

                // Sets keep each IP and switch name once. Their contents are joined with commas at
                // the end.
                HashSet<string> switchName = new HashSet<string>();
                HashSet<string> ipAddress = new HashSet<string>();

                if (config.network.portgroup != null)
                {
                    foreach (var hostPortGroup in config.network.portgroup)
                    {
                        if (hostPortGroup != null && hostPortGroup.computedPolicy != null &&
                            hostPortGroup.computedPolicy.nicTeaming != null &&
                            hostPortGroup.computedPolicy.nicTeaming.nicOrder != null &&
                            hostPortGroup.computedPolicy.nicTeaming.nicOrder.activeNic != null &&
                            hostPortGroup.spec != null)
                        {
                            string[] activeNic = hostPortGroup.computedPolicy.nicTeaming.nicOrder.activeNic;
                            // A port group counts for this NIC only when the NIC's device name is
                            // in the group's active teaming order.
                            if (activeNic.Any(anic => anic == pnic.device))
                            {
                                if (config.network.vnic != null)
                                {
                                    foreach (var vnic in config.network.vnic.Where(vnic =>
                                        vnic.portgroup != null && vnic.spec != null && vnic.spec.ip != null &&
                                        hostPortGroup.spec != null
                                        && vnic.portgroup == hostPortGroup.spec.name
                                        && !ipAddress.Contains(vnic.spec.ip.ipAddress)))
                                    {
                                        ipAddress.Add(vnic.spec.ip.ipAddress);
                                    }
                                }

                                if (config.network.consoleVnic != null)
                                {
                                    foreach (var сnic in config.network.consoleVnic.Where(сnic =>
                                        сnic != null && сnic.spec != null && сnic.spec.ip != null &&
                                        сnic.portgroup == hostPortGroup.spec.name
                                        && !ipAddress.Contains(сnic.spec.ip.ipAddress)))
                                    {
                                        // Console vnics on the same port group contribute their
                                        // IPs in the same way.
                                        ipAddress.Add(сnic.spec.ip.ipAddress);
                                    }
                                }
                            }
                        }

                    }
                }

                if (config.network.vswitch != null)
                {
                    foreach (var vswitch in config.network.vswitch.Where(vswitch => vswitch != null && vswitch.pnic != null &&
                                                                                    vswitch.pnic.Any(pn =>
                                                                                        pn == pnic.key && !switchName.Contains(vswitch.name))))
                    {
                        // A standard vSwitch whose pnic list contains this NIC's key adds its name
                        // and marks the NIC as not distributed.
                        switchName.Add(vswitch.name);
                        netStats.isDVS = false;
                    }
                }

                var upLinkBindIp = new Dictionary<string, string>();
                if (config.network.vnic != null)
                {
                    ArrayList upLinkPport = new ArrayList();
                    // TryGetValue inside Where fills upLinkPport as a side effect. Because Where
                    // is evaluated lazily, the body sees the list for the vmknic it is handling.
                    foreach (var hostVnic in config.network.vnic.Where(hostVnic => hostVnic != null && hostVnic.spec != null &&
                                                                                   hostVnic.spec.ip != null && hostVnic.spec.distributedVirtualPort != null &&
                                                                                   _dvPGroupBindUplink.TryGetValue(hostVnic.spec.distributedVirtualPort.portgroupKey, out upLinkPport)))
                    {
                        // A port group found in _dvPGroupBindUplink with a null uplink list
                        // contributes nothing.
                        if (upLinkPport != null)
                        {
                            foreach (string upLink in upLinkPport)
                            {
                                string ip;
                                if (upLinkBindIp.TryGetValue(upLink, out ip))
                                {
                                    ip = ip + "," + hostVnic.spec.ip.ipAddress;
                                    upLinkBindIp[upLink] = ip;
                                }
                                else
                                {
                                    upLinkBindIp[upLink] = hostVnic.spec.ip.ipAddress;
                                }
                            }
                        }
                    }
                }

                //For DvSwitch
                if (config.network.proxySwitch != null && upLinkBindIp.Count > 0)
                {
                    //for Dvs nic name of host's pnic do not correspond.
                    //And there are two query for uplink: proxySwitch - uplinks[1..N], distributedVirtualPort - uplinkPort[0..N-1], where proxySwitch  name of 
                    //DVS instance the host and pnic it bound with using distributed switch
                    //---------------------------------------------------------------------------------------------//
                    foreach (var hostProxySwitch in config.network.proxySwitch.Where(
                        hostProxySwitch => hostProxySwitch != null && hostProxySwitch.uplinkPort != null &&
                                           hostProxySwitch.spec != null && hostProxySwitch.spec.backing != null))
                    {
                        // ip is also filled by TryGetValue inside the lazy Where, so the body sees
                        // the IP list for the current uplink.
                        string ip = "";
                        foreach (var uplink in hostProxySwitch.uplinkPort.Where(uplink =>
                            upLinkBindIp.TryGetValue(uplink.value, out ip)))
                        {
                            // The backing is cast to pnic backing. Any other backing type throws,
                            // and the catch below then leaves the node without IP or switch
                            // properties.
                            var hostPspec = ((VimApi60.DistributedVirtualSwitchHostMemberPnicBacking)hostProxySwitch.spec.backing).pnicSpec;
                            if (hostPspec != null)
                            {
                                // A pnic spec matches when its uplink port key equals the uplink's
                                // key and its device equals the node's Name. The IP list is added
                                // as one entry, possibly comma-separated, and the DVS name is
                                // added.
                                foreach (
                                    var pnicSp in
                                        hostPspec.Where(
                                            pnicSp =>
                                                uplink != null && pnicSp != null && pnicSp.uplinkPortKey == uplink.key && node.Name == pnicSp.pnicDevice)
                                    )
                                {
                                    ipAddress.Add(ip);
                                    switchName.Add(hostProxySwitch.dvsName);
                                    // Written after the standard-switch pass, so a NIC found on
                                    // both kinds of switch ends up marked as distributed.
                                    netStats.isDVS = true;
                                    // Only the first matching pnic spec per uplink is used.
                                    break;
                                }
                            }
                        }

                    }
                }
                if (ipAddress.Count > 0)
                {
                    // Properties are left unset when nothing was found, rather than set to empty
                    // text.
                    node.SetProperty(Topology.Property.ipAddress, string.Join(@",", ipAddress));
                }

                if (switchName.Count > 0)
                {
                    node.SetProperty(Topology.Property.switchName, string.Join(@",", switchName));
                    // The stats object gets the same joined text as the node, for example
                    // "vSwitch0,dvs1".
                    netStats.switchName = string.Join(@",", switchName);
                }
            }
            catch (Exception ex)
            {
                // Failures are traced and swallowed, so the caller goes on to the next NIC.
                NTrace.post((int)traceKinds.Errors, TID, @"SetIpSwitchForHostNet faild, " + ex.ToString());
            }
        }
    }
}
