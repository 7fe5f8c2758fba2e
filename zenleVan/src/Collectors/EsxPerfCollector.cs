/*
 * Collects vSphere inventory and performance state for one target server, which is either a
 * vCenter or an ESX host. The constructor sets up the caches, registers the collector for shutdown
 * and settings notices, loads settings, and then resets the inventory caches. buildTopology
 * fetches the inventory tree over the shared _client connection. It prunes excluded or unlicensed
 * hosts and clusters, and also drops VMs when no VM data is configured. Pruned nodes are recorded
 * in _deletedNodeList and _deletedHostWithoutClusterList for later use. Any failure while
 * fetching, and any change of target, drops the server connection through disconnectFromServer.
 */
using zenleVan.CollectorsStrategy;
using ixtaNex;
using ixtaNex.Collectors;
using ixtaNex.Listeners;
using ixtaNex.State;
using ixtaNex.State.StateMMode;
using ixtaNex.Utils;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using VimApi60;
using Task = System.Threading.Tasks.Task;

namespace zenleVan.Collectors
{
    public partial class EsxPerfCollector : Collector, SettingsListener, IDisposable, PropertyChangeIF
    {
        private const String STUB_SNAPSHOT_DESCRIPTION = "Stub snapshot, replaces empty snapshot tree";
        private const String STUB_SNAPSHOT_NAME = "Stub snapshot";
        private const String STUB_SNAPSHOT_ID = "00000000-0000-0000-0000-000000000000";

        //common VM properties
        public const String CylenoCustomTag1Name = "Cyleno.CustomTag1";
        public const String CylenoCustomTag2Name = "Cyleno.CustomTag2";
        public const String CylenoCustomTag3Name = "Cyleno.CustomTag3";

        //instance Dictionary contains instanceValues
        //key:metric
        //value:dictionary(key:instance,value:rtInstance)
        private IDictionary<string, IDictionary<string, string>> _instanceDictionary = new Dictionary<string, IDictionary<string, string>>();

        /// <summary>
        /// Fallback used by onSettingsChange when the UseRealTime registry value is absent.
        /// </summary>
        protected bool _realTimeDefault = true;
        protected bool _useRealTime;
        protected bool _enableHostDiscovery;

        /// <summary>
        /// Number of minutes, read from RefreshConnect. It is added to the current time to give
        /// _connectLimit.
        /// </summary>
        protected int _refreshConnect;
        /// <summary>
        /// Starts as NOT_SPECIFIED_DATE. onSettingsChange sets it only while it still holds that
        /// value, so a later settings change does not move an existing limit.
        /// </summary>
        protected DateTime _connectLimit;
        protected Hashtable _localDatastores;

        /// <summary>
        /// The swap tables are created with an initial capacity of 100 and a load factor of .8 in
        /// the constructor. The VM and rate variants are not created there.
        /// </summary>
        protected Hashtable _oldSwapout;
        protected Hashtable _oldSwapin;
        protected Hashtable _vMotions;
        /// <summary>
        /// This separate instance is what NeedSupportVm reads. onSettingsChange loads _config, not
        /// this one.
        /// </summary>
        private Configuration _conf = new Configuration();
        protected Hashtable _oldSwapoutVM;
        protected Hashtable _oldSwapinVM;
        protected Hashtable _oldSwapRateHost;
        private int _hostInCalculateMissedCount = 0;

        protected int _maxLatencySpikesInSeconds;

        /// <summary>
        /// Public so that other code can read or switch demo mode. onSettingsChange creates
        /// _demoMembers once when demo mode is on, and rebuilds _demoFamilies on every call.
        /// </summary>
        public bool _demoMode;
        public Hashtable _demoFamilies;
        public Hashtable _demoMembers;

        private String _className;
        private const int NOVALUE = 0;
        //Value used to set value NA to database 
        //Used for value that  are always missing in vCenter
        private const int NOT_AVAILABLE = -2;

