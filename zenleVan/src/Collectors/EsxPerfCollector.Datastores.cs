/*
 * Gathers datastore and datastore-cluster data from the VIM client and publishes it in tables
 * shared with the rest of the collector: `_datastoresHost`, `_vsan`, `_datastoresCluster`,
 * `_datastoresHostNames` and `_DatastoreVmCommited`. There are two retrieval paths. The
 * host-scoped `retrieveDatastores(hosts, singleThread)` reads datastores mounted on given hosts.
 * The parameterless `retrieveDatastores()` builds a datastore topology, merges it into `_topo` and
 * records host names. Both paths pass raw properties through `MakeDatastoreInfoStorage` (8-slot
 * arrays) and then `makeStorageAboutHostDiskInfo` (3-slot arrays per host) before building the LUN
 * and host-to-datastore lookups. Shared tables are written under a lock on the table itself, and
 * `doDatastoreHostQueries` depends on `_datastoresHostNames` filled by the parameterless path.
 */
using ixtaNex;
using ixtaNex.Collectors;
using ixtaNex.Listeners;
using VimApi60;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace zenleVan.Collectors
{
    public partial class EsxPerfCollector : Collector, SettingsListener
    {
        /// <summary>
        /// Returns null below VC40. At VC41 and above it picks the long property list, and at VC40
        /// exactly the short list that fetches all of "summary". Each property is kept unless the
        /// Collector/GlobalSettings registry flag named after it is set to false, since the default
        /// is true.
        /// </summary>
        private string[] GetObjectPropertiesList()
        {
            IList<string> properties = new List<string>();
            string[] ret = null;

            if (getVersionApi() >= VcVersion.VC40)
            {
                if (getVersionApi() >= VcVersion.VC41)
                {
                    // Below VC50 this entry becomes an empty string, so the array keeps one shape
                    // across versions; the IsNullOrEmpty check below drops that entry.
                    string[] propsToCheck = new string[] { "config", "datastore",
                        "overallStatus", "runtime", "summary.runtime.powerState","summary.runtime.connectionState",
                        (getVersionApi() >= VcVersion.VC50 ? "summary.runtime.dasHostState" : ""),
                        "summary.runtime.bootTime","summary.runtime.inMaintenanceMode",
                        "summary.config.product", "summary.hardware", "summary.quickStats", "availableField", "customValue",
                        "configManager","hardware.pciDevice","hardware.biosInfo"};

                    for (int propCount = 0; propCount < propsToCheck.Length; propCount++)
                    {
                        string prop = propsToCheck[propCount];
                        if (!String.IsNullOrEmpty(prop) && RegistryAccess.getInstance().getBoolean("Collector/GlobalSettings", prop, true))
                        {
                            properties.Add(prop);
                        }
                    }
                }
                else if (getVersionApi() == VcVersion.VC40)
                {
                    string[] propsToCheck = new string[] { "config", "datastore",
                        "overallStatus", "runtime", "summary", "availableField", "customValue"};

                    for (int propCount = 0; propCount < propsToCheck.Length; propCount++)
                    {
                        string prop = propsToCheck[propCount];
                        // The VC40 list has no empty entries, so only the registry flag is checked
                        // here.
                        if (RegistryAccess.getInstance().getBoolean("Collector/GlobalSettings", prop, true))
                        {
                            properties.Add(prop);
                        }
                    }
                }

                // The list is empty only when every property was disabled in the registry; that
                // case is just logged, and an empty array is still returned rather than null.
                if (properties.Count == 0)
                {
                    NTrace.post(1, "_collect of refresh HealthStatus", "Is null or empty");
                }

                ret = new string[properties.Count];

                for (int i = 0; i < properties.Count; i++)
                {
                    ret[i] = properties[i];
                }
            }

            return ret;
        }


        /// <summary>
        /// Host-scoped path. It first maps datastores mounted on the given hosts, then, unless
        /// `_datastoreMonitor` is set, it fetches full properties for all datastore nodes in
        /// `_topo`. It refreshes `_vsan` and appends the resulting per-host entries to
        /// `_datastoresHost`.
        /// </summary>
        public virtual void retrieveDatastores(List<TopologyNode> host, bool singleThread)
        {

            NTrace.post(3, TID, "Entered retrieveDatastores from hosts for vc [" + _t.hostname + "]");
            try
            {
                var hostInfoForDS = new Dictionary<string, ArrayList>();
                ManagedObjectReference[] hostRefs = (ManagedObjectReference[])VimUtil.buildMorList(host);

                // The registry flag defaults to true; `CanGatherVmCommit` further limits VM-commit
                // gathering to scan intervals or to a pending rewrite.
                bool EnableUnknownFilesScan = RegistryAccess.getInstance().getBoolean("Collector/GlobalSettings", "EnableUnknownFilesScan", true);
                var ocs = VimUtil.getObjectContentForDatastores(this._client, hostRefs, CanGatherVmCommit(EnableUnknownFilesScan));

                // Fills `hostInfoForDS` with 3-slot [info, hosts, summary] arrays keyed by host
                // id. When `_datastoreMonitor` is false, it also appends 7-slot entries straight
                // into `_datastoresHost`.
                makeMapFromObjectContent(host, hostInfoForDS, ocs, singleThread);

                // Fix 5.5U2 Performance
                if (!_datastoreMonitor)
                {
                    // The lookups are built from the host-scoped map only, so they cover just the
                    // hosts passed in.
                    buildLunLookup(hostInfoForDS);

                    //PERFORMANCE: Done here to save an extra loop, to build a lookup table for host / my datastores
                    buildHostToDatastore(hostInfoForDS);

                    List<TopologyNode> dsNode = _topo.GetChildren(this._topo.Root,
                        TopologyNode.NodeTypeEnum.Datastore, true);

                    // With no datastore nodes the method returns early; the finally block still
                    // logs the exit.
                    if (dsNode.Count == 0)
                    {
                        NTrace.post(4, TID, "retrieveDatastores: dsNode.Count = 0, properties for datastores will not gather.");
                        return;
                    }
                    Hashtable allDatastoreProps = _client.getObjectProperties("@RetrieveProperties-7a",
                        (ManagedObjectReference[])VimUtil.buildMorList(dsNode),
                        VimUtil.getPropertiesListForDS(_client, false, false));

                    Hashtable datastoreInfoStorage = new Hashtable();
                    // With `makeDataStorageForVC` false the result is keyed per mounting host.
                    // Datastores not mounted on a licensed host are deleted from `_topo` itself
                    // during this call.
                    datastoreInfoStorage = MakeDatastoreInfoStorage(_topo,
                        allDatastoreProps, true, false);

                    //Fix 2014R2 SP2 Patch [MP1-24] VC Client:  Update script to filter unknownfiles data
                    var storageDatastoreBrowsInfo = new Dictionary<string, object>();
                    // Regroups entries per host and copies vsan-type datastores, keyed by host id,
                    // into `storageDatastoreBrowsInfo`.
                    var hostDiskStorage = makeStorageAboutHostDiskInfo(datastoreInfoStorage, storageDatastoreBrowsInfo);

                    // Vsan entries overwrite per host key; hosts absent from this pass keep their
                    // earlier entry.
                    lock (_vsan)
                    {
                        foreach (string key in storageDatastoreBrowsInfo.Keys)
                        {
                            _vsan[key] = storageDatastoreBrowsInfo[key];
                        }
                    }

                    // <hostMORid, ArrayList VIM objects props>

                    if (_datastoresHost == null)
                    {
                        // The first call adopts the new table directly instead of copying it.
                        _datastoresHost = datastoreInfoStorage;
                    }
                    else
                    {
                        // Existing host keys get the new entries appended rather than replaced.
                        // Together with the 7-slot entries added in `makeMapFromObjectContent`, a
                        // host's list can hold both 7-slot and 8-slot arrays for the same
                        // datastore.
                        lock (_datastoresHost)
                        {
                            // Don't replace the content, its being modified outside the class
                            // Just insert/add values
                            foreach (string key in datastoreInfoStorage.Keys)
                            {
                                if (!_datastoresHost.ContainsKey(key))
                                {
                                    _datastoresHost[key] = datastoreInfoStorage[key];
                                }
                                else
                                {
                                    ((ArrayList)_datastoresHost[key]).AddRange(((ArrayList)datastoreInfoStorage[key]).ToArray(typeof(Object)));
                                }
                            }
                        }
                    }
                }
            }
            catch (ArgumentException e)
            {
                // `ArgumentException`, such as the "A: No 'datastore' objects" error from
                // `MakeDatastoreInfoStorage`, is only logged here; every other exception
                // propagates.
                NTrace.post(1, TID, e.ToString());
            }
            catch
            {
                throw;
            }
            finally
            {

                NTrace.post(3, TID, "Leaving retrieveDatastores from hosts for vc [" + _t.hostname + "] ");
            }
        }

        /// <summary>
        /// Turns raw object content into per-host datastore lists, but only for the hosts in
        /// `host`. Property values are looked up by name, and any missing property becomes null.
        /// </summary>
        private void makeMapFromObjectContent(List<TopologyNode> host, Dictionary<string, ArrayList> hostInfoForDS, ObjectContent[] oc, bool singleThread)
        {
            NTrace.post(3, TID, "Entered makeMapFromObjectContent [" + _t.hostname + "]");
            try
            {
                ArrayList hostRefs = new ArrayList();
                for (int i = 0; host != null && i < host.Count; i++)
                {
                    // Host ids are matched against each mount's key value below.
                    hostRefs.Add(host[i].Id);
                }

                for (int i1 = 0; oc != null && i1 < oc.Length; i1++)
                {
                    if (oc[i1].obj.type == "Datastore")
                    {
                        var ProperiesDic = new Dictionary<string, object>();
                        // `Dictionary.Add` throws if a datastore's property set repeats a name; a
                        // null `propSet` would also throw here.
                        for (int i2 = 0; i2 < oc[i1].propSet.Length; i2++)
                        {
                            ProperiesDic.Add(oc[i1].propSet[i2].name, oc[i1].propSet[i2].val);
                        }
                        var datastoreSummary = ProperiesDic.ContainsKey("summary") ? ProperiesDic["summary"] : null;
                        var hosts = (DatastoreHostMount[])(ProperiesDic.ContainsKey("host") ? ProperiesDic["host"] : null);
                        var parent = (ManagedObjectReference)(ProperiesDic.ContainsKey("parent") ? ProperiesDic["parent"] : null);

                        // A null mount list gives zero iterations, so such a datastore is ignored.
                        for (int j = 0; j < (hosts != null ? hosts.Length : 0); j++)
                        {
                            // Mounts on hosts outside the requested set are skipped. For example,
                            // a datastore mounted on hosts h1 and h2, called with only h1, is
                            // added under h1 alone.
                            if (hostRefs.Contains(hosts[j].key.Value))
                            {
                                var info = ProperiesDic.ContainsKey("info") ? ProperiesDic["info"] : null;
                                var arr = new ArrayList();
                                // This layout is [info, hosts, summary], the same order
                                // `makeStorageAboutHostDiskInfo` produces.
                                arr.Add(new object[] { info, hosts, datastoreSummary });
                                if (!hostInfoForDS.ContainsKey(hosts[j].key.Value))
                                {
                                    hostInfoForDS.Add(hosts[j].key.Value, arr);
                                }
                                else
                                {
                                    hostInfoForDS[hosts[j].key.Value].Add(new object[] { info, hosts, datastoreSummary });
                                }

                                // Fix 5.5U2 Performance

                                if (!_datastoreMonitor)
                                {
                                    var datastoreEntry = new ArrayList();
                                    // This layout matches `MakeDatastoreInfoStorage` for slots 0–2
                                    // and 6 (info, summary, hosts, parent). The custom-attribute,
                                    // pod-name and IORM slots are left null, and there is no slot
                                    // 7.
                                    datastoreEntry.Add(new object[] { info, datastoreSummary, hosts, null, null, null, parent });

                                    lock (_datastoresHost)
                                    {
                                        if (_datastoresHost == null)
                                        {
                                            _datastoresHost = new Hashtable();
                                        }

                                        if (!_datastoresHost.ContainsKey(hosts[j].key.Value))
                                        {
                                            _datastoresHost[hosts[j].key.Value] = datastoreEntry;
                                        }
                                        else
                                        {
                                            ((ArrayList)_datastoresHost[hosts[j].key.Value]).Add(new object[] { info, datastoreSummary, hosts, null, null, null, parent });
                                        }
                                    }
                                }
                            }                        
                        }
                    }
                }
                NTrace.post(3, TID, "Leaving makeMapFromObjectContent [" + _t.hostname + "]");

            }
            catch (Exception)
            {
                throw;
            }

        }




        /// <summary>
        /// Fetches summary, storage DRS entries and custom fields for every StoragePod node in
        /// `_topo` and publishes them in `_datastoresCluster`. Existing keys are overwritten, not
        /// appended to.
        /// </summary>
        public virtual void retrieveDatastoresCluter()
        {
            try
            {
                NTrace.post(3, TID, "Entered retriveDatastoresCluter [" + _t.hostname + "]");
                List<TopologyNode> dsClusterNode = _topo.GetChildren(_topo.Root,
                    TopologyNode.NodeTypeEnum.StoragePod, true);

                // Without storage pods nothing is queried and `_datastoresCluster` keeps its
                // previous contents.
                if (dsClusterNode == null || dsClusterNode.Count == 0)
                {
                    NTrace.post(4, TID, "Datastore cluster are not exist for this vc.");
                    return;
                }

                ManagedObjectReference[] dsClusRefs = (ManagedObjectReference[])VimUtil.buildMorList(dsClusterNode);

                Hashtable datastoresClusterProperties = _client.getObjectProperties("@RetrieveProperties-8", dsClusRefs,
                                                                                    new string[] { "summary", "podStorageDrsEntry", "availableField", "customValue" });

                if (_datastoresCluster == null)
                {
                    _datastoresCluster = datastoresClusterProperties;
                }
                else
                {
                    lock (_datastoresCluster)
                    {
                        // Don't replace the content, its being modified outside the class
                        // Just insert/add values
                        foreach (string key in datastoresClusterProperties.Keys)
                        {
                            // Each pod's properties replace the old ones; pods missing from this
                            // pass stay in the table.
                            _datastoresCluster[key] = datastoresClusterProperties[key];
                        }
                    }
                }
                NTrace.post(3, TID, "Leaving retriveDatastoresCluter [" + _t.hostname + "]");

            }
            catch (ArgumentException e)
            {
                NTrace.post(1, TID, e.ToString());
            }
            catch (InvalidCastException e)
            {
                // An unexpected property type is reported under VP116 and swallowed, so the caller
                // continues; any other exception except `ArgumentException` is logged and
                // rethrown.
                NTrace.error("VP116", TID, _t,
                             "retriveDatastoresCluter failed, Unknown datastorecluster type encountered, \r\n" + e.StackTrace);
            }
            catch (Exception e)
            {
                NTrace.post(1, TID, "retriveDatastoresCluter failed [" + _t.hostname + "], " + e.ToString());
                throw;
            }
        }

        /// <summary>
        /// Fix 213_5.5U2, MP - 7283
        /// </summary>
        public virtual void retrieveDatastores()
        {
            Topology dsTopo;
            try
            {
                NTrace.post(3, TID, "Entered retrieveDatastores [" + _t.hostname + "]");

                bool EnableUnknownFilesScan = RegistryAccess.getInstance().getBoolean("Collector/GlobalSettings", "EnableUnknownFilesScan", true);
                ObjectContent[] ocs;
                dsTopo = VimUtil.buildDatastoreTopology(_client, out ocs, CanGatherVmCommit(EnableUnknownFilesScan), _t._datastoreCollector);
               // The same table also carries VM objects: `MakeStorageDatastoreVmCommited` looks up
               // VM ids in it and reads "storage" and "config.ftInfo".
               Hashtable allDatastoreProps = VimUtil.getHashtableFromOjectContent(ocs, this._t);

                if (allDatastoreProps.Count == 0)
                {
                    // This `ArgumentException` is not handled specially here; the general catch
                    // below logs it (unless stopping) and rethrows.
                    throw new ArgumentException("B: No datastores extracted from properties");
                }
                Hashtable datastoreInfoStorage = new Hashtable();
                // With `makeDataStorageForVC` true, all kept datastores go into one list under
                // `_t.hostname`. Unlicensed datastore nodes are removed from `dsTopo` before it is
                // merged into `_topo` below.
                datastoreInfoStorage = MakeDatastoreInfoStorage(dsTopo, allDatastoreProps, false, true);

                if (dsTopo != null)
                {
                    if (_topo != null)
                    {
                        _topo.AddTopology(dsTopo);
                    }
                    else
                    {
                        _topo = dsTopo;
                    }
                }

                // `MakeStorageDatastoreVmCommited` repeats this version check and also requires
                // `CanGatherVmCommit`.
                if ((int)getVersionApi() > 2)
                {
                    MakeStorageDatastoreVmCommited(allDatastoreProps, datastoreInfoStorage);
                }

                Dictionary<string, object> storageDatastoreBrowsInfo = new Dictionary<string, object>();
               // Splits the VC-keyed list per mounting host; a datastore with no mounts would land
               // under the key "empty".
               Dictionary<string,System.Collections.ArrayList> hostDiskStorage2 = makeStorageAboutHostDiskInfo(datastoreInfoStorage, storageDatastoreBrowsInfo);
                lock (_vsan)
                {
                    foreach (string key in storageDatastoreBrowsInfo.Keys)
                    {
                        _vsan[key] = storageDatastoreBrowsInfo[key];
                    }
                }

                ArrayList hosts = new ArrayList();
                foreach (string key in hostDiskStorage2.Keys)
                {
                    // The "empty" bucket and unlicensed hosts are excluded, so only real licensed
                    // hosts are queried for names.
                    if (key != "empty" && _licensedHosts.Contains(key))
                    {
                        hosts.Add(VimClient.createMOR("HostSystem", key));
                    }
                }

                buildLunLookup(hostDiskStorage2);

                buildHostToDatastore(hostDiskStorage2);

                //  <hostMORid, ArrayList VIM objects props>

                _datastoresHostNames = _client.getObjectProperties("@RetrieveProperties-7",
                    (ManagedObjectReference[])hosts.ToArray(typeof(ManagedObjectReference)),
                    new String[] { "name", "config" });

                NTrace.post(3, TID, "Leaving retrieveDatastores [" + _t.hostname + "] ");

            // Unlike the host-scoped path, keys here are overwritten. Since the only key is
            // `_t.hostname`, each call replaces the VC-wide list.
            if (_datastoresHost == null)
            {
                _datastoresHost = datastoreInfoStorage;
            }
            else
            {
                lock (_datastoresHost)
                {
                    foreach (string key in datastoreInfoStorage.Keys)
                    {
                        _datastoresHost[key] = datastoreInfoStorage[key];
                    }
                }
            }
        }
            catch (InvalidCastException e)
            {
                // An unexpected datastore property type is reported under VP115 and swallowed;
                // other exceptions are rethrown after logging.
                NTrace.error("VP115", TID, _t,
                             "retrieveDatastores failed, Unknown datastore type encountered, \r\n" + e.StackTrace);
            }
            catch (Exception ex)
            {
                // Error reporting is suppressed while the collector is stopping, but the exception
                // is still rethrown.
                if (!_stopping)
                {
                    NTrace.error("VP120", TID, _t, "retrieveDatastores failed, " + ex.Message + ",\r\n" + ex.StackTrace);
                }
                throw ex;
            }
        }

        /// <summary>
        /// Totals committed bytes per datastore over all VMs listed in slot 7 of `tbl`'s entries,
        /// using each VM's "storage" property from `storResult`. For example, two counted VMs
        /// committing 100 and 50 on datastore-1 give `VmCommited` = 150. Failures are only logged,
        /// so the totals may be incomplete.
        /// </summary>
        private void MakeStorageDatastoreVmCommited(Hashtable storResult, Hashtable tbl)
        {
            try
            {
                bool EnableUnknownFilesScan = RegistryAccess.getInstance().getBoolean("Collector/GlobalSettings", "EnableUnknownFilesScan", true);
                if (CanGatherVmCommit(EnableUnknownFilesScan) && (int)getVersionApi() > 2)
                {
                    Dictionary<string, ManagedObjectReference> vmRefDictionary = new Dictionary<string, ManagedObjectReference>();
                    foreach (string hostId in tbl.Keys)
                    {
                        ArrayList arr = (ArrayList)tbl[hostId];
                        for (int i = 0; i < arr.Count; i++)
                        {
                            // Slot 7 exists only in 8-slot arrays from `MakeDatastoreInfoStorage`.
                            // A VM shared by several datastores is kept once because the
                            // dictionary is keyed by its id.
                            ManagedObjectReference[] refs = (ManagedObjectReference[])((object[])arr[i])[7];
                            for (int x = 0; x < refs.Length; x++)
                            {
                                vmRefDictionary[refs[x].Value] = refs[x];
                            }
                        }
                    }

                    bool isContainVMId = false;
                    foreach (string id in vmRefDictionary.Keys)
                    {
                        if (storResult.ContainsKey(id))
                        {
                            Hashtable props = (Hashtable)storResult[id];

                            if (props != null)
                            {
                                VirtualMachineStorageInfo storageInfo = (VirtualMachineStorageInfo)props["storage"];
                                FaultToleranceConfigInfo ftConfigInfo = (FaultToleranceConfigInfo)props["config.ftInfo"];
                                for (int i = 0; storageInfo != null && storageInfo.perDatastoreUsage != null && i < storageInfo.perDatastoreUsage.Length; i++)
                                {
                                    // `_DatastoreVmCommited` is replaced only once the first usage
                                    // record is found. Totals therefore restart each pass, but if
                                    // no VM reports usage, the previous totals remain.
                                    if (!isContainVMId)
                                    {
                                        isContainVMId = true;
                                        _DatastoreVmCommited = new Dictionary<string, DatastoreBrowsInfo>();
                                    }

                                    // A VM without fault-tolerance config is always counted; one
                                    // with FT config is counted only when its role equals 1.
                                    if (ftConfigInfo == null || (ftConfigInfo != null && ftConfigInfo.role == 1))
                                    {
                                        DatastoreBrowsInfo info = null;
                                        if (_DatastoreVmCommited.TryGetValue(storageInfo.perDatastoreUsage[i].datastore.Value, out info))
                                        {
                                            info.VmCommited += storageInfo.perDatastoreUsage[i].committed;
                                        }
                                        else
                                        {
                                            DatastoreBrowsInfo newinfo = new DatastoreBrowsInfo(this);
                                            newinfo.VmCommited = storageInfo.perDatastoreUsage[i].committed;
                                            _DatastoreVmCommited.Add(storageInfo.perDatastoreUsage[i].datastore.Value, newinfo);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                NTrace.post(1, TID, "MakeStorageDatastoreVmCommited failed, 'unknownFilesGB' will calculated wrong. " + ex.ToString());
            }
        }

        /// <summary>
        /// Returns false when unknown-files scanning is disabled. Otherwise it returns true on scan
        /// passes, where the counter is divisible by `_datastoreScanInterval` (e.g. interval 6:
        /// counters 0, 6, 12…). A zero interval makes the modulo throw `DivideByZeroException`.
        /// </summary>
        private bool CanGatherVmCommit(bool EnableUnknownFilesScan)
        {

            if (EnableUnknownFilesScan)
            {
                if (_intervalCounter % _datastoreScanInterval == 0)
                {
                    return true;
                }
                else
                {
                    // Between scan passes, gathering proceeds when no totals exist yet, when the
                    // dictionary is empty, or when the first entry enumerated has `Rewrite` set.
                    if (_DatastoreVmCommited != null)
                    {
                        // The loop returns on its first element, so only one entry's `Rewrite`
                        // flag decides.
                        foreach(string key in _DatastoreVmCommited.Keys)
                        {
                            return _DatastoreVmCommited[key].Rewrite;
                        }
                        return _DatastoreVmCommited.Count == 0;
                    }
                    else return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Builds 8-slot arrays [info, summary, hosts, custom attributes, pod name, IORM, parent,
        /// VM refs] for each datastore node in `datastoreTopo`. Datastores with no licensed mount
        /// are deleted from that topology. In per-host mode each array is listed under every
        /// mounting host; in VC mode all arrays go into one list under `_t.hostname`.
        /// `skipIfSingleAccesStore` is not read here.
        /// </summary>
        Hashtable MakeDatastoreInfoStorage(Topology datastoreTopo, Hashtable storResult,
            bool skipIfSingleAccesStore,bool makeDataStorageForVC)
        {
            try
            {
                NTrace.post(3, TID, "Begin MakeDataStoreStorage [" + _t.hostname + "]");
                List<TopologyNode> datastoresTN = datastoreTopo.GetChildren(datastoreTopo.Root, TopologyNode.NodeTypeEnum.Datastore, true);

                if (datastoresTN.Count == 0)
                {
                    // No datastore nodes throws; the catch below logs and rethrows it.
                    throw new ArgumentException("A: No 'datastore' objects returned for VC");
                }

                ArrayList temp = new ArrayList();
                Hashtable dataStoreTable = new Hashtable();
                foreach (TopologyNode dstn in datastoresTN)
                {
                    Hashtable properties = (Hashtable)storResult[dstn.Id];
                    // Holds the parent storage pod's name when the datastore sits in a pod,
                    // otherwise null.
                    String localHostName = dstn.Parent != null && dstn.Parent.Type == TopologyNode.NodeTypeEnum.StoragePod ? dstn.Parent.Name : null;
                    DatastoreInfo info = (DatastoreInfo)getFromHashtable(properties, "info");
                    DatastoreSummary summary = (DatastoreSummary)getFromHashtable(properties, "summary");
                    DatastoreHostMount[] hosts = (DatastoreHostMount[])getFromHashtable(properties, "host");
                     StorageIORMInfo iorm = (StorageIORMInfo)getFromHashtable(properties, "iormConfiguration");


                    // Fix Suspected datastore and VM's disserpear. 
                    ManagedObjectReference parent = (ManagedObjectReference)getFromHashtable(properties, "parent");
                    ManagedObjectReference[] vmRefs = (ManagedObjectReference[])getFromHashtable(properties, "vm");

                    Dictionary<string, string> CustomAttributes = GetCustomAttributes(properties);
                    // Only monitor datastore that is connected to licensed host
                    // FIX BUG Datastore that does not connect to host propety is null.
                    if (hosts.Any(a => _licensedHosts.Contains(a.key.Value)))
                    {
                        temp.Add(new Object[] { info, summary, hosts, CustomAttributes, localHostName, iorm, parent, vmRefs });

                        // In per-host mode `temp` holds only the current datastore, so `temp[0]`
                        // is its array. A datastore mounted on three hosts is listed under all
                        // three keys.
                        for (int i = 0; i < (hosts != null ? hosts.Length == 0 ? 1 : hosts.Length : 0); i++)
                        {
                            string key = "empty";
                            if (hosts.Length != 0)
                            { key = hosts[i].key.Value; }

                            if (!makeDataStorageForVC)
                            {
                                if (!dataStoreTable.ContainsKey(key))
                                {
                                    // A clone is stored because `temp` is cleared after this
                                    // datastore; the shallow copy shares the `object[]` itself.
                                    dataStoreTable.Add(key, temp.Clone());
                                }
                                else
                                {
                                    ArrayList tmpArray = (ArrayList)dataStoreTable[key];
                                    tmpArray.Add((Object[])temp[0]);
                                    // The list is extended and then replaced by a shallow clone of
                                    // itself, so the key ends up holding a new `ArrayList` with
                                    // the same entries.
                                    dataStoreTable[key] = tmpArray.Clone();
                                }
                            }
                        }

                        if (!makeDataStorageForVC)
                        {
                            // In VC mode `temp` is never cleared, so it accumulates every kept
                            // datastore for the single entry written below.
                            temp.Clear();
                        }
                    }
                    else
                    {
                        datastoreTopo.DeleteNode(dstn.Id);
                    }
                }
                if (makeDataStorageForVC)
                {
                    // For example, three licensed datastores give {`_t.hostname`: [a, b, c]}.
                    dataStoreTable[_t.hostname] = temp;
                }
                return dataStoreTable;
            }
            catch (Exception ex)
            {
                NTrace.post(1, TID, ex.ToString());
                throw;
            }
            finally
            {
                NTrace.post(3, TID, "End MakeDataStoreStorage [" + _t.hostname + "]");
            }
        }

        /// <summary>
        /// Regroups 8-slot entries into 3-slot [info, hosts, summary] lists keyed by each mount's
        /// host id, with the key "empty" when a datastore has no mounts. Vsan-type datastores are
        /// also written into `vsan` under the same key, so with several vsan datastores on one host
        /// the last one wins.
        /// </summary>
        protected static Dictionary<string, ArrayList> makeStorageAboutHostDiskInfo(Hashtable tbl, Dictionary<string, object> vsan)
        {
            try
            {
                Dictionary<string, ArrayList> hostDiskDatastoreTable = new Dictionary<string, ArrayList>();
                foreach (string hostStorId in tbl.Keys)
                {
                    ArrayList temp = (ArrayList)tbl[hostStorId];
                    for (int i = 0; temp != null && i < temp.Count; i++)
                    {
                        object[] props = (object[])temp[i];
                        DatastoreHostMount[] hosts = (DatastoreHostMount[])props[2];

                        DatastoreInfo datastoreInfo = (DatastoreInfo)props[0];
                        DatastoreSummary datastoreSummary = (DatastoreSummary)props[1];

                        ArrayList list = new ArrayList();
                        list.Add(new Object[] { datastoreInfo, hosts,datastoreSummary });

                        // A null mount list gives no iterations; an empty one gives one iteration
                        // so the datastore lands under "empty".
                        for (int j = 0; j < (hosts != null ? hosts.Length == 0 ? 1 : hosts.Length : 0); j++)
                        {
                            string key = "empty";

                            if (hosts.Length != 0)
                            {
                                key = hosts[j].key.Value;
                            }

                            if (!hostDiskDatastoreTable.ContainsKey(key))
                            {
                                // The first entry for a key is a clone of `list`, so later
                                // additions to that key do not touch `list`.
                                hostDiskDatastoreTable.Add(key, (ArrayList)list.Clone());
                            }
                            else
                            {
                                hostDiskDatastoreTable[key].Add(new Object[] { datastoreInfo, hosts,datastoreSummary });
                            }

                            // This one is used by vsan monitors, adding here..
                            if (object.Equals(datastoreSummary.type, "vsan"))
                            {
                                if (vsan == null)
                                {
                                    vsan = new Dictionary<string, object>();
                                }
                                vsan[key] = new Object[] { datastoreInfo, hosts, datastoreSummary };
                            }
                        }
                    }
                }
                return hostDiskDatastoreTable;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Removes datastore nodes from `_topo` and records them in `_deletedDatastoreList`. With
        /// `deleteDatastoreFromTopo` true it removes multi-host datastores, and with false
        /// single-host ones, only when `multipleHostAccess` was reported. Nodes are enumerated from
        /// `datastoreTopo`, but removal is applied to `_topo`.
        /// </summary>
        protected void filteringDatastoreFromTopology(Topology datastoreTopo, Hashtable storResult, bool deleteDatastoreFromTopo)
        {
            try
            {
                List<TopologyNode> datastoresTN = datastoreTopo.GetChildren(datastoreTopo.Root, TopologyNode.NodeTypeEnum.Datastore, true);
                if (datastoresTN.Count == 0)
                {
                    throw new ArgumentException("A: No 'datastore' objects returned for VC");
                }
                foreach (TopologyNode dstn in datastoresTN)
                {
                    Hashtable properties = (Hashtable)storResult[dstn.Id];
                    DatastoreSummary summary = (DatastoreSummary)getFromHashtable(properties, "summary");
                    ManagedObjectReference parent = (ManagedObjectReference)getFromHashtable(properties, "parent");
                    if (summary.multipleHostAccessSpecified && (summary.multipleHostAccess == (deleteDatastoreFromTopo)))
                    {
                        // Outside VC40, datastores whose parent is a StoragePod are kept; at VC40
                        // the parent is not checked.
                        if(getVersionApi() != VcVersion.VC40 ? parent.type != TopologyNode.NodeTypeEnum.StoragePod.ToString() : true)
                        {
                            _deletedDatastoreList.Add(dstn);
                            _topo.DeleteNode(dstn.Id);
                        
                        }
                    
                    }
                }
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// A missing key yields null, so callers' casts produce null rather than throwing for
        /// absent properties.
        /// </summary>
        protected static object getFromHashtable(Hashtable forExtract, string fieldName)
        {
            if (forExtract.ContainsKey(fieldName))
            {
                return forExtract[fieldName];
            }
            return null;
        }

        /// <summary>
        /// Queries datastore-group metrics for every host in `_datastoresHostNames` and stores them
        /// in `_hostDatastoreQueryResults`. If `_datastoresHostNames` is null, an empty node list
        /// is queried.
        /// </summary>
        protected void doDatastoreHostQueries()
        {
            try
            {
                NTrace.post(4, TID, "Host datastore query metrics for " + _t.hostname);
                List<TopologyNode> hostNodes = new List<TopologyNode>();
                foreach (string hostId in (_datastoresHostNames != null ? _datastoresHostNames.Keys : new Hashtable()))
                {
                    string name = "";
                    // A host returned with no properties gets an empty display name rather than
                    // failing on the missing "name".
                    if (((Hashtable)_datastoresHostNames[hostId]).Count > 0)
                    {
                        name = ((Hashtable)_datastoresHostNames[hostId])["name"].ToString();
                    }
                    TopologyNode tn = new TopologyNode(hostId, TopologyNode.NodeTypeEnum.HostSystem, name);
                    // The MOR is rebuilt from the host id because the metric query works from each
                    // node's payload.
                    tn.Payload = VimClient.createMOR("HostSystem", hostId);
                    hostNodes.Add(tn);
                }

                _hostDatastoreQueryResults = queryMetrics(hostNodes, Counters.counterGroup.datastore);
            }
            catch
            {
                throw;
            }
        }
    }
}
