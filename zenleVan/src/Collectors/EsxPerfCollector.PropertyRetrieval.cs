/*
 * Fetches vSphere managed-object properties for virtual machines, clusters, resource pools and
 * distributed switches through _client.getObjectProperties, stores each result set with
 * putPropertiesCache, and queries performance counters, reducing each series to one value. For
 * virtual machines, a second pass over each VM's devices maps every disk to a controller name such
 * as "scsi0:2". It also maps the disk to a datastore or raw-mapped LUN name, which relies on
 * _deviceKeyPath being filled by GetStorageDeviceKeyPathDictionary first. queryMetrics builds
 * query specs, calls queryPerf and turns each entity's series into a QueryResult through
 * createQueryResult, which applies the counter's rollup type. The VM, cluster and pool methods
 * throw before their first remote call once _stopping is set, and all four retrieve methods log
 * failures unless stopping and rethrow. makeServerTime computes the server clock offset once under
 * a lock and reuses it on later calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using VimApi = VimApi60;
using VimApi60;
using System.Globalization;
using ixtaNex;
using ixtaNex.Collectors;
using ixtaNex.Listeners;

namespace zenleVan.Collectors
{
    public partial class EsxPerfCollector : ixtaNex.Collectors.Collector, ixtaNex.Listeners.SettingsListener, System.IDisposable, PropertyChangeIF
    {
        /// <summary>
        /// Collects properties from MOR "VirtualMachine"
        /// </summary>
        public virtual void retrieveVmProperties(List<TopologyNode> topoNodes)
        {
            // Any exception in this body is logged as VP130 unless shutdown is in progress, and is
            // always rethrown to the caller.
            try
            {
                NTrace.post(3, TID, "Entered retrieveVmProperties [" + _t.hostname + "]");
                ixtaNex.Tally.startTimer("retrieveVmProperties");

                // The VM nodes and the known hosts are both turned into reference arrays; the host
                // array is only used to read storage devices, so that raw-mapped disks can be
                // named by LUN.
                System.Object[] morList = buildMorList(topoNodes);
                System.Object[] hostList = buildMorList(this._hostList);
                // results is replaced by the server response on either branch; hostResult is
                // passed to GetStorageDeviceKeyPathDictionary, but that method assigns its own
                // parameter, so this local table stays empty.
                System.Collections.Hashtable results = new System.Collections.Hashtable();
                System.Collections.Hashtable hostResult = new System.Collections.Hashtable();

                // Versions at or above vcv4 take the full property set plus the disk and datastore
                // mapping; older versions take the else branch, which only reads properties and
                // adds custom field definitions.
                if (getVersionApi() >= VcVersion.vcv4)
                {
                    // layoutEx and storage are requested only above vcv4, because the exact vcv4
                    // case below replaces the list with one that lacks them.
                    String[] vmProperties = { "config", "datastore", "guest",
                                      "guestHeartbeatStatus", "overallStatus", "runtime", "summary", "availableField", "customValue", "snapshot",
                                      "layoutEx" ,"storage"};
                    if (getVersionApi() == VcVersion.vcv4)
                        vmProperties = new String[] { "config", "datastore", "guest",
                                      "guestHeartbeatStatus", "overallStatus", "runtime", "summary", "availableField", "customValue", "snapshot" };
                    // Checked right before the remote call, so a shutdown that starts during setup
                    // stops the method before any network request is made.
                    if (_stopping)
                        throw new System.Exception("Disconnecting in progress.");


                    // The loop below casts each key to String and each value to a Hashtable of
                    // property name to value, so every VM appears as one string key holding its
                    // requested properties.
                    results = _client.getObjectProperties("@RetrieveProperties-4",
                        morList, vmProperties);
                    // Must run before the disk loop: raw-mapped disks are named only when their
                    // lunUuid is found in _deviceKeyPath, which this call fills. Its return value
                    // is ignored because the shared field carries the result.
                    GetStorageDeviceKeyPathDictionary(hostList, hostResult);
                    // Collects each distinct datastore reference seen on file-backed disks across
                    // all VMs, for the single summary query further down.
                    List<ManagedObjectReference> datastoreList = new List<ManagedObjectReference>();

                    foreach (String key in results.Keys)
                    {
                        // Built fresh for each VM: maps a controller key, as an invariant-culture
                        // string, to a name such as "ide0" or "scsi1".
                        Dictionary<string, string> keyNumberName = new Dictionary<string, string>();
                        System.Collections.Hashtable item = (System.Collections.Hashtable)results[key];
                        // A VM without config yields null here; both device loops test for null,
                        // so such a VM adds nothing to any map.
                        VirtualMachineConfigInfo config = (VimApi.VirtualMachineConfigInfo)item["config"];

                        // First pass covers controllers only, so that the second pass can resolve
                        // any disk's controllerKey whatever order the devices are listed in.
                        for (int kk = 0; null != config && kk < config.hardware.device.Length; kk++)
                        {
                            VimApi.VirtualController type = config.hardware.device[kk] as VimApi.VirtualController;
                            if (null != type)
                            {
                                // Controller types not matched by the checks below keep this name
                                // derived from the runtime type, with one namespace prefix
                                // removed.
                                String kind = type.GetType().ToString();
                                kind = String.IsNullOrEmpty(kind) ? "" : kind.Replace("VimApi55.", "");

                                //Check type for better naming of controllers
                                if (type is VirtualIDEController)
                                    kind = "ide";
                                else if (type is VirtualLsiLogicSASController || type is VirtualLsiLogicController || type is ParaVirtualSCSIController || type is VirtualBusLogicController)
                                    kind = "scsi";
                                else if (type is VirtualSATAController)
                                    kind = "sata";

                                // The bus number is appended, for example a paravirtual SCSI
                                // controller on bus 1 gives "scsi1" and an IDE controller on bus 0
                                // gives "ide0".
                                kind = kind + type.busNumber.ToString(CultureInfo.InvariantCulture);
                                // If two controllers share a key, the first one seen keeps the
                                // name.
                                if (!keyNumberName.ContainsKey(type.key.ToString(CultureInfo.InvariantCulture)))
                                    keyNumberName.Add(type.key.ToString(CultureInfo.InvariantCulture), kind);
                            }
                        }

                        // Second pass: only VirtualDisk devices are considered, and a disk whose
                        // controllerKey was not found in the first pass is skipped entirely.
                        for (int i = 0; null != config && i < config.hardware.device.Length; i++)
                        {
                            if (config.hardware.device[i] is VimApi.VirtualDisk)
                            {
                                if (keyNumberName.ContainsKey(config.hardware.device[i].controllerKey.ToString(CultureInfo.InvariantCulture)))
                                {
                                    var controllerName = keyNumberName[config.hardware.device[i].controllerKey.ToString(CultureInfo.InvariantCulture)];
                                    // The disk's unit number is appended, so unit 2 on "scsi0"
                                    // gives "scsi0:2".
                                    controllerName = controllerName + ":" + config.hardware.device[i].unitNumber;
                                    // The map key is the VM key joined directly with the
                                    // controller name, for example the VM key followed by
                                    // "scsi0:2". Because _controllerNameDatastore is a field, an
                                    // entry made on an earlier call is kept and never replaced
                                    // here.
                                    if (!_controllerNameDatastore.ContainsKey(key + controllerName))
                                    {
                                        // For a raw device mapping, the stored value is a mode
                                        // prefix plus the LUN's canonical name. No entry is made
                                        // when lunUuid is empty or is not in _deviceKeyPath.
                                        if (config.hardware.device[i].backing is VimApi.VirtualDiskRawDiskMappingVer1BackingInfo)
                                        {
                                            VimApi.VirtualDiskRawDiskMappingVer1BackingInfo deviceBackingInfo = (VimApi.VirtualDiskRawDiskMappingVer1BackingInfo)config.hardware.device[i].backing;
                                            string rdmName = "";
                                            if (!String.IsNullOrEmpty(deviceBackingInfo.lunUuid) &&
                                                _deviceKeyPath.TryGetValue(deviceBackingInfo.lunUuid, out rdmName))
                                            {
                                                // A compatibilityMode of "physicalMode" selects
                                                // PMRDM_DISK; any other value, including null,
                                                // selects VMRDM_DISK.
                                                string rdmDisk = deviceBackingInfo.compatibilityMode == "physicalMode" ? PMRDM_DISK : VMRDM_DISK;
                                                _controllerNameDatastore.Add(key + controllerName, rdmDisk + rdmName);
                                                _rdmDiskName.Add(rdmDisk + rdmName);
                                            }
                                        }
                                        else
                                        {
                                            // For other backings the datastore reference's Value
                                            // is stored, or the text "No datastore assigned" when
                                            // the backing has no datastore.
                                            _controllerNameDatastore.Add(key + controllerName,
                                                ((VirtualDeviceFileBackingInfo)config.hardware.device[i].backing).datastore == null ? "No datastore assigned" : ((VirtualDeviceFileBackingInfo)config.hardware.device[i].backing).datastore.Value);
                                        }
                                    }

                                    // Only disks whose backing, read as file backing, has a
                                    // datastore reference add to _vmNameDatastore and
                                    // datastoreList. Raw-mapped disks go through the same cast
                                    // here.
                                    if (((VirtualDeviceFileBackingInfo)config.hardware.device[i].backing).datastore != null)
                                    {
                                        List<string> ds;
                                        // If the VM already has a list (from this call or an
                                        // earlier one), it is extended; otherwise a new list is
                                        // created in the else branch.
                                        if (_vmNameDatastore.TryGetValue(key, out ds))
                                        {
                                            // For a raw-mapping disk the membership test uses
                                            // deviceName, but the value added below is the
                                            // PMRDM/VMRDM prefix plus the LUN path, so that stored
                                            // form is tested again before it is added.
                                            if (!ds.Contains(config.hardware.device[i].backing is VirtualDiskRawDiskMappingVer1BackingInfo ?
                                                                ((VirtualDiskRawDiskMappingVer1BackingInfo)config.hardware.device[i].backing).deviceName :
                                                                ((VirtualDeviceFileBackingInfo)config.hardware.device[i].backing).datastore.Value))
                                            {
                                                if (config.hardware.device[i].backing is VirtualDiskRawDiskMappingVer1BackingInfo)
                                                {
                                                    VirtualDiskRawDiskMappingVer1BackingInfo deviceBackingInfo = (VirtualDiskRawDiskMappingVer1BackingInfo)config.hardware.device[i].backing;
                                                    string rdmName = "";
                                                    if (deviceBackingInfo.lunUuid != null && _deviceKeyPath.TryGetValue(deviceBackingInfo.lunUuid, out rdmName))
                                                    {
                                                        string rdmDisk = deviceBackingInfo.compatibilityMode == "physicalMode" ? PMRDM_DISK : VMRDM_DISK;
                                                        // The prefixed name is added to the VM's list only
                                                        // once, but it is passed to _rdmDiskName.Add every
                                                        // time this branch runs.
                                                        if (!ds.Contains(rdmDisk + rdmName))
                                                            ds.Add(rdmDisk + rdmName);
                                                        _rdmDiskName.Add(rdmDisk + rdmName);
                                                    }
                                                }
                                                else
                                                {
                                                    ds.Add(((VirtualDeviceFileBackingInfo)config.hardware.device[i].backing).datastore.Value);
                                                }
                                                _vmNameDatastore[key] = ds;
                                            }
                                        }
                                        else
                                        {
                                            // First disk recorded for this VM. If it is a raw
                                            // mapping whose LUN is not found, the empty list is
                                            // still stored, so later disks of the VM extend it
                                            // through the branch above.
                                            ds = new List<string>();
                                            if (config.hardware.device[i].backing is VirtualDiskRawDiskMappingVer1BackingInfo)
                                            {
                                                VirtualDiskRawDiskMappingVer1BackingInfo deviceBackingInfo = (VirtualDiskRawDiskMappingVer1BackingInfo)config.hardware.device[i].backing;
                                                string rdmName = "";
                                                if (deviceBackingInfo.lunUuid != null && _deviceKeyPath.TryGetValue(deviceBackingInfo.lunUuid, out rdmName))
                                                {
                                                    string rdmDisk = deviceBackingInfo.compatibilityMode == "physicalMode" ? PMRDM_DISK : VMRDM_DISK;
                                                    ds.Add(rdmDisk + rdmName);
                                                    _rdmDiskName.Add(rdmDisk + rdmName);
                                                }
                                            }
                                            else
                                            {
                                                ds.Add(((VirtualDeviceFileBackingInfo)config.hardware.device[i].backing).datastore.Value);
                                            }
                                            _vmNameDatastore.Add(key, ds);
                                        }

                                        // Contains decides duplicates using the reference type's
                                        // own equality; the resulting list is the input to the
                                        // datastore summary query.
                                        if (!datastoreList.Contains(((VirtualDeviceFileBackingInfo)config.hardware.device[i].backing).datastore))
                                            datastoreList.Add(((VirtualDeviceFileBackingInfo)config.hardware.device[i].backing).datastore);
                                    }
                                }
                            }
                        }
                    }

                    // Datastore summaries are fetched here only when _datastoreMonitor is off. A
                    // failure is logged and swallowed, so the VM properties are still cached
                    // below.
                    if (!_datastoreMonitor)
                    {
                        try
                        {
                            Hashtable dsProperties = _client.getObjectProperties("", datastoreList.ToArray(),
                            new string[] { "summary" });

                            Dictionary<string, ArrayList> newStores = new Dictionary<string, ArrayList>();
                            foreach (String key in dsProperties.Keys)
                            {
                                VimApi.DatastoreSummary a = (VimApi.DatastoreSummary)((System.Collections.Hashtable)dsProperties[key])["summary"];
                                ArrayList t = new System.Collections.ArrayList();
                                // Each datastore becomes a one-item ArrayList holding a three-slot
                                // array, with null in the first two slots and the summary in the
                                // third.
                                t.Add(new Object[] { null, null, a });
                                // Keys come from a Hashtable and are therefore unique, so Add
                                // cannot fail on a duplicate here.
                                newStores.Add(key, t);
                            }
                            buildHostToDatastore(newStores);
                        }
                        catch (Exception ex)
                        {
                            NTrace.post(1, TID, "retrieveVmProperties failed [" + _t.hostname + "] " + ex);
                        }
                    }
                }
                else
                {
                    if (_stopping)
                        throw new System.Exception("Disconnecting in progress.");

                    // Older APIs get a shorter property list that lacks availableField, snapshot,
                    // layoutEx and storage.
                    results = _client.getObjectProperties("@RetrieveProperties-4",
                        morList, new String[] {"config", "datastore", "guest",
                                      "guestHeartbeatStatus", "overallStatus", "runtime", "summary", "customValue"});

                    // Custom field definitions are fetched once and put under "availableField" in
                    // every VM entry, so each entry carries that key, as it does on the newer-API
                    // path. Nothing is added when no definitions come back.
                    if (results != null && results.Count > 0)
                    {
                        CustomFieldDef[] definitions = _client.GetAllCustomFieldsDefinitions();
                        foreach (String key in results.Keys)
                        {
                            System.Collections.Hashtable item = results[key] as System.Collections.Hashtable;
                            if (item != null && definitions != null && definitions.Length > 0)
                                item["availableField"] = definitions;
                        }
                    }
                }
                // Both version branches end here, so the VM cache is written from whichever query
                // ran.
                putPropertiesCache(PropertyCaches.vm, results);
                // The logged count is the number of VM references requested, not the number of
                // entries returned.
                NTrace.post(3, TID, "Leaving retrieveVmProperties [" + _t.hostname + "] VMs=" + morList.Length);
            }
            catch (System.Exception ex)
            {
                // During shutdown the failure is not logged, but it is still rethrown.
                if (!_stopping)
                    NTrace.error("VP130", TID, this._t, "retrieveVmProperties failed, " + NTrace.getMessage(ex));
                throw ex;
            }
        }

        /// <summary>
        /// Get data of interest from all disks on Host.
        /// </summary>
        /// <param name="hostList">List of Hosts that should be analyzed.</param>
        /// <param name="hostResult">Hashtable, that is used for storing result of hosts.</param>
        /// <returns>Dictionary, that contains KeyPath and path of disks.</returns>
        private Dictionary<string, string> GetStorageDeviceKeyPathDictionary(System.Object[] hostList,
            System.Collections.Hashtable hostResult)
        {
            NTrace.post(3, TID, "GetStorageDeviceKeyPathDictionary begin");

            try
            {
                // With no client the server call is skipped, and the loop below walks whatever
                // table the caller passed in.
                if (_client != null)
                {
                    // This assignment is local to the method, so the table the caller passed in is
                    // not changed.
                    hostResult = _client.getObjectProperties("@RetrieveProperties-4",
                       hostList, new String[] { "config.storageDevice" });
                }

                if (hostResult != null)
                {
                    foreach (String key in hostResult.Keys)
                    {
                        System.Collections.Hashtable host = (System.Collections.Hashtable)hostResult[key];
                        HostStorageDeviceInfo storageDeviceInfo = (HostStorageDeviceInfo)host["config.storageDevice"];

                        // Hosts with no storage info or no SCSI LUNs add nothing.
                        if (storageDeviceInfo != null && storageDeviceInfo.scsiLun != null)
                        {
                            foreach (ScsiLun scsiLuns in storageDeviceInfo.scsiLun)
                            {
                                string path;
                                // A uuid already in the map keeps its stored name; only new uuids
                                // are added, so when several hosts report the same LUN, the first
                                // one processed sets its canonical name.
                                if (_deviceKeyPath.TryGetValue(scsiLuns.uuid, out path))
                                {
                                    path = scsiLuns.canonicalName;
                                }
                                else
                                {
                                    path = scsiLuns.canonicalName;
                                    _deviceKeyPath.Add(scsiLuns.uuid, path);
                                }
                            }
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                // Any failure is logged and swallowed. Entries added to _deviceKeyPath before the
                // failure remain.
                NTrace.post(1, TID, "GetStorageDeviceKeyPathDictionary failed: " + e.ToString());
            }

            NTrace.post(3, TID, "GetStorageDeviceKeyPathDictionary end");
            // Returns the shared field itself, which also persists across calls and is read by
            // retrieveVmProperties.
            return _deviceKeyPath;
        }

        /// <summary>
        /// Collects properties from MOR "ClusterComputeResource"
        /// </summary>
        public virtual void retrieveClusterProperties(List<TopologyNode> topoNodes)
        {
            // Any exception is logged as VP135 unless shutdown is in progress, and is rethrown.
            try
            {
                NTrace.post(3, TID, "Entered retrieveClusterProperties [" + _t.hostname + "]");

                System.Object[] morList = buildMorList(topoNodes);

                if (_stopping)
                    throw new System.Exception("Disconnecting in progress.");
                // One query returns the listed properties for every cluster; the loop below relies
                // on "datastore" being an array of references.
                System.Collections.Hashtable result
                    = _client.getObjectProperties("@RetrieveProperties-8", morList,
                    new String[] {"drsRecommendation", "summary", "configuration", "datastore", "availableField", "customValue"});

                // Two parallel lists: the id list removes duplicates by reference Value, and the
                // reference list feeds the query. A datastore shared by two clusters is therefore
                // queried once.
                System.Collections.ArrayList dsMorsOfInterest = new System.Collections.ArrayList();
                System.Collections.ArrayList dsIdOfInterest = new System.Collections.ArrayList();
                foreach (var key in result.Keys)
                {
                    System.Collections.Hashtable item = (System.Collections.Hashtable)result[key];
                    if (item != null)
                    {
                        // A cluster without a datastore property yields null, and the loop
                        // condition then skips it.
                        ManagedObjectReference[] dsMorr = (ManagedObjectReference[])item["datastore"];
                        for (int j = 0; null != dsMorr && j < dsMorr.Length; j++)
                        {
                            if (!dsIdOfInterest.Contains(dsMorr[j].Value))
                            {
                                dsIdOfInterest.Add(dsMorr[j].Value);
                                dsMorsOfInterest.Add(dsMorr[j]);
                            }
                        }
                    }
                }

                System.Collections.Hashtable storeInfo;
                // Only capacity and free space are fetched, for the de-duplicated datastores of
                // all clusters.
                storeInfo = _client.getObjectProperties("@RetrieveProperties-8",
                    (ManagedObjectReference[])dsMorsOfInterest.ToArray(typeof(ManagedObjectReference)),
                    new String[] { "summary.capacity", "summary.freeSpace" });

                // The first call adopts the new table. Later calls overwrite per key, so
                // datastores missing from the new result keep their older values.
                if (_storeCapacity == null)
                    _storeCapacity = storeInfo;
                else
                {
                    foreach (String key in storeInfo.Keys)
                    {
                        _storeCapacity[key] = storeInfo[key];
                    }
                }

                putPropertiesCache(PropertyCaches.cluster, result);
                NTrace.post(3, TID, "Leaving retrieveClusterProperties [" + _t.hostname + "] Clusters=" + morList.Length);
            }
            catch (System.Exception ex)
            {
                if (!_stopping)
                    NTrace.error("VP135", TID, this._t, "retrieveClusterProperties failed, " + NTrace.getMessage(ex));
                throw ex;
            }
        }

        /// <summary>
        /// Collects properties from MOR "ResourcePool"
        /// </summary>
        public virtual void retrievePoolProperties(List<TopologyNode> topoNodes)
        {
            // Any exception is logged as VP140 unless shutdown is in progress, and is rethrown.
            try
            {
                NTrace.post(3, TID, "Entered retrievePoolProperties [" + _t.hostname + "]");

                System.Object[] morList = buildMorList(topoNodes);

                if (_stopping)
                    throw new System.Exception("Disconnecting in progress.");

                // summary is requested only when the API version is strictly above vcv4, while the
                // VM method includes vcv4 in its newer branch.
                string[] propNames = { "config", "runtime", "availableField", "customValue" };
                if (getVersionApi() > VcVersion.vcv4)
                    propNames = new string[] { "config", "runtime", "summary", "availableField", "customValue" };

                System.Collections.Hashtable result = _client.getObjectProperties("@RetrieveProperties-5", morList, propNames);

                putPropertiesCache(PropertyCaches.pool, result);

                NTrace.post(3, TID, "Leaving retrievePoolProperties [" + _t.hostname + "] Pools=" + morList.Length);
            }
            catch (System.Exception ex)
            {
                if (!_stopping)
                    NTrace.error("VP140", TID, this._t, "retrievePoolProperties failed, " + NTrace.getMessage(ex));
                throw ex;
            }
        }

        public void retrieveDVSProperties()
        {
            try
            {
                NTrace.post(3, TID, "Entered retrieveDVSProperties [" + _t.hostname + "]");

                // With no switches the method returns early; the finally block still logs the
                // exit.
                if (_dvsList.Count == 0)
                {
                    NTrace.post(3, TID, "VmwareDistributedVirtualSwitch objects not found in topology [" + _t.hostname + "].");
                    return;
                }

                System.Object[] morList = buildMorList(_dvsList);
                System.Collections.Hashtable propNames = new System.Collections.Hashtable();

                // propNames holds, in turn, the switch results, the portgroup results and the host
                // results; each one is cached before the variable is reused.
                propNames = _client.getObjectProperties("@RetrieveProperties-6", morList,
                                        new String[] { "config", "summary", "portgroup", "capability", "uuid", "name", "availableField", "customValue" });

                foreach (String key in propNames.Keys)
                {
                    System.Collections.Hashtable item = (System.Collections.Hashtable)propNames[key];
                    // Maps each switch uuid, and each portgroup name from the switch summary, to
                    // the switch name; the first mapping for a key is kept. item["uuid"] and
                    // item["name"] must be present for ToString to succeed.
                    if (!_switchUuid_Name.ContainsKey(item["uuid"].ToString()))
                        _switchUuid_Name.Add(item["uuid"].ToString(), item["name"].ToString());
                    DVSSummary summary = (DVSSummary)item["summary"];
                    for (int j = 0; summary != null && summary.portgroupName != null && j < summary.portgroupName.Length; j++)
                    {
                        if (!_switchUuid_Name.ContainsKey(summary.portgroupName[j]))
                            _switchUuid_Name.Add(summary.portgroupName[j], item["name"].ToString());
                    }
                }

                // The switch cache is written before the portgroup and host queries, so a later
                // failure leaves it stored.
                putPropertiesCache(PropertyCaches.DVS, propNames);

                /**
                 * Create list of MOR to retrieve; 
                 * portGroup MORs are available in DVS properties and 
                 * messing ones have to be retrieved by search
                 */
                System.Collections.ArrayList pgOfInterest = new System.Collections.ArrayList();
                // Only hosts that the topology does not know are collected, because their
                // properties are needed below and are not otherwise fetched.
                System.Collections.ArrayList hostsOfInterest = new System.Collections.ArrayList();
                foreach (String key in propNames.Keys)
                {
                    ManagedObjectReference[] pgs = (ManagedObjectReference[])((System.Collections.Hashtable)propNames[key])["portgroup"];
                    if (pgs != null && pgs.Length > 0)
                    {
                        // Portgroup references from all switches are appended without removing
                        // duplicates.
                        pgOfInterest.AddRange((ManagedObjectReference[])((System.Collections.Hashtable)propNames[key])["portgroup"]);
                    }
                    DVSConfigInfo config = (DVSConfigInfo)((System.Collections.Hashtable)propNames[key])["config"];
                    // Each switch member's host reference is looked up by Value in the topology; a
                    // null node means the host is unknown, so it is queued for the host query.
                    DistributedVirtualSwitchHostMember[] members = config.host;
                    for (int j = 0; members != null && j < members.Length; j++)
                    {
                        TopologyNode v = _topo.GetNode(members[j].config.host.Value);
                        if (v == null)
                            hostsOfInterest.Add(members[j].config.host);
                    }
                }

                // Both lists are turned into typed arrays because getObjectProperties is called
                // with ManagedObjectReference arrays.
                ManagedObjectReference[] portGroups = (ManagedObjectReference[])pgOfInterest.ToArray(typeof(ManagedObjectReference));
                ManagedObjectReference[] hostRefs = (ManagedObjectReference[])hostsOfInterest.ToArray(typeof(ManagedObjectReference));

                // Fetches name and config for every collected portgroup; the loop below relies on
                // config being present in each entry.
                propNames = _client.getObjectProperties("@RetrieveProperties-6", portGroups,
                                        new String[] { "name", "config" });

                // The portgroup cache is written before the uplink binding loop runs.
                putPropertiesCache(PropertyCaches.DVPG, propNames);
                foreach (String key in propNames.Keys)
                {
                    System.Collections.Hashtable dvpgItem = (System.Collections.Hashtable)propNames[key];
                    DVPortgroupConfigInfo dvpgConfig = (DVPortgroupConfigInfo)dvpgItem["config"];
                    // Only VMware switch port settings are read. Each active uplink port name is
                    // appended to the list kept for the portgroup key, so a portgroup with active
                    // uplinks u1 and u2 gets [u1, u2]. Nothing here clears the list, so a repeated
                    // call appends the names again.
                    if (dvpgConfig.defaultPortConfig is VMwareDVSPortSetting)
                    {
                        string[] bindedUplinks = dvpgConfig.defaultPortConfig != null ? ((VMwareDVSPortSetting)dvpgConfig.defaultPortConfig).uplinkTeamingPolicy.uplinkPortOrder.activeUplinkPort : null;
                        for (int i = 0; bindedUplinks != null && i < bindedUplinks.Length; i++)
                        {
                            if (_dvPGroupBindUplink.ContainsKey(dvpgConfig.key))
                            {
                                _dvPGroupBindUplink[dvpgConfig.key].Add(bindedUplinks[i]);
                            }
                            else
                            {
                                ArrayList uplinksList = new System.Collections.ArrayList();
                                uplinksList.Add(bindedUplinks[i]);
                                _dvPGroupBindUplink.Add(dvpgConfig.key, uplinksList);
                            }
                        }
                    }
                }

                //Retrieve necessary properties for host and portGroup nodes which are not explicitely scanned by scanner.
                propNames = _client.getObjectProperties("@RetrieveProperties-6", hostRefs, new String[] { "config.virtualNicManagerInfo", "config.network", "name" });
                // Host properties for switch members missing from the topology are stored in the
                // host cache.
                putPropertiesCache(PropertyCaches.host, propNames);
            }
            catch (System.Exception ex)
            {
                // Failures are logged unless stopping; the bare throw rethrows the exception with
                // its stack trace intact.
                if (!_stopping)
                    NTrace.post(1, TID, "retrieveDVSProperties failed, " + ex.ToString());
                throw;
            }
            finally
            {
                // Runs on every path, including the early return and the rethrow.
                NTrace.post(3, TID, "Leaving retrieveDVSProperties [" + _t.hostname + "]");
            }
        }

        public virtual System.Collections.Hashtable queryMetrics(List<TopologyNode> topoNodes,
                                                                       Counters.counterGroup group)
        {
            // Real-time sampling is used when _useRealTime is set; otherwise the five-minute
            // interval is used.
            var interval = (_useRealTime ? REALTIME : FIVEMINUTE);
            NTrace.post(2, TID, "Entered queryMetrics [" + _t.hostname +
                    "], nodes=" + topoNodes.Count + ", interval=" + interval);
            // An empty node list or disabled metrics returns an empty table before any timer
            // starts or any server call is made.
            if (topoNodes.Count == 0 || !this._isMetrics)
                return new System.Collections.Hashtable();

            int pid = ixtaNex.Tally.startTimer("queryMetrics");
            try
            {
                // The configuration mask decides which counters of the group buildMetricList
                // includes.
                ixtaNex.Configuration configMask = new ixtaNex.Configuration(this._config.toMask());
                if (_counters == null)
                    throw new System.Exception("Counters are not initialize.");

                // When no counter survives the mask, an empty table is returned without querying
                // the server.
                PerfMetricId[] perfMetrics = _counters.buildMetricList(group, configMask);
                if (perfMetrics.Length == 0)
                {
                    NTrace.post(3, TID, "queryMetrics [" + _t.hostname + "], no metrics to retrieve");
                    return new System.Collections.Hashtable();
                }

                System.Object[] morList = buildMorList(topoNodes);
                // One query spec is built for the chosen interval and the full list of entities.
                PerfQuerySpec[] querySpecs = createQuerySpecs(interval, morList, perfMetrics);

                if (_stopping)
                    throw new System.Exception("queryMetrics aborted for shutdown");

                // The group name is passed along with the specs on this call.
                PerfEntityMetricBase[] results = this._client.queryPerf(querySpecs, group.ToString());

                // A null response is logged as VP150, but the method continues and ends up
                // returning an empty table.
                if (results == null)
                    NTrace.error("VP150", TID, this._t, "queryMetrics: No metrics from query");

                // Keyed by entity Value. If the response held two entries for the same entity, the
                // later one would overwrite the earlier.
                System.Collections.Hashtable result = new System.Collections.Hashtable();
                for (int k = 0; results != null && k < results.Length; k++)
                {
                    ManagedObjectReference entity = results[k].entity;
                    // The position k is passed so that createQueryResult logs the sample range
                    // only for the first entity.
                    result[entity.Value] = createQueryResult(k, results[k], group, string.Empty);
                }

                // For the host group, each host is recorded as a retrieval error when it is
                // connected, not in maintenance mode, not in "standby" power state (compared
                // case-insensitively), and has no entry in result.
                if (group == Counters.counterGroup.host)
                {
                    foreach (TopologyNode node in topoNodes
                        // First, filter by using a received StateManager.
                        .Select(node => new { node, hostPowerState = StateManager.getInstance().get(StateManager.Family.hostConnect, node.Name, false) })
                        // Excludes nodes that hostPowerState is "standby".
                        .Where(a => string.Compare(a.hostPowerState, "standby", true)!= 0)
                        // Second, redeem unnecessary anonymous type item.
                        .Select(a => a.node)
                        // Third, filter that contain existing keys in the result.
                        .Where(node => (!result.ContainsKey(getMorValue(node.Payload)) && node.GetProperty(Topology.Property.connectionState) == "connected" && node.GetProperty(Topology.Property.maintenanceModeEnabled) != "true")))
                    {
                        _errorStorage.AddRetriveErrorObject(node.Name);
                    }
                }

                ixtaNex.Tally.stopTimer(pid);
                // resCount and lastTime are used only for the exit log; lastTime stays "none" when
                // nothing came back.
                int resCount = results == null ? 0 : results.Length;
                string lastTime = "none";
                if (resCount > 0)
                {
                    // Takes the newest sample time of the first entity, which assumes the entry is
                    // a PerfEntityMetric with at least one sample.
                    PerfSampleInfo[] temp = ((PerfEntityMetric)results[0]).sampleInfo;
                    DateTime x = temp[temp.Length - 1].timestamp;
                    lastTime = x.ToString();
                }
                NTrace.post(2, TID, "Leaving queryMetrics [" + _t.hostname + "], resultCount=" + resCount
                                            + ", lastTime=" + lastTime);
                return result;
            }
            catch (System.Exception ex)
            {
                // During shutdown the failure is only traced. Otherwise it is logged as VP160 and
                // counted under "noMetrics"; in both cases it is rethrown.
                if (_stopping)
                    NTrace.post(2, TID, "queryMetrics aborted for shutdown");
                else
                {
                    NTrace.error("VP160", TID, this._t, "queryMetrics failed, " + NTrace.getMessage(ex));
                    ixtaNex.Tally.addToCounter("noMetrics", 1);
                }
                throw;
            }
            finally
            {
                // Runs on every path after the timer was started, including the early return when
                // there are no metrics.
                ixtaNex.Tally.stopTimer(pid);
            }
        }

        private QueryResult createQueryResult(int index, PerfEntityMetricBase values, Counters.counterGroup group,
            string objName)
        {
            ManagedObjectReference entity = values.entity;
            // The cast assumes a PerfEntityMetric whose sampleInfo has at least one element, since
            // the first and last entries are read directly.
            PerfSampleInfo[] sampleInfo = ((PerfEntityMetric)values).sampleInfo;

            // PerfQuerySpec: IntervalId is 300 so the result should be 5 minutes
            // However The spec does not specify a fixed time interval but indicates that rollup data may vary 
            //      in time resolution depending on the failover state of the server; 
            //      instances that are normally 5 minutes may vary between 5 - 10 minutes.
            PerfSampleInfo oldest = sampleInfo[0];
            // The newest sample's timestamp becomes the timestamp of the QueryResult.
            PerfSampleInfo expSample = sampleInfo[sampleInfo.Length - 1];
            if (index == 0)
            {   // may contain more samples than interval
                NTrace.post(3, TID, "createQueryResult Range[" + sampleInfo.Length + "]: "
                                        + oldest.timestamp.ToString() + " -- "
                                        + expSample.timestamp.ToString());
            }

            PerfMetricSeries[] perfMetrics = ((PerfEntityMetric)values).value;

            System.Collections.ArrayList counterIds = new System.Collections.ArrayList(),
                                          instances = new System.Collections.ArrayList(),
                                          values2 = new System.Collections.ArrayList();
            // Each series is handled in its own try, so one bad series is logged as VP067 and left
            // out while the rest are kept.
            for (int k = 0; k < perfMetrics.Length; k++)
            {
                try
                {
                    // Series of any type other than PerfMetricIntSeries are skipped without a log
                    // entry.
                    if (perfMetrics[k] is PerfMetricIntSeries)
                    {   // note: PerfMetricIntSeries derive from PerfMetricSeries 
                        // Core interface
                        PerfMetricIntSeries ent = (PerfMetricIntSeries)perfMetrics[k];
                        // Every "#" is removed from the instance name before it is stored.
                        String instance = ent.id.instance.Replace("#", "");

                        // try retrieve rollup from counter definition
                        long value = 0;
                        // The rollup type registered for the counter id decides how the samples
                        // are reduced to one number.
                        PerfSummaryType rollup = _counters.lookupRollup(ent.id.counterId);
                        switch (rollup)
                        {
                            // Uses integer division, so the samples 3, 4 and 4 give 11 / 3 = 3. An
                            // empty sample array raises a DivideByZeroException, which the catch
                            // below logs, and the counter is left out.
                            case PerfSummaryType.average:
                                {
                                    long summ = 0;
                                    for (int j = 0; j < ent.value.Length; j++)
                                        summ += ent.value[j];
                                    value = castResult(summ / ent.value.Length);

                                    break;
                                }
                            // Latest takes the last sample, so 5, 9, 2 gives 2.
                            case PerfSummaryType.latest:
                                value = castResult(ent.value[ent.value.Length - 1]);
                                break;
                            // Maximum starts from the first sample and keeps the larger value, so
                            // 5, 9, 2 gives 9.
                            case PerfSummaryType.maximum:
                                value = castResult(ent.value[0]);
                                for (int j = 1; j < ent.value.Length; j++)
                                    value = castResult(ent.value[j] > value ? ent.value[j] : value);
                                break;
                            // Minimum works the same way with the smaller value, so 5, 9, 2 gives
                            // 2.
                            case PerfSummaryType.minimum:
                                value = castResult(ent.value[0]);
                                for (int j = 1; j < ent.value.Length; j++)
                                    value = castResult(ent.value[j] < value ? ent.value[j] : value);
                                break;
                            // Summation adds every sample, so 5, 9, 2 gives 16.
                            case PerfSummaryType.summation:
                                for (int j = 0; j < ent.value.Length; j++)
                                    value += castResult(ent.value[j]);
                                break;
                            // Value stays 0, but the counter is still added to the result lists.
                            case PerfSummaryType.none:
                                break;
                            // An unknown rollup is logged as VP065; value stays 0 and the counter
                            // is still added.
                            default:
                                NTrace.error("VP065", TID, _t, "Unknown rollup type: "
                                                        + rollup.ToString() + ", id=" + ent.id.counterId);
                                break;
                        }
                        // counterIds and instances are added after the rollup runs, so if the
                        // rollup throws, none of the three lists gets an entry for this counter
                        // and setValues receives lists of matching length.
                        counterIds.Add(ent.id.counterId);
                        instances.Add(instance);
                        values2.Add(value);
                    }
                }
                catch (System.Exception e)
                {
                    NTrace.error("VP067", TID, _t, "createQueryResult failed, " + e);
                }
            }

            // The host name comes from the topology node. If the lookup throws, for example
            // because GetNode returns null, objName is used when it is non-empty; queryMetrics
            // passes string.Empty, so the name then stays empty.
            string host = string.Empty;
            try
            {
                host = _topo.GetNode(entity.Value).Name;
            }
            catch
            {
                if (string.IsNullOrEmpty(host) && !string.IsNullOrEmpty(objName))
                    host = objName;
            }

            // The result carries the entity Value, the resolved name, the newest sample time and
            // the collector engine's interval.
            QueryResult result = new QueryResult(entity.Value, host, _counters,
                            group, expSample.timestamp, CollectorEngine.Interval);
            // The three lists stay the same length and in the same order, because each counter
            // adds to all of them together or to none.
            result.setValues(counterIds, instances, values2);
            NTrace.post(4, TID, result.ToString());
            return result;
        }

        /// <summary>
        /// placeholder for any value processing
        /// </summary>
        private long castResult(long n)
        {
            // Returns its input unchanged; every rollup branch passes its values through here.
            return n;
        }

        /// <summary>
        /// Approximates server time.  Most VPXD wait for attachted ESX, but
        /// standlone hosts (ESX or VPX) return immediately
        /// </summary>
        private DateTime makeServerTime()
        {
            // The lock ensures that only one thread computes the offset and that the flag and
            // delta are set together.
            lock (_timeLock)
            {
                if (!_deltaKnown)
                {
                    // The flag is set before the server call, so if the call fails or the time is
                    // rejected, later calls do not retry and _serverDelta stays as it was.
                    _deltaKnown = true;
                    DateTime serverTime = this._client.getCurrentServerTime();
                    // A server time with a year before 2000 is rejected by throwing, and no delta
                    // is stored.
                    if (serverTime.Year < 2000)
                        throw new System.Exception("Server returned invalid DateTime, '" + serverTime.ToString() + "'");

                    var utcNOW = ixtaNex.Utils.DateTimeUtil.Now.Invoke();
                    // The offset is kept in ticks; a server 30 seconds ahead of the local clock
                    // gives 300,000,000.
                    this._serverDelta = serverTime.Ticks - utcNOW.Ticks;
                    NTrace.post(3, TID, "Now=" + utcNOW.ToString()
                                        + ", serverTime=" + serverTime.ToString()
                                        + ", _serverDelta=" + this._serverDelta);
                }
            }
            // Each call adds the stored offset to a fresh local reading, so later calls need no
            // server round trip.
            return ixtaNex.Utils.DateTimeUtil.Now.Invoke().AddTicks(_serverDelta);
        }
    }
}