        //Used to set value not specify to database 
        //Used for value that  are not always missing in vCenter,
        //but it's missing for now, e.g vSAN stats or datastore stats 
        private const int NOT_SPECIFIED = -1;
        private const String NO_DATASTORE_ASSIGNED = "(No datastore assigned)";
        private const String PMRDM_DISK = "[pmRDM]";
        private const String VMRDM_DISK = "[vmRDM]";
        private const String NL = "\r\n";
        private const int KB = 1024;
        private const int KHZ = 1000;
        /// <summary>
        /// Sampling intervals in seconds, matching vSphere's five-minute historical interval and
        /// its 20-second real-time interval.
        /// </summary>
        protected const int FIVEMINUTE = 300;
        protected const int REALTIME = 20;
        protected Hashtable _mgmtProperties;
        protected Dictionary<string, object[]> _lunToDatastore;
        protected Hashtable _hostDatastore;
        protected Hashtable _datastoresHost;
        protected Hashtable _datastoresHostNames;
        protected Hashtable _datastoresCluster;
        protected Dictionary<string, long> _storagePodUncommitted;
        protected List<TopologyNode> _deletedDatastoreList;
        protected ArrayList _licensedHosts = null;
        protected List<TopologyNode> _clusterList = null;
        protected List<TopologyNode> _hostList = null;
        private List<TopologyNode> _vmList;
        protected List<TopologyNode> _dvsList = null;
        /// <summary>
        /// Set of nodes that the last buildTopology call removed: hosts under a cluster, together
        /// with their VMs and child host nodes. The set is cleared, not replaced, at the start of
        /// each build.
        /// </summary>
        private HashSet<TopologyNode> _deletedNodeList;
        /// <summary>
        /// Excluded hosts whose parent is not a cluster. They are kept apart from _deletedNodeList
        /// and reset on each build.
        /// </summary>
        private IList<TopologyNode> _deletedHostWithoutClusterList;
        private Hashtable _hostMetricsState;
        protected string _vmwareVersion;

        /// <summary>
        /// Shared connection to the target. getVersionApi reads its typeId, and buildTopology
        /// passes it to VimUtil.
        /// </summary>
        protected VimClient _client = null;

        protected Hashtable _guestIds;
        protected Counters _counters;
        protected int _refreshRate;
        protected CpuVault _oldCpuData;
        protected Thread _daemon;
        protected PerformanceDataProcessor _engine;
        protected bool _stopping;
        protected int _processTarget;
        protected bool tpSent;

        protected Topology _topo;
        protected Topology _prepareTopo;
        protected Topology _lastTopo;
        protected int _sshPort;
        protected int _sshOptions;
        protected bool _isMetrics;
        protected bool _enableStatusOnlySensors;
        protected bool _enableFanSensors;
        private const string TID = "EXCOL";

        protected bool _deltaKnown;
        protected object _timeLock = new Object();
        protected long _serverDelta;

        protected int _notResponding;
        protected Hashtable _hostQueryResults;
        protected Hashtable _hostDatastoreQueryResults;
        protected Hashtable _hostConnectStateMap;
        protected Hashtable _monitorClasses;

        protected Int64 _syslogPort = 514;

        protected Hashtable _vmQueryResults;

        protected Hashtable _powerStateMap;
        protected Hashtable _storeCapacity;

        protected Dictionary<String, String> _switchUuid_Name;
        protected Dictionary<String, ArrayList> _dvPGroupBindUplink;
        protected Dictionary<String, String> _controllerNameDatastore;
        protected Dictionary<String, List<String>> _vmNameDatastore;
        protected Dictionary<String, DatastoreBrowsInfo> _DatastoreVmCommited;


        private Dictionary<string, HashSet<string>> _vmIpV4Storage = new Dictionary<string, HashSet<string>>();
        private Dictionary<string, HashSet<string>> _vmIpV6Storage = new Dictionary<string, HashSet<string>>();
        private Dictionary<string, string> _vmIpPropertyStorage = new Dictionary<string, string>();

        public int _intervalCounter;
        public int _datastoreScanInterval;
        protected bool _datastoreMonitor = true;

