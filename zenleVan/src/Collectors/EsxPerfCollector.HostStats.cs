/*
 * Gathers per-host performance and inventory data for one ESX host from cached VMware property
 * sets and queried counter results, writing values both into the shared VMwareStatsCollection and
 * onto the host's topology node. The three-argument gatherHostStats drives one pass:
 * gatherHostProperties reads the cached host properties and stores a VMwareHostProperties entry,
 * then gatherHostSystemStats reads that entry back, raises status events through StateManager, and
 * calls the four-argument gatherHostStats to fold counter samples into hostStats.
 * calculateVMDeltas adds powered-on guest figures onto hostStats, and its guest CPU sum becomes a
 * percentage only if gatherHostSystemStats divides it afterwards. MapVmOnSwitch records which
 * switches each guest's network adapters use. Most methods catch and log their own exceptions, so
 * a failure inside one of them is logged and does not propagate to the caller.
 */
using ixtaNex;
using ixtaNex.Collectors;
using ixtaNex.Listeners;
using ixtaNex.State.StateAbstraction;
using ixtaNex.State.StateMMode;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace zenleVan.Collectors
{
    /// <summary>
    /// class EsxPerfCollector
    /// </summary>
    public partial class EsxPerfCollector : Collector, SettingsListener, IDisposable, PropertyChangeIF
    {
        /// <summary>
        /// For each guest placed on hostNode, derives the set of switch keys and switch names its
        /// network adapters attach to, and writes them to the guest's topology node and, when
        /// present, to its entries in newStats.vmProps and newStats.vmStats. Guests with no cached
        /// config or no device list are left untouched, so values from an earlier pass remain on
        /// their nodes.
        /// </summary>
        private void MapVmOnSwitch(TopologyNode hostNode, VMwareStatsCollection newStats)
        {
            // Outer try: host-level failures are logged at level 1 and the finally block still
            // traces the end for this host.
            try
            {
                //Get all VM's in the dataset
                List<TopologyNode> children = _topo.GetChildren(_topo.Root, TopologyNode.NodeTypeEnum.HostSystem, true);
                //Get host data
                Hashtable cachedData = getPropertiesCache(PropertyCaches.host, getMorValue(hostNode.Payload));
                // A missing host cache or host config makes assert throw ArgumentException, which
                // the outer catch logs, so no guest of this host gets switch data on that pass.
                assert(cachedData, "cached properties", hostNode);
                // The host config supplies the port group table used below to resolve device-name
                // NIC backings to standard virtual switches.
                var hostNetworkInfo = (VimApi60.HostConfigInfo)cachedData["config"];
                assert(hostNetworkInfo, "HostConfigManager", hostNode);
                foreach (TopologyNode child in children)
                {
                    string hostId = child.GetProperty(Topology.Property.host);
                    // Only nodes whose host property equals this host's Id are processed; nodes
                    // without the property are skipped.
                    if (!string.IsNullOrEmpty(hostId) && hostId == hostNode.Id)
                    {
                        NTrace.post(4, TID, "MapVmOnSwitch begin " + child.Name);
                        // Per-guest try block: a failure for one guest is logged at level 2 and
                        // the loop continues with the next guest.
                        try
                        {
                            // Get VM host, if available 
                            Hashtable vmCache = getPropertiesCache(PropertyCaches.vm, getMorValue(child.Payload));
                            // The guest cache is looked up first by the managed object value from
                            // the payload and, when that yields null, by the node Id.
                            if (vmCache == null)
                            {
                                vmCache = getPropertiesCache(PropertyCaches.vm, child.Id);
                            }

                            if (vmCache != null)
                            {
                                //Assume that VM is fully associated with  1 host
                                var vmConfig = (VimApi60.VirtualMachineConfigInfo)vmCache["config"];
                                if (vmConfig != null && vmConfig.hardware != null && vmConfig.hardware.device != null)
                                {
                                    //VM - the config of guest's vNICs
                                    var vmSwitchNames = new HashSet<string>();
                                    // VM - The config of the guest's virtual switches
                                    var vmSwitches = new HashSet<string>();
                                    // Only virtual Ethernet cards with a backing are examined;
                                    // each backing is a distributed-port backing, a device-name
                                    // backing resolved through the host's port groups, or anything
                                    // else, which is only traced. The two HashSets keep one entry
                                    // per switch when several NICs share it.
                                    foreach (VimApi60.VirtualDevice nicInfo in vmConfig.hardware.device.Where(nicInfo=>nicInfo is VimApi60.VirtualEthernetCard && nicInfo.backing != null))
                                    {
                                        // Check to see if nic connects to a distiributed switch
                                        if (nicInfo.backing is VimApi60.VirtualEthernetCardDistributedVirtualPortBackingInfo)
                                        {
                                            VimApi60.VirtualEthernetCardDistributedVirtualPortBackingInfo backing = (VimApi60.VirtualEthernetCardDistributedVirtualPortBackingInfo)nicInfo.backing;
                                            string dvsName;
                                            // The distributed switch UUID is resolved to a name
                                            // through _switchUuid_Name; if the map, the port or
                                            // the UUID entry is missing, the NIC contributes
                                            // nothing. The key joins the target hostname and
                                            // switch name, e.g. target vc01 and switch dvs-A give
                                            // DVS:vc01:dvs-A.
                                            if (_switchUuid_Name != null && backing.port != null && _switchUuid_Name.TryGetValue(backing.port.switchUuid, out dvsName))
                                            {
                                                if (!vmSwitches.Contains("DVS:" + _t.hostname + ":" + dvsName))
                                                {
                                                    vmSwitches.Add("DVS:" + _t.hostname + ":" + dvsName);
                                                }
                                                if (!vmSwitchNames.Contains(dvsName))
                                                {
                                                    vmSwitchNames.Add(dvsName);
                                                }
                                            }
                                        }
                                        else if (nicInfo.backing is VimApi60.VirtualDeviceDeviceBackingInfo)
                                        {
                                            VimApi60.VirtualDeviceDeviceBackingInfo backing = (VimApi60.VirtualDeviceDeviceBackingInfo)(nicInfo.backing);
                                            // The backing's deviceName is matched against each
                                            // host port group's spec.name, and every matching port
                                            // group contributes its vswitchName.
                                            if (hostNetworkInfo.network != null && hostNetworkInfo.network.portgroup != null)
                                            {
                                                // From host.config, find the hostportgroup that the VM is associated with                                                    
                                                foreach (VimApi60.HostPortGroup hostNetInfo in hostNetworkInfo.network.portgroup.Where(hostNetInfo => backing.deviceName == hostNetInfo.spec.name))
                                                {
                                                    // Map the host.config VirtualSwitch to the LORBETIA-format key
                                                    Dictionary<string, string> switchKey;
                                                    string key;
                                                    // The key comes from the per-host map
                                                    // _hostVSwitchNameKey; when the host or the vswitch
                                                    // has no entry, the vswitch name is still recorded
                                                    // below but no key is added.
                                                    if (_hostVSwitchNameKey.TryGetValue(hostNode.Id, out switchKey) && switchKey.TryGetValue(hostNetInfo.spec.vswitchName, out key) && !vmSwitches.Contains(key))
                                                    {
                                                        vmSwitches.Add(key);
                                                    }
                                                    if (!vmSwitchNames.Contains(hostNetInfo.spec.vswitchName))
                                                    {
                                                        vmSwitchNames.Add(hostNetInfo.spec.vswitchName);
                                                    }
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // NICs whose backing is neither kind add nothing to
                                            // either set.
                                            NTrace.post(4, TID, "MapVmOnSwitch VirtualDevice nicInfo backing hasn't info.");
                                        }                                          
                                    }
                                    // serviceId is needed only for the newStats entries; the
                                    // topology node receives the switch values below even when it
                                    // is empty.
                                    string serviceId = child.GetProperty(Topology.Property.serviceId);
                                    if (!string.IsNullOrEmpty(serviceId))
                                    {
                                        // Stripping the VMGUEST: prefix yields the key used by
                                        // vmProps and vmStats, e.g. VMGUEST:vm-42 becomes vm-42.
                                        // Hashtable lookups return null for absent keys, which the
                                        // null checks cover.
                                        string entityId = serviceId.Replace("VMGUEST:", "");
                                        VMwareVMProperties vmProps = (VMwareVMProperties)newStats.vmProps[entityId];
                                        if (vmProps != null)
                                        {
                                            // switchId joins keys with semicolons and usesNetworks
                                            // joins names with commas, in the sets' enumeration
                                            // order; a guest with no resolvable NICs gets empty
                                            // strings.
                                            vmProps.switchId = string.Join(";", vmSwitches);
                                            vmProps.usesNetworks = string.Join(",", vmSwitchNames);

                                        }
                                        VMwareVMStats vmStats = (VMwareVMStats)newStats.vmStats[entityId];
                                        if (vmStats != null)
                                        {
                                            vmStats.switchName = string.Join(",", vmSwitchNames);

                                        }
                                    }
                                    
                                    // The same joined strings are stored on the guest node,
                                    // replacing whatever an earlier pass wrote.
                                    child.SetProperty(Topology.Property.switchId, string.Join(";", vmSwitches));
                                    child.SetProperty(Topology.Property.switchName, string.Join(",", vmSwitchNames));
                                }                                
                            }
                        }
                        catch (Exception ex)
                        {
                            NTrace.post(2, TID, "MapVmOnSwitch " + child.Name + " failed. " + ex.ToString());
                        }
                    }
                }/*endof foreach (child)*/

            }
            catch (Exception GeneralException)
            {
                NTrace.post(1, TID, "MapVmOnSwitch failed. " + GeneralException.ToString());
            }
            finally
            {
                NTrace.post(4, TID, "MapVmOnSwitch end " + hostNode.Name);
            }
        }

        /// <summary>
        /// Validate cast information.
        /// </summary>
        /// <param name="o">  The object to process.</param>
        /// <param name="type">         The type.</param>
        /// <param name="module">       The module.</param>
        /// <returns>true if it succeeds, false if it fails.</returns>
        private bool validateCast(object o, Type type, string module)
        {
            // Null and an exact type match pass. Otherwise only a type whose immediate base type
            // is the expected type passes, so a class two levels below it fails; failures are
            // logged under VP255 with the expected and found type names.
            if (o != null && o.GetType() != type)
            {
                // Allow subclasses
                if (o.GetType().BaseType == type)
                {
                    return true;
                }

                NTrace.error("VP255", TID, _t, "validateCast failed, module: " + module + ", expected '" + type.Name + "', found '" + o.GetType().Name + "'");
                return false;
            }
            return true;
        }

        /// <summary>
        /// ThrowsASSERT.
        /// </summary>
        /// <param name="obj">  The object.</param>
        /// <param name="name"> The name.</param>
        /// <param name="src">  The source.</param>
        /// <exception cref="System.ArgumentException">Assert failure, " + kind + " object '" + name + "' is null, node '" + LogString + "', target " + _t.hostname + ", " + propString</exception>
        private void assert(object obj, string name, TopologyNode src)
        {
            // Non-null objects return at once. For null, the message carries the node's type and
            // name, the target hostname and every non-empty node property as ", name=value", and
            // ArgumentException is thrown; the catch blocks in gatherHostProperties and
            // gatherHostSystemStats use that exception type to skip recording a parsing error.
            if (obj == null)
            {
                string kind = src == null ? "unknown" : src.Type.ToString();
                string propString = "";
                TopologyNodePropertyCollection props = src.Properties;
                foreach (string propName in props.Names)
                {
                    string value = props[propName];
                    if (!string.IsNullOrEmpty(value))
                    {
                        propString += ", " + propName + "=" + value;
                    }
                }
                string LogString = string.Format("Assert failure, {0} object '{1}' is null, node '{2}', target {3}, {4}", kind, name, src == null ? "unknown" : src.Name, _t.hostname, propString);
                throw new ArgumentException(LogString);
            }
        }

        /// <summary>
        /// Calculate VM deltas.
        /// </summary>
        /// <param name="host">         The host.</param>
        /// <param name="newStats">     The new stats.</param>
        /// <param name="hostStats">    The host stats.</param>
        private void calculateVMDeltas(TopologyNode host, VMwareStatsCollection newStats, VMwareHostStats hostStats)
        {
            try
            {
                NTrace.post(3, TID, "Begin calculateVMDeltas, host: " + host.Id);
                // With no vmStats table the host totals are left as they were.
                if (newStats.vmStats == null)
                {
                    NTrace.post(3, TID, "calculateVMDeltas: Zero guest stats, skipping");
                }
                else
                {
                    foreach (VMwareVMStats stats in newStats.vmStats.Values)
                    {
                        // Only powered-on guests whose hostName matches this host contribute, and
                        // the sums add onto whatever hostStats already holds, so a second call for
                        // the same hostStats counts each guest again.
                        if (stats.hostName == hostStats.hostName && stats.powerState == "poweredOn")
                        {
                            // cpuGuestUsedPct receives a sum of guest MHz here, not a percentage;
                            // gatherHostSystemStats divides it by host capacity.
                            hostStats.cpuGuestUsedPct += stats.cpuUsageMhz;
                            hostStats.memorySwapped += (long)toMBfromKB(stats.memorySwapped, 0);
                            hostStats.cpuTotalGuestUsed += stats.usedSec;

                            // vmMemoryTotal sums each guest's configured memory maximum, not its
                            // current use.
                            double val = 0;
                            val += stats.memoryConfigMaximum;
                            hostStats.vmMemoryTotal += val;
                        }
                    }
                }
                NTrace.post(3, TID, "End calculateVMDeltas, host: " + host.Id);
            }
            catch (Exception GeneralException)
            {
                NTrace.post(1, TID, "calculateVMDeltas failed: " + GeneralException);
            }
        }
   
        /// <summary>
        /// Gather host stats.
        /// </summary>
        /// <param name="host">         The host.</param>
        /// <param name="newStats">     The new stats.</param>
        /// <param name="hostStats">    The host stats.</param>
        private void gatherHostStats(TopologyNode host, VMwareStatsCollection newStats, VMwareHostStats hostStats)
        {
            NTrace.post(3, TID, "Begin gatherHostStats, host: " + host.Id + ", target: " + _t.hostname);
            // The timer is stopped after the catch, so it stops whether or not a step throws.
            int timerIndex = Tally.startTimer("gatherHostStats");
            try
            {
                // Chached MOR properties 
                Hashtable cachedData = gatherHostProperties(host, newStats, hostStats);
                // gatherHostProperties returns the cache even when it failed after fetching it, so
                // a null here means the cache lookup itself gave nothing.
                if (cachedData != null)
                {
                    // The server processes real-time host metrics into objects representing all aspects of the host's system - CPU, memory, etc            
                    gatherHostSystemStats(host, cachedData, newStats, hostStats);
                    // _isMetrics selects between counter collection (HBA disk and network stats)
                    // and inventory work (HBA status and virtual switch registration from host
                    // config); datastore stats run in both modes.
                    if (_isMetrics)
                    {
                        gatherHBAStatsHostDiskStat(host, cachedData, newStats, hostStats);
                        gatherHostNetStats(host, cachedData, newStats, hostStats);
                    }
                    else
                    {
                        ProcessHbaStatus(host, cachedData);
                        VimApi60.HostConfigInfo hostConfig = (VimApi60.HostConfigInfo)cachedData["config"];
                        AddVirtualSwitch(host, hostConfig);
                    }
                    gatherDatastoreStats(host, cachedData, newStats, hostStats);
                }
                else
                {
                    // With no cache only cpuReadyPct is reset; every other field keeps its
                    // previous value.
                    hostStats.cpuReadyPct = 0;
                }
            }
            catch (Exception GeneralException)
            {
                NTrace.error("VP270", TID, _t, "gatherHostStats failed, " + NTrace.getMessage(GeneralException));
            }
            Tally.stopTimer(timerIndex);
            NTrace.post(3, TID, "End gatherHostStats, host: " + host.Id + ", target: " + _t.hostname);
        }
        
        /// <summary>
        /// Gather host properties.
        /// </summary>
        /// <param name="host">         The host.</param>
        /// <param name="newStats">     The new stats.</param>
        /// <param name="hostStats">    The host stats.</param>
        /// <returns>Hashtable.</returns>
        private Hashtable gatherHostProperties(TopologyNode host, VMwareStatsCollection newStats, VMwareHostStats hostStats)
        {
            NTrace.post(4, TID, "Begin gatherHostProperties, host:[" + host.Id + "] " + host.Name);
            Hashtable cachedData = null;
            try
            {
                // An assert failure throws ArgumentException into this method's own catch, which
                // logs VP280 without recording a parsing error; other exceptions are also recorded
                // in _errorStorage. Either way cachedData is returned as fetched.
                cachedData = getPropertiesCache(PropertyCaches.host, getMorValue(host.Payload));
                assert(cachedData, "cached properties", host);
                var summary = (VimApi60.HostListSummary)cachedData["summary"];
                assert(summary, "HostListSummary", host);

                // Set StateManager host state based on powerstate
                StateManager state = StateManager.getInstance();
                // Power state is read only when the API version is at least VMAPI20; any state
                // other than standby, compared case-insensitively, is recorded as poweredOnOrOff.
                if (getVersionApi() >= VcVersion.VMAPI20)
                {
                    string powerState = summary.runtime.powerState.ToString();
                    host.SetProperty(Topology.Property.powerState, powerState);

                    string stateFlag = string.Compare(powerState, "standby", true) == 0 ? "standby" : "poweredOnOrOff";
                    state.set(StateManager.Family.hostPwr, hostStats.hostName, stateFlag, string.Empty);
                }

                var hcs = summary.runtime.connectionState.ToString();
                host.SetProperty(Topology.Property.connectionState, hcs);
                // _notResponding is incremented once per call for a host in the notResponding
                // state.
                if (hcs == "notResponding")
                {
                    _notResponding++;
                }
                // The manufacturer is written only when the node has none yet, so an earlier value
                // is kept.
                if (string.IsNullOrEmpty(host.GetProperty(Topology.Property.systemManufacturer)) && summary.hardware != null && !string.IsNullOrEmpty(summary.hardware.vendor))
                {
                    host.SetProperty(Topology.Property.systemManufacturer, summary.hardware.vendor);
                }

                VimApi60.HostBIOSInfo biosInfo = cachedData["hardware.biosInfo"] as VimApi60.HostBIOSInfo;
                if (biosInfo != null)
                {
                    host.SetProperty(Topology.Property.systemBIOS, biosInfo.biosVersion);
                }

                // Service and asset tags are written only when found and non-empty, so missing
                // tags leave the node's existing values.
                if (summary.hardware != null && summary.hardware.otherIdentifyingInfo != null)
                {
                    string value = GetFromHostSystemIdentificationInfo(summary, "ServiceTag");
                    if (!string.IsNullOrEmpty(value))
                    {
                        host.SetProperty(Topology.Property.systemSN, value);
                    }

                    string assetTag = GetFromHostSystemIdentificationInfo(summary, "AssetTag");
                    if (!string.IsNullOrEmpty(assetTag))
                    {
                        host.SetProperty(Topology.Property.assetTag, assetTag);
                    }
                }

                // A null or empty management server IP is written as an empty string.
                host.SetProperty(Topology.Property.managementControllerIp, string.IsNullOrEmpty(summary.managementServerIp) ? "" : summary.managementServerIp);
                // The value returned by state.set is concatenated with the new state to form the
                // map key, e.g. connected followed by notResponding gives connectednotResponding;
                // an event is sent only when the map has an entry for that pair.
                string oldHostState = state.set(StateManager.Family.hostConnect, hostStats.hostName, hcs);
                string eventId = (string)_hostConnectStateMap[oldHostState + hcs];
                if (eventId != null)
                {
                    CollectorEvent ev = new CollectorEvent(eventId, hostStats.hostName, "", "", _t.hostname, hcs);
                    // Node name and segment come from StateManager entries keyed by the host name
                    // plus _Node or _Segment.
                    ev.ems_node = ev.NodeName = state.get(StateManager.Family.hostName, hostStats.hostName + "_Node");
                    ev.segment = state.get(StateManager.Family.hostSegment, hostStats.hostName + "_Segment");
                    ev.VCName = _t.hostname;
                    _frontEnd.internalEventService(ev, "VMHOST:" + hostStats.hostName);
                }
                // A host that isn't connected is still processed by the rest of this method; here
                // only its version and full name are copied onto the node.
                if (hcs != "connected")
                {
                    NTrace.post(2, TID, "Ignoring host=" + host.Name + ", id=" + host.Id + ", connection state=" + hcs);

                    // Preserve host version so that later when it's re-connected,
                    // we don't have to wait until next discovery to restore version info
                    VimApi60.AboutInfo product = summary.config.product;
                    if (product != null && product.version != null)
                    {
                        host.SetProperty(Topology.Property.vmwareVersion, product.version);
                        host.SetProperty(Topology.Property.fullName, product.fullName);
                    }
                }
                VimApi60.AboutInfo productInfo = summary.config.product;
                // When product info is missing, placeholder values keep the fields below non-null;
                // the empty build then fails to parse and becomes -1.
                if (productInfo == null)
                {
                    NTrace.post(2, TID, "summary.config.product data missing!, host=" + host.Name + ", id=" + host.Id);
                    productInfo = new VimApi60.AboutInfo();
                    productInfo.apiType = "??";
                    productInfo.apiVersion = "??";
                    productInfo.build = "";
                    productInfo.fullName = "??";
                    productInfo.productLineId = "??";
                    productInfo.vendor = "??";
                    productInfo.version = "??";
                }
                VMwareHostProperties hostProps = new VMwareHostProperties();
                hostProps.hostName = hostStats.hostName;
                hostProps.clusterId = hostStats.clusterId;
                hostProps.vcName = _t.hostname;
                hostProps.apiType = productInfo.apiType;
                hostProps.apiVersion = productInfo.apiVersion;
                int buildNumber;
                // A numeric build string such as 12345 is kept as a number, while an empty or
                // non-numeric one gives -1.
                hostProps.build = Int32.TryParse(productInfo.build, out buildNumber) ? buildNumber : -1;
                hostProps.inMaintenanceMode = summary.runtime.inMaintenanceMode;
                hostProps.connectionState = hcs;
                // Without hardware info, cpuMhz, model, vendor and uuId keep their defaults and
                // the node's uuId property is not updated.
                if (summary.hardware == null)
                {
                    NTrace.post(3, TID, "gatherHostProperties: Host " + hostStats.hostName + " missing hardware info");
                    hostProps.cpuCores = 1; // Avoid div by zero error
                    hostProps.cpuPkgs = -1; // Avoid false positives
                    hostProps.cpuThreads = -1; // Avoid false positives
                    hostProps.numHBAs = -1; // Avoid false positives
                    hostProps.numNICs = -1; // Avoid false positives
                }
                else
                {
                    hostProps.cpuCores = summary.hardware.numCpuCores;
                    hostProps.cpuMhz = summary.hardware.cpuMhz;
                    hostProps.cpuModel = summary.hardware.cpuModel;
                    hostProps.cpuPkgs = summary.hardware.numCpuPkgs;
                    hostProps.cpuThreads = summary.hardware.numCpuThreads;
                    hostProps.systemModel = summary.hardware.model;
                    hostProps.numHBAs = summary.hardware.numHBAs;
                    hostProps.numNICs = summary.hardware.numNics;
                    hostProps.uuId = summary.hardware.uuid;
                    host.SetProperty(Topology.Property.uuId, hostProps.uuId);
                }
                hostProps.fullName = productInfo.fullName;
                host.SetProperty(Topology.Property.fullName, productInfo.fullName);
                // platform and product are both 3 only for productLineId esx and 2 for anything
                // else, including the ?? placeholder.
                hostProps.platform = (productInfo.productLineId == "esx") ? 3 : 2;
                hostProps.product = (productInfo.productLineId == "esx") ? 3 : 2;
                hostProps.vendor = "";
                if (summary.hardware != null && summary.hardware.vendor != null)
                {
                    hostProps.vendor = summary.hardware.vendor;
                }
                hostProps.vmwareVersion = productInfo.version;
                // The entry stored here under EntityID is read back by gatherHostSystemStats
                // through VMwareHostProperties.makeEntityID, so that step depends on this store
                // having run.
                newStats.hostProps[hostProps.EntityID] = hostProps;
                // The node's version joins version and build with a hyphen, e.g. version v with
                // build 12345 gives v-12345, and the placeholders give ??--1.
                host.SetProperty(Topology.Property.vmwareVersion, hostProps.vmwareVersion + "-" + hostProps.build);
                host.SetProperty(Topology.Property.systemModel, hostProps.systemModel);
                host.SetProperty(Topology.Property.cpuCores, hostProps.cpuCores.ToString());
                host.SetProperty(Topology.Property.cpuPkgs, hostProps.cpuPkgs.ToString());
                host.SetProperty(Topology.Property.cpuThreads, hostProps.cpuThreads.ToString());
                // The {0:0.#} format keeps at most one decimal and drops a trailing zero, so 3.0
                // shows as 3.
                host.SetProperty(Topology.Property.cpuGHz, String.Format("{0:0.#}", toGHZfromMHZround(hostProps.cpuMhz, 2)));
                host.SetProperty(Topology.Property.syslogPortNumber, _syslogPort.ToString());

                // Three configured custom attribute names map onto the node's custom1 to custom3
                // properties.
                Dictionary<string, string> customAttributes = GetCustomAttributes(cachedData);
                SetCustomAttributes(customAttributes, host, CylenoCustomTag1Name, Topology.Property.custom1);
                SetCustomAttributes(customAttributes, host, CylenoCustomTag2Name, Topology.Property.custom2);
                SetCustomAttributes(customAttributes, host, CylenoCustomTag3Name, Topology.Property.custom3);
            }
            catch (Exception GeneralException)
            {
                if (!(GeneralException is ArgumentException))
                {
                    _errorStorage.AddParsingErrorObject(TopologyNode.NodeTypeEnum.HostSystem, host.Name);
                }

                NTrace.error("VP280", TID, _t, "gatherHostProperties failed, " + NTrace.getMessage(GeneralException));
            }
            NTrace.post(4, TID, "End gatherHostProperties, host:[" + host.Id + "] " + host.Name);
            return cachedData;
        }

        /// <summary>
        /// Gather host system stats.
        /// </summary>
        /// <param name="host">     The host.</param>
        /// <param name="cache">    The cache.</param>
        /// <param name="newStats"> The new stats.</param>
        /// <param name="hostStats">The host stats.</param>
        private void gatherHostSystemStats(TopologyNode host, Hashtable cache, VMwareStatsCollection newStats, VMwareHostStats hostStats)
        {
            NTrace.post(4, TID, "Begin gatherHostSystemStats, host:[" + host.Id + "] " + host.Name);
            try
            {
                // Summary, config, product info and overall status must all be present; assert
                // throws otherwise and the catch logs VP300 with the stack trace.
                var hostListSummary = (VimApi60.HostListSummary)cache["summary"];
                assert(hostListSummary, "HostListSummary", host);
                var hostConfigInfo = (VimApi60.HostConfigInfo)cache["config"];
                assert(hostConfigInfo, "HostConfigInfo", host);
                var about = hostListSummary.config.product;
                assert(about, "AboutInfo", host);
                var overallStatus = (VimApi60.ManagedEntityStatus)cache["overallStatus"];
                assert(overallStatus, "ManagedEntityStatus", host);

                // Without hardware data, uuId, cpuMhz and memoryTotalMem keep what hostStats held,
                // which feeds the capacity and memory figures below.
                if (hostListSummary.hardware == null)
                {
                    NTrace.post(3, TID, "gatherHostSystemStats: summary.hardware null, host " + hostStats.hostName);
                }
                else
                {
                    hostStats.uuId = hostListSummary.hardware.uuid;
                    hostStats.cpuMhz = hostListSummary.hardware.cpuMhz;
                    hostStats.memoryTotalMem = toKB(hostListSummary.hardware.memorySize);
                }
                // An unspecified boot time is replaced by NOT_SPECIFIED_DATE.
                if (hostListSummary.runtime.bootTimeSpecified)
                {
                    hostStats.bootTime = hostListSummary.runtime.bootTime;
                }
                else
                {
                    hostStats.bootTime = NOT_SPECIFIED_DATE;
                }

                hostStats.cpuFairness = hostListSummary.quickStats.distributedCpuFairness;

                string hostEntityId = VMwareHostProperties.makeEntityID(hostStats.hostName);
                var hostProps = (VMwareHostProperties)newStats.hostProps[hostEntityId];
                // Host capacity is cores times MHz per core, and the guest MHz sum is divided by
                // it, e.g. guests at 4000 MHz on 8 cores of 2500 MHz give 4000 * 100 / 20000 = 20.
                // A zero capacity gives 0 instead of dividing.
                long cpuTotal = (long)(hostProps.cpuCores * hostStats.cpuMhz);
                NTrace.post(3, TID, "cpuGuestUsedPct=" + hostStats.cpuGuestUsedPct + "/" + cpuTotal);
                if (cpuTotal != 0)
                {
                    hostStats.cpuGuestUsedPct = Math.Round((hostStats.cpuGuestUsedPct * 100) / cpuTotal, 2);
                }
                else
                {
                    hostStats.cpuGuestUsedPct = 0;
                }
                // Memory fairness, and memory usage below, fall back to -1 when the summary marks
                // them unspecified.
                if (hostListSummary.quickStats.distributedMemoryFairnessSpecified)
                {
                    hostStats.memoryFairness = hostListSummary.quickStats.distributedMemoryFairness;
                }
                else
                {
                    hostStats.memoryFairness = -1;
                }

                if (hostListSummary.runtime != null)
                {
                    //The host is mantained mode shutdown
                    hostStats.maintenanceModeEnabled = hostListSummary.runtime.inMaintenanceMode;

                    // The maintenance-mode context is invoked on every pass with the current in or
                    // out state, not only on a change; the HA state below is N/A when the host
                    // reports no HA state.
                    if (hostStats.maintenanceModeEnabled == true)
                    {
                        _hostContext.ContextInvoke(new HostMModeState(ContextState.InMMode), host);
                    }
                    else
                    {
                        _hostContext.ContextInvoke(new HostMModeState(ContextState.OutMMode), host);
                    }


                    //The HA state - obtained only for the clustered hosts and "N/A" is set otherwise
                    host.SetProperty(Topology.Property.haState, (hostListSummary.runtime.dasHostState != null) ? hostListSummary.runtime.dasHostState.state : "N/A");
                }

                if (hostListSummary.quickStats.overallMemoryUsageSpecified)
                {
                    hostStats.memoryUsageMb = hostListSummary.quickStats.overallMemoryUsage;
                }
                else
                {
                    hostStats.memoryUsageMb = -1;
                }
                // The raw status string is passed through demoStatus with green as the fallback
                // before it is stored in StateManager and compared below.
                hostStats.overallStatus = overallStatus.ToString();
                // _serverDelta is scaled down by 10,000,000 before being stored.
                hostStats.serverDelta = _serverDelta / 10000000L;
                hostStats.serverTime = makeServerTime();
                hostStats.overallStatus = demoStatus(StateManager.Family.hostStatus, hostStats.EntityID, hostStats.overallStatus, StateManager.StateCodes.green.ToString());

                hostStats.totalNumPaths = GetHostNumPath(hostConfigInfo);

                // Total memory is shown in whole GB.
                host.SetProperty(Topology.Property.memoryTotalMem, String.Format("{0} GB", toGBfromKBround(hostStats.memoryTotalMem, 0)));
                host.SetProperty(Topology.Property.uuId, hostStats.uuId);
                if (hostListSummary.hardware != null)
                {
                    host.SetProperty(Topology.Property.cpuModel, hostListSummary.hardware.cpuModel);
                    host.SetProperty(Topology.Property.cpuSockets, hostListSummary.hardware.numCpuPkgs.ToString());
                    host.SetProperty(Topology.Property.cpuCores, hostListSummary.hardware.numCpuCores.ToString());
                }
                // HTT is Active or Inactive from the host's hyperthreading config, or empty when
                // the host reports none.
                host.SetProperty(Topology.Property.HTT, hostConfigInfo.hyperThread != null ? (hostConfigInfo.hyperThread.active ? "Active" : "Inactive") : "");
                if (hostListSummary.hardware != null)
                {
                    host.SetProperty(Topology.Property.cpuTotal, toGHZfromMHZround(hostListSummary.hardware.cpuMhz * hostListSummary.hardware.numCpuCores, 2).ToString());
                }
                // The IPMI BMC address, when present, replaces the management server address
                // written by gatherHostProperties.
                if (hostConfigInfo.ipmi != null)
                {
                    host.SetProperty(Topology.Property.managementControllerIp, hostConfigInfo.ipmi.bmcIpAddress);
                }

                // StateMgr
                StateManager state = StateManager.getInstance();
                // An event is raised when the value returned by state.set differs from the current
                // status and isn't unknown. The message id follows the current status: green
                // VP070, yellow VP071, red VP072, anything else VP073; the returned value is
                // passed as the event's fifth argument.
                string newState = state.set(StateManager.Family.hostStatus, hostStats.hostName, hostStats.overallStatus);
                if (newState != hostStats.overallStatus && newState != "unknown")
                {
                    string msgid;
                    if (hostStats.overallStatus == "green")
                    {
                        msgid = "VP070";
                    }
                    else if (hostStats.overallStatus == "yellow")
                    {
                        msgid = "VP071";
                    }
                    else if (hostStats.overallStatus == "red")
                    {
                        msgid = "VP072";
                    }
                    else
                    {
                        msgid = "VP073";
                    }
                    CollectorEvent ev = new CollectorEvent(msgid, hostStats.hostName, "", "", newState, "");
                    ev.ems_node = ev.NodeName = state.get(StateManager.Family.hostName, hostStats.hostName + "_Node");
                    ev.segment = state.get(StateManager.Family.hostSegment, hostStats.hostName + "_Segment");
                    ev.VCName = _t.hostname;
                    _frontEnd.internalEventService(ev, hostStats.EntityID);
                }
                // Counter samples are folded in last, after memoryTotalMem is set, since the
                // memoryAvail conversion uses it.
                gatherHostStats(host, newStats, hostStats, hostListSummary);
            }
            catch (Exception GeneralException)
            {
                if (!(GeneralException is ArgumentException))
                {
                    _errorStorage.AddParsingErrorObject(TopologyNode.NodeTypeEnum.HostSystem, host.Name);
                }

                NTrace.error("VP300", TID, _t, "gatherHostSystemStats failed, " + NTrace.getMessage(GeneralException) + NL + GeneralException.StackTrace);
            }
            NTrace.post(4, TID, "End gatherHostSystemStats, host:[" + host.Id + "] " + host.Name);
        }
        
        /// <summary>
        /// Gather host stats.
        /// </summary>
        /// <param name="host">     The host.</param>
        /// <param name="newStats"> The new stats.</param>
        /// <param name="hostStats">The host stats.</param>
        /// <param name="summary">  The summary.</param>
        private void gatherHostStats(TopologyNode host, VMwareStatsCollection newStats, VMwareHostStats hostStats, VimApi60.HostListSummary summary)
        {
            string targetClassname = hostStats.GetType().Name;
            // cpuReadyPct is read before it is overwritten: the value already accumulated in it is
            // the input to the percentage below.
            double totalCpuReady = hostStats.cpuReadyPct;

            string hostId = getMorValue(host.Payload);
            QueryResult metrics = (QueryResult)_hostQueryResults[hostId];
            // Without a query result for this host's managed object value, the method returns
            // before converting cpuReadyPct, leaving it as accumulated.
            if (metrics == null)
            {
                NTrace.post(3, TID, "gatherHostSystemStats: No metrics from query");
                return;
            }
            hostStats.sample = metrics.timestamp;

            if (totalCpuReady > 0)
            {
                int numCpuThreads = 1;
                if (summary.hardware != null)
                {
                    numCpuThreads = summary.hardware.numCpuThreads;
                }
                // Ready time is divided by the sample length, KHZ and the host's thread count (one
                // thread when hardware is unknown), then passed through to100Pct.
                hostStats.cpuReadyPct = to100Pct(totalCpuReady * 100 * 100 / (metrics.sampleSecs * EsxPerfCollector.KHZ * numCpuThreads));
                NTrace.post(4, TID, "totalCpuReady for host " + hostStats.hostName + " and summary is " + hostStats.cpuReadyPct);
            }

            int id = -1;
            string instance = "";
            long result = 0;
            // counterId, instance and result are parallel arrays read at the same index up to
            // instanceCount.
            for (int j = 0; j < metrics.instanceCount; j++)
            {
                id = metrics.counterId[j];
                instance = metrics.instance[j];
                result = metrics.result[j];
                string lorbetiaName  = _counters.lookupLorbetiaName(id, Counters.counterGroup.host);
                // Counters unknown to the host group are skipped, as are those that aren't members
                // of the stats class, except HostCPUStats.cpuUsedPct which is kept; per-instance
                // samples are dropped so only the empty-instance aggregate is used.
                if (lorbetiaName == null)
                {
                    NTrace.post(4, TID, "Ignoring unexpected counter, id=" + id);
                    continue;
                }
                if (lorbetiaName != "HostCPUStats.cpuUsedPct" && !isMember(lorbetiaName, targetClassname))
                {
                    continue;
                }
                if (!string.IsNullOrEmpty(instance))
                {
                    NTrace.post(4, TID, "Ignoring " + lorbetiaName + " w/ instance=" + instance + ", id=" + id);
                    continue;
                }

                // From here the short field name drives the conversions; cases that don't continue
                // fall through to the second chain, which ends in setField with the raw or
                // converted result.
                lorbetiaName = _counters.getFieldName(lorbetiaName);
                NTrace.post(4, TID, "lorbetiaName=" + lorbetiaName + " id=" + id + " instance=" + instance + " result=" + result);
                // memoryReservedMem is converted with toKBfromMB and then stored by the final
                // setField.
                if (lorbetiaName == "memoryReservedMem")
                {
                    result = toKBfromMB(result);
                }
                else if (lorbetiaName == "memoryAvail")
                {
                    // memoryAvail stores total memory minus the counter value, converted with
                    // toMBfromKB to two places.
                    result = hostStats.memoryTotalMem - result;
                    hostStats.memoryAvail = toMBfromKB(result, 2);
                    continue;
                }
                else if (lorbetiaName == "cpuUsedPct")
                {
                    // cpuUsedPct is added onto the cluster total, when a cluster exists, and onto
                    // the host value, rather than replacing either.
                    if (newStats.cluster != null)
                    {
                        newStats.cluster.cpuUsedPct += to100Pct(result);
                    }
                    hostStats.cpuUsedPct += to100Pct(result);
                    continue;
                }
                else if (lorbetiaName == "cpuUsageMhz")
                {
                    // cpuUsageMhz is added to the cluster and then also stored on the host by the
                    // final setField.
                    if (newStats.cluster != null)
                    {
                        newStats.cluster.cpuUsageMHz += result;
                    }
                }
                else if (lorbetiaName == "cpuLatency" || lorbetiaName == "memoryLatency")
                {
                    // Latency counters are divided by 100 and rounded to two places, e.g. 250
                    // becomes 2.5.
                    double value = Math.Round(result / 100.0, 2);
                    setField(hostStats, lorbetiaName, value);
                    continue;
                }
                else if (lorbetiaName == "diskMaxTotalLatency" && result < 0)
                {
                    // A negative disk max latency is stored as 0.
                    result = 0;
                }
                else if (lorbetiaName == "cpuCoStopPct")
                {
                    // Co-stop needs the core count and is skipped without hardware data; e.g. 2000
                    // over a 20-second sample on 4 cores gives 2000 / 1000 / 80 * 100 = 2.5.
                    if (summary.hardware == null) continue;
                    double value = Math.Round(result / 1000.0 / (metrics.sampleSecs * summary.hardware.numCpuCores) * 100, 2);
                    setField(hostStats, lorbetiaName, value);
                    continue;
                }
                if (lorbetiaName == "idle")
                {
                    int cores = 1;
                    if (summary.hardware != null)
                    {
                        cores = summary.hardware.numCpuCores;
                    }
                    // Idle time is divided by cores times 1000 and by the sample length, e.g.
                    // 60000 on 4 cores over 20 seconds gives 15 / 20 * 100 = 75, and the result
                    // adds onto cpuIdlePct.
                    hostStats.cpuIdlePct += Math.Round((result / (cores * 1000.0)) / metrics.sampleSecs * 100, 2);
                }
                else if (lorbetiaName == "memoryBalloonPct")
                {
                    // Balloon percent is skipped when hardware is unknown or memory size is zero,
                    // so the division never has a zero divisor.
                    if (summary.hardware != null && summary.hardware.memorySize != 0)
                    {
                        hostStats.memoryBalloonPct = Math.Round((result * 100) / (double)toKB(summary.hardware.memorySize), 2);
                    }
                }
                else if (lorbetiaName == "memoryActive" || lorbetiaName == "memoryShared")
                {
                    // Active and shared memory are converted with toMBfromKB to two places; every
                    // other counter is stored as received.
                    double value = toMBfromKB(result, 2);
                    setField(hostStats, lorbetiaName, value);
                }
                else
                {
                    setField(hostStats, lorbetiaName, result);
                }
            }
        }

        /// <summary>
        /// Gather datastore stats.
        /// </summary>
        /// <param name="host">     The host.</param>
        /// <param name="cache">    The cache.</param>
        /// <param name="newStats"> The new stats.</param>
        /// <param name="hostStats">The host stats.</param>
        private void gatherDatastoreStats(TopologyNode host, Hashtable cache, VMwareStatsCollection newStats, VMwareHostStats hostStats)
        {
            NTrace.post(4, TID, "Begin gatherDatastoreStats, host:[" + host.Id + "] " + host.Name);
            int datastoreTimerIndex = Tally.startTimer("gatherDatastoreStats");
            // Only datastores recorded in _localDatastores under this host name are added to the
            // topology; with no entry the method just logs and times itself.
            if (_localDatastores.ContainsKey(hostStats.hostName) && _localDatastores[hostStats.hostName] != null)
            {
                Hashtable localStats = (Hashtable)_localDatastores[hostStats.hostName];
                foreach (VMwareDatastoreStats dsStat in localStats.Values)
                {
                    addDatastoreToTopo(dsStat, host, "", "none", null);
                }
            }
            Tally.stopTimer(datastoreTimerIndex);
            NTrace.post(4, TID, "End gatherDatastoreStats, host:[" + host.Id + "] " + host.Name);
        }
    }
}