        private Dictionary<String, String> _deviceKeyPath = new Dictionary<String, String>();
        private List<String> _rdmDiskName = new List<String>();

        protected EsxSensCollector _sensorsCollector;

        /// <summary>
        /// Pairs each running collection Task with the CancellationTokenSource that can cancel it.
        /// </summary>
        protected Dictionary<Task, CancellationTokenSource> collectionThreads = new Dictionary<Task, CancellationTokenSource>();

        private Dictionary<int, Mutex> performanceDaemonMutexList = new Dictionary<int, Mutex>();

        EsxPerfCollectorErrors _errorStorage;
        private HostsMModeContext _hostContext;
        private long _recommendedvCPUPerCore;

        Dictionary<String, IObserver<State>> _reporter;
        StateTracker _provider;
        private Dictionary<String, Dictionary<String, String>> _hostVSwitchNameKey = new Dictionary<string, Dictionary<string, string>>();
        protected bool _monitorDatastoresForDirectHostCollectorFlag = false;
        protected List<String> _esxHbaDeviceNames;
        protected ICollectorsStrategy<VimClient> _esxSecurityProfileStrategy;

        protected Dictionary<String, Object> _vsan = new Dictionary<string, Object>();

        /// <summary>
        /// Construction order matters here. Fields and maps are filled first, then listeners are
        /// registered, then onSettingsChange loads settings. invalidateInventory runs last and
        /// resets _mgmtProperties and the datastore maps.
        /// </summary>
        public EsxPerfCollector(Target t, ixtaNex.FrontEnds.BaseFE frontEnd, Configuration config, CapabilityMgmt capabilityList)
          : base(t, frontEnd, config, capabilityList)
        {
            // GetType().Name gives the runtime type name, so a subclass is reported under its own
            // name in the listener name below.
            _className = this.GetType().Name;
            _client = null;
            _clusterList = null;
            _oldCpuData = new CpuVault();
            // Marks the limit as unset, so that the onSettingsChange call at the end of the
            // constructor computes it from the current time.
            _connectLimit = NOT_SPECIFIED_DATE;
            _mgmtProperties = new Hashtable();
            _localDatastores = new Hashtable();
            _oldSwapout = new Hashtable(100, .8f);
            _oldSwapin = new Hashtable(100, .8f);
            _vMotions = new Hashtable(100, .8f);
            _hostMetricsState = new Hashtable();
            _errorStorage = new EsxPerfCollectorErrors(t, frontEnd);
            // Keys are the old connection state followed directly by the new one. For example,
            // "connected" then "notResponding" gives "connectednotResponding". A pair with no
            // entry, such as an unchanged state, has no event id.
            _hostConnectStateMap = new Hashtable();
            _hostContext = new HostsMModeContext(_frontEnd);
            _esxSecurityProfileStrategy = new EsxSecurityProfileStrategy();


            // Define a mapping for host state to event id.
            _hostConnectStateMap["unknownconnected"] = "VP030";
            _hostConnectStateMap["unknowndisconnected"] = "VP031";
            _hostConnectStateMap["unknownnotResponding"] = "VP032";
            _hostConnectStateMap["connecteddisconnected"] = "VP033";
            _hostConnectStateMap["connectednotResponding"] = "VP034";
            _hostConnectStateMap["disconnectedconnected"] = "VP035";
            _hostConnectStateMap["disconnectednotResponding"] = "VP036";
            _hostConnectStateMap["notRespondingconnected"] = "VP037";
            _hostConnectStateMap["notRespondingdisconnected"] = "VP038";
            // Uses the same key scheme as the host map, with the old power state concatenated to
            // the new one. "poweredOn" followed by "suspended" gives "poweredOnsuspended".
            _powerStateMap = new Hashtable();
            _powerStateMap["unknownpoweredOn"] = "EC519";
            _powerStateMap["unknownsuspended"] = "EC529";
            _powerStateMap["poweredOnpoweredOff"] = "EC501";
            _powerStateMap["poweredOnsuspended"] = "EC521";
            _powerStateMap["poweredOffpoweredOn"] = "EC510";
            _powerStateMap["poweredOffsuspended"] = "EC520";
            _powerStateMap["suspendedpoweredOn"] = "EC512";
            _powerStateMap["suspendedpoweredOff"] = "EC502";
            _reporter = new Dictionary<string, IObserver<State>>();
            _provider = new StateTracker();
            // Produces, for example, "EsxPerfCollector [esx01]" for a target whose hostname is
            // esx01. The same name is used for both listener registrations.
            String monName = _className + " [" + _t.hostname + "]";
            Notify.addShutdownListener(monName, this, 5);
            Notify.addSettingsListener(monName, this);

            onSettingsChange();
            // At this point _mgmtProperties holds no host cache, so the method only installs empty
            // caches.
            invalidateInventory(); //init important caches for stats
        }

        /// <summary>
        /// Re-reads all registry-backed settings. It runs once from the constructor and again on
        /// every settings notice. Values fall back to the defaults given when they are absent: port
        /// 514 for syslog, 22 for SSH, true for the sensor flags.
        /// </summary>
        public virtual void onSettingsChange()
        {
            RegistryAccess reg = RegistryAccess.getInstance();
            // Per-server values are read under Config/VIServers/<hostname>. Global values are read
            // under Collector/GlobalSettings.
            _isMetrics = reg.getBoolean("Config/VIServers/" + _t.hostname, "Metrics", false);
            // refresh connection to prevent session idle timeout
            _refreshConnect = reg.getInt("Collector/GlobalSettings", "RefreshConnect", 0);
            // Example: with RefreshConnect set to 30, the limit becomes the current time plus 30
            // minutes. With the default of 0, the limit is the current time.
            if (_connectLimit == NOT_SPECIFIED_DATE)
                _connectLimit = DateTimeUtil.Now().AddMinutes(_refreshConnect);
            _syslogPort = reg.getInt("Collector/GlobalSettings", "SyslogPort", 514);
            _sshPort = reg.getInt("Collector/GlobalSettings", "SSHPort", 22);
            String aux = reg.getString("Collector/GlobalSettings", "SSHOptions", "0");
            // An empty string leaves _sshOptions unchanged. A value that is not an integer makes
            // int.Parse throw out of this method.
            if (!string.IsNullOrEmpty(aux))
            {
                _sshOptions = int.Parse(aux.Trim());
            }
            _useRealTime = reg.getBoolean("Collector/GlobalSettings", "UseRealTime", _realTimeDefault);
            _enableStatusOnlySensors = reg.getBoolean("Collector/GlobalSettings", "EnableStatusOnlySensors", true);
            _enableFanSensors = reg.getBoolean("Collector/GlobalSettings", "EnableFanSensors", true);
            SoapLoggerExtension.setLogging((reg.getBoolean("Collector/GlobalSettings", "EnableSoapLogging", false)));
            _enableHostDiscovery = reg.getBoolean("Collector/GlobalSettings", "EnableHostDiscovery", true);
            _datastoreMonitor = RegistryAccess.getInstance().getBoolean("Config/VIServers/" + _t.hostname, "Datastores", false);
            _maxLatencySpikesInSeconds = RegistryAccess.getInstance().getInt("Collector/GlobalSettings", "MaxLatencySpikesInSeconds", 0);
            _demoMode = reg.getBoolean("Collector", "DemoMode", false);
            // _demoMembers is created only once, so members survive later settings changes.
            // _demoFamilies below is replaced with an empty table on every call.
            if (_demoMode && _demoMembers == null)
                _demoMembers = new Hashtable(1000);
            _demoFamilies = new Hashtable(32);
            // Creates the configuration if it is missing, then reloads it on every settings
            // change.
            if (_config == null)
                _config = new Configuration();
            _config.loadConfiguration();
        }

        /// <summary>
        /// Maps the connected client's typeId string to an API level. Several typeId families map
        /// to the same VcVersion value. A null client, or any typeId not listed, returns
        /// VcVersion.invalid.
        /// </summary>
        public VcVersion getVersionApi()
        {
            if (_client != null)
            {
              
                if (_client.typeId == "ESX:api2" ||
                     _client.typeId == "VC:api2" ||
                     _client.typeId == "VC:api1" ||
                     _client.typeId == "ESX:api0")
                {
                    return VcVersion.api2;
                }
                else if (_client.typeId == "ESXi:api25" ||
                    _client.typeId == "ESX:api25" ||
                    _client.typeId == "VC:api25")
                {
                    return VcVersion.api25;
                }
                else if (_client.typeId == "ESXi:api4" ||
                    _client.typeId == "ESX:api4" ||
                    _client.typeId == "VC:api4")
                {
                    return VcVersion.api4;
                }
                else if (_client.typeId == "ESXi:api5" ||
                    _client.typeId == "ESX:api5" ||
                    _client.typeId == "VC:api5")
                {
                    return VcVersion.api5;
                }
                else if (_client.typeId == "ESXi:api6" ||
                   _client.typeId  == "ESX:api6" ||
                   _client.typeId  == "VC:api6")
                {
                    return VcVersion.api5;
                }

                else if (_client.typeId == "ESXi:api7" ||
                   _client.typeId == "ESX:api7" ||
                   _client.typeId == "VC:api7")
                {
                    return VcVersion.api7;
                }

                else if (_client.typeId == "ESXi:api8" ||
                   _client.typeId == "ESX:api8" ||
                   _client.typeId == "VC:api8")
                {
                    return VcVersion.api7;
                }
            }
            return VcVersion.invalid;
        }


        /// <summary>
        /// The base call runs first so that _t holds the new target. The previous target is
        /// captured beforehand so the two can be compared.
        /// </summary>
        public override void setTarget(Target t)
        {
            Target old = _t;

            // Call base to get correct FullTarget class
            base.setTarget(t);

            // client has changed disconnect from the server
            if (old != null && (old.CompareTo(t) != 0))
            {
                // Runs only when a previous target existed and CompareTo reports a different
                // target. The status is set to unknown and the old session is dropped. The first
                // assignment, when old is null, keeps any connection.
                TargetManager.getInstance().setStatus(t.hostname, "unknown", FullTarget.statusType.m);
                disconnectFromServer("setTarget", null);
            }
        }

        /// <summary>
        /// Discards the cached management properties, the LUN-to-datastore map and the
        /// datastore-to-host map. Only the host cache survives: it moves under the old_host key,
        /// and every other cache entry is dropped.
        /// </summary>
        public override void invalidateInventory()
        {
            NTrace.post(4, TID, "invalidateInventory");

            // If there is no host cache, nothing is carried over and the cache table starts empty.
            if ((_mgmtProperties != null) && (_mgmtProperties.ContainsKey(PropertyCaches.host)))
            {
                Hashtable oldcaches = new Hashtable();
                oldcaches.Add(PropertyCaches.old_host,
                   _mgmtProperties[PropertyCaches.host]);
                _mgmtProperties = oldcaches;
            }
            else
                _mgmtProperties = new Hashtable();

            _lunToDatastore = new Dictionary<String, Object[]>();
            _datastoresHost = new Hashtable();
        }

        /// <summary>
        /// True when _conf is null, or when any VM setting (stats, properties, network stats, disk
        /// stats or disk properties) is nonzero. buildTopology deletes VMs from the tree only when
        /// this returns false.
        /// </summary>
        public bool NeedSupportVm()
        {
            return (_conf == null ||
                    (_conf.VMStats != 0 ||
                    _conf.VMProperties != 0 ||
                    _conf.VMNetStats != 0 ||
                    _conf.VMDiskStats != 0 ||
                    _conf.VMDiskProperties != 0));
        }


        /// <summary>
        /// Returns the pruned topology. Inclusion lookups use the lowercased node name for the
        /// first group of nodes and the managed object reference value for the second group. Errors
        /// while pruning are logged, and the partially pruned tree is still returned.
        /// </summary>
        public virtual Topology buildTopology(Hashtable inclusions)
        {

            NTrace.post(3, TID, "buildTopology: begin " + _t.hostname);

            Topology topo = null;
            // Any failure while fetching the tree drops the connection and rethrows. Only
            // ConnectionLostException passes its exception on to disconnectFromServer; every other
            // failure passes null.
            try
            {
                topo = VimUtil.buildTopology(_client, true, _t._datastoreCollector);
                topo.IsConnectionLost = false;
            }
            catch (ConnectionLostException e)
            {
                disconnectFromServer("buildTopology", e);
                throw;
            }
            catch (Exception)
            {
                disconnectFromServer("buildTopology", null);
                throw;
            }

            if (!topo.IsConnectionLost)
            {
                //Get the entire list of hosts and clusters from the inclusions
                Hashtable inclHosts = TargetManager.getInstance().getInclusionsHostCluster(_t);
                // inclHosts is searched by value and inclClusters by key, both with a node's
                // managed object reference value.
                Hashtable inclClusters = TargetManager.getInstance().getInclusionsCluster(_t);

                _licensedHosts = TargetManager.getInstance().getLicensedHosts(_t.hostname);
                // Despite its name, this list holds the HostSystem nodes found below the root.
                List<TopologyNode> clusters = topo.GetChildren(topo.Root, TopologyNode.NodeTypeEnum.HostSystem, true);

                TargetManager targetManager = TargetManager.getInstance();
                // Despite its name, this list holds ClusterComputeResource and ComputeResource
                // nodes.
                List<TopologyNode> hosts = topo.GetChildren(topo.Root, TopologyNode.NodeTypeEnum.ClusterComputeResource, true);
                hosts.AddRange(topo.GetChildren(topo.Root, TopologyNode.NodeTypeEnum.ComputeResource, true));

                //Remove deleted/unlicensed hosts from topo
                try
                {
                    // The lists are reused across builds but cleared here, so after the call they
                    // describe only this build's removals.
                    if (_deletedNodeList == null)
                    {
                        _deletedNodeList = new HashSet<TopologyNode>();
                    }
                    else
                    {
                        _deletedNodeList.Clear();
                    }

                    if (_deletedHostWithoutClusterList == null)
                    {
                        _deletedHostWithoutClusterList = new List<TopologyNode>();
                    }
                    else
                    {
                        _deletedHostWithoutClusterList.Clear();
                    }

                   
                    // Each HostSystem node is either removed when excluded, or kept with its VMs
                    // trimmed when VM data is not needed.
                    foreach (TopologyNode c in clusters)
                    {
                        // A per-node try/catch lets one bad node be logged without stopping the
                        // rest of the loop. The inclusion key is the lowercased name, so "ESX01"
                        // matches an entry for "esx01".
                        try
                        {
                            //Check if node is specified in inclusions list
                            if (!inclusions.ContainsKey(c.Name.ToLower()))
                            {
                                //Not included: remove node from topo, delete outdated cached values
                                NTrace.post(3,
                                            TID,
                                            String.Format("buildTopology: node '{0}' is excluded.", c.Name));

                                // Only a node under a cluster that also appears in _licensedHosts
                                // is recorded, together with its VMs. A node whose parent is not a
                                // cluster goes to the other list, and a node with no parent is
                                // deleted without being recorded.
                                if (c.Parent != null)
                                {
                                    if (c.Parent.Type == TopologyNode.NodeTypeEnum.ClusterComputeResource)
                                    {
                                        if (_licensedHosts.Contains(c.Id))
                                        {
                                            _deletedNodeList.UnionWith(topo.GetVmFromHost(c.Id));

                                            _deletedNodeList.Add(c);
                                        }
                                    }
                                    else
                                    {
                                        _deletedHostWithoutClusterList.Add(c);
                                    }
                                }

                                // The node is removed from the tree in every excluded case. The
                                // continue then skips the VM trimming below.
                                topo.DeleteNode(c.Id);
                                continue;
                            }

                            //Check if child VMs should be removed (VMs are not collected)
                            if (!NeedSupportVm())
                                if (c.Parent != null && c.Parent.Type == TopologyNode.NodeTypeEnum.ClusterComputeResource)
                                {
                                    //Delete child VMs from topo

                                    List<TopologyNode> vmsFromHost = topo.GetVmFromHost(c.Id);

                                    // Trimming applies only to included nodes whose parent is a
                                    // cluster. Their VMs are deleted from the tree and also
                                    // recorded as deleted.
                                    foreach (TopologyNode vmFromHost in vmsFromHost)
                                    {
                                        topo.DeleteNode(vmFromHost.Id);
                                    }

                                    _deletedNodeList.UnionWith(vmsFromHost);
                                }

                        }
                        catch (Exception e)
                        {
                            NTrace.post(1, TID, "Process host list failed, " + e);
                        }
                    }

                    // Second pass, over cluster and compute-resource nodes. A node is excluded
                    // only when neither inclusion table references its managed object reference
                    // value.
                    foreach (TopologyNode h in hosts)
                    {
                        // A node listed in either table, for example as a cluster key, is kept.
                        // Errors are logged per node with a message of their own.
                        try
                        {
                            //Check if host is specified in inclusions list
                            if (!inclHosts.ContainsValue(((ManagedObjectReference)h.Payload).Value) &&
                                !inclClusters.ContainsKey(((ManagedObjectReference)h.Payload).Value))
                            {
                                //Not included: remove host from topo, delete outdated cached values
                                NTrace.post(3,
                                            TID,
                                            String.Format("buildTopology: node '{0}' is excluded.", h.Name));

                                //Delete child VMs from topo  
                                if (h.Parent != null)
                                {
                                    // Only nodes under a cluster add themselves and their VMs to
                                    // _deletedNodeList. Nodes under other parents are deleted
                                    // silently.
                                    if (h.Parent.Type == TopologyNode.NodeTypeEnum.ClusterComputeResource)
                                    {
                                        _deletedNodeList.UnionWith(topo.GetVmFromHost(h.Id));
                                        _deletedNodeList.Add(h);
                                    }
                                }
                                  

                                topo.DeleteNode(h.Id);

                                //Remove instances associated with the deleted host
                                List<TopologyNode> counters = topo.GetChildren(h, TopologyNode.NodeTypeEnum.HostSystem, true);

                                // Child HostSystem nodes of the excluded node are also deleted
                                // from the tree and added to _deletedNodeList.
                                foreach (TopologyNode counter in counters)
                                {
                                    topo.DeleteNode(counter.Id);
                                }

                                _deletedNodeList.UnionWith(counters);

                                continue;
                            }


                            //Host is "specified", remove/keep VMs based on collection status
                            if (!NeedSupportVm())
                                if (h.Parent != null)
                                {
                                    // For included nodes, VMs are trimmed only when NeedSupportVm
                                    // is false and the parent is a cluster, the same rule as in
                                    // the first pass.
                                    if (h.Parent.Type == TopologyNode.NodeTypeEnum.ClusterComputeResource)
                                    {
                                        //Delete child VMs from topo

                                        List<TopologyNode> vmsFromHost = topo.GetVmFromHost(h.Id);

                                        foreach (TopologyNode vmFromHost in vmsFromHost)
                                        {
                                            topo.DeleteNode(vmFromHost.Id);
                                        }

                                        _deletedNodeList.UnionWith(vmsFromHost);
                                    }
                                }

                        }
                        catch (Exception e)
                        {
                            NTrace.post(1, TID, "Process host cluster failed, " + e);
                        }
                    }

                }
                catch (Exception e)
                {
                    // Reached only when something outside the per-node handlers throws. The error
                    // is logged under VP040, and the tree as pruned so far is still returned.
                    NTrace.error("VP040", TID, _t,
                           "buildTopology: Cannot get cpu package info, " +
                             NTrace.getMessage(e) + ", " + e.StackTrace);

                }
            }

            NTrace.post(3, TID, "buildTopology: end " + _t.hostname);
            // The returned tree reflects the inclusions at the time of the call. The deleted-node
            // lists filled above stay in place until the next build.
            return topo;
        }
    }
}
