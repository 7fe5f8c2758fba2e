/*
 * Collects hardware sensor and health readings for the hosts under one vSphere target. It does
 * this in two ways: a CIM query engine running on a background task, and a direct property
 * retrieval of each host's runtime and configManager for hosts the engine cannot cover or that
 * return no numeric sensors. RetrieveSensors selects the hosts, builds one web client holder per
 * CIM host and starts the engine, handing it ResultHandler for its results. ResultHandler runs
 * HostTaskResultHandler, then HostCimQueryResultHandler, then tries to disconnect. Both paths end
 * in ProcessSensorsData, which builds sensor stats from the per-host cache in _runtimeProperties,
 * publishes them and stores them as SensorsQuery. The ActiveTask flag of the shared
 * HostSensorsImpl keeps a new run from starting, and result handling waits until that flag is
 * clear.
 */
namespace zenleVan.Collectors
{
    using ixtaNex;
    using ixtaNex.Collectors;
    using static ixtaNex.Topology;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using LandaRia.CimMonitor;
    using CimQueryInterface = LandaRia.CimMonitor.CimQueryInterface;
    using CimUtil = LandaRia.CimMonitor.CimUtil;
    using ThreadSafeDictionary = ixtaNex.ThreadSafeDictionary;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Owns its own client connection, separate from the EsxPerfCollector it is given. It takes
    /// from that collector the target (_t), the front end used for publishing and events, and the
    /// demo-mode tables.
    /// </summary>
    public class EsxSensCollector : IDisposable
    {
        #region Fileds
        /// <summary>
        /// Tag passed to every NTrace call in this class.
        /// </summary>
        private const string TID = "SENS";
        /// <summary>
        /// Created lazily by CheckServerConnection under _clientLock. DisconnectFromServer and
        /// Dispose set it back to null, so the next RetrieveSensors call reconnects.
        /// </summary>
        private VimClient _client;
        /// <summary>
        /// Source of the target host name, the front end that receives sensors and events, and the
        /// demo-mode state read by DemoStatus.
        /// </summary>
        private EsxPerfCollector _collector;
        // all host sensors using non-blocking reading
        private Hashtable _sensorStats = new Hashtable();
        // host properties cache
        private Hashtable _runtimeProperties = new Hashtable();
        /// <summary>
        /// Delegate bound to ResultHandler and handed to the engine on each run.
        /// </summary>
        private CimQueryInterface.ResultEvent _sensorsQueryResultEvent;
        /// <summary>
        /// Held by RetrieveSensors while it sets up a run and by HostTaskResultHandler while it
        /// consumes results, so the two never overlap.
        /// </summary>
        private ReaderWriterLockSlim _sensorsQueryLock = new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);
        /// <summary>
        /// Serializes HostCimQueryResultHandler's merges into _cimQueryResult.
        /// </summary>
        private ReaderWriterLockSlim _cimQueryLock = new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);
        /// <summary>
        /// Guards only the swap of the _sensorStats reference through SensorsQuery.
        /// </summary>
        private ReaderWriterLockSlim _getSensorsResult = new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);
        // Cim query result which writed by Workerthread and read by CollectionTask
        private Dictionary<string, object> _cimQueryResult = new Dictionary<string, object>();
        /// <summary>
        /// Property name requested from the server ("runtime"). It is also the key under which each
        /// host's HostRuntimeInfo sits in its cached property table, so both uses must stay equal.
        /// </summary>
        private string _sensorsQueryPropId = "runtime";
        /// <summary>
        /// Latest host list from RetrieveSensors. PutPropertiesCache evicts cached hosts whose Id
        /// is no longer in it.
        /// </summary>
        private List<TopologyNode> _topoNodes = new List<TopologyNode>();
        /// <summary>
        /// Serializes creation of _client in CheckServerConnection.
        /// </summary>
        private ReaderWriterLockSlim _clientLock = new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);
        //using a default class provider.
        private StateTracker _provider;
        /// <summary>
        /// One StateReporter per host name, created the first time that host yields numeric sensor
        /// info.
        /// </summary>
        private Dictionary<string, StateReporter> _reporter;
        /// <summary>
        /// Created on the first runtime retrieval against an API version of 3 or higher. It picks
        /// which hosts get their health status refreshed.
        /// </summary>
        private HealthBalance _htb;
        /// <summary>
        /// Sensor query classes loaded by LoadSensorsClass. Each host holder receives its own clone
        /// of this queue, so the engine's use of a clone leaves this queue's count unchanged.
        /// </summary>
        Queue _queryClass;
        Queue _simpleQueryClass;

        // host id - host name dictionary
        private Dictionary<string, string> _hostIdNameDict = new Dictionary<string, string>();
        #endregion

        #region Impliments
        /// <summary>
        /// Only wires up the result delegate and the state tracking objects. _client stays null
        /// until RetrieveSensors calls CheckServerConnection.
        /// </summary>
        public EsxSensCollector(VimClient client, EsxPerfCollector collector)
        {
            this._collector = collector;
            _sensorsQueryResultEvent = new CimQueryInterface.ResultEvent(ResultHandler);
            _reporter = new Dictionary<string, StateReporter>();
            _provider = new StateTracker();
        }

        /// <summary>
        /// Both registry flags default to false. MonitorCIMforDirectHost decides in MakeSensorsTask
        /// whether a directly connected ESX host goes through CIM, so this must run before
        /// RetrieveSensors for the setting to apply.
        /// </summary>
        public void SetregFlags()
        {
            EnableCIMXML = RegistryAccess.getInstance().getBoolean("Collector/GlobalSettings", "HardwareSensors", false);
            MonitorCIMforDirectHost = RegistryAccess.getInstance().getBoolean("Collector/GlobalSettings", "MonitorCIMforDirectHost", false);
        }

        /// <summary>
        /// One collection cycle. If a previous engine run is still marked active, the cycle is
        /// skipped with a trace. Otherwise, under _sensorsQueryLock, it connects, marks the engine
        /// active, builds holders and starts the engine task. If no holder was built but some hosts
        /// were routed to the API, those hosts are processed right away. Example: an ESX client
        /// with MonitorCIMforDirectHost false sends every connected host to the API list, so
        /// ProcessSensorsData runs synchronously and the finally block clears ActiveTask.
        /// </summary>
        public void RetrieveSensors(List<TopologyNode> topoNodes)
        {
            try
            {
                // Filled by MakeSensorsTask with connected, version-eligible hosts that are not
                // routed to CIM.
                List<TopologyNode> forApiRequestHosts = new List<TopologyNode>();

                if (!_hostSensImp.ActiveTask)
                {
                    Task t;
                    using (var writeLock = new ThreadSafeDictionary.WriteLock(_sensorsQueryLock))
                    {
                        // Stored before any cache writes, so PutPropertiesCache evicts against
                        // this cycle's host list.
                        _topoNodes = topoNodes;
                        var cimQueryShell = new HashSet<CimQueryInterface.WebClientDetailsHolder>();

                        // Must come before MakeSensorsTask, which reads _client.typeId and
                        // _client.getService().
                        CheckServerConnection();

                        try
                        {
                            // Set before the engine starts. A concurrent RetrieveSensors then
                            // skips, and DisconnectFromServer returns early while the flag stays
                            // set.
                            _hostSensImp.ActiveTask = true;

                            // Check query class was loaded, or examine query class files
                            if (LoadSensorsClass())
                            {
                                // Make tasks regarding CIM class request
                                cimQueryShell = MakeSensorsTask(topoNodes, forApiRequestHosts);

                                // Run the sensors query engine
                                t = new Task(
                                        () =>
                                        {
                                            // The engine receives every holder plus the
                                            // ResultHandler delegate for delivering its results.
                                            _hostSensImp.RunTask(cimQueryShell, _sensorsQueryResultEvent, "SensorQuery");
                                        });
                                // The task runs independently of the write lock, which is released
                                // as soon as this method leaves the using block.
                                t.Start();
                            }

                            // if there is a host not to request sensors to CIM
                            if (forApiRequestHosts.Count > 0 && cimQueryShell.Count == 0)
                            {
                                // The same list is passed as both API hosts and connected hosts.
                                // With an empty holder set, ProcessSensorsData takes its else
                                // branch: PostCimProblemEvt has nothing to report, and
                                // RetrieveRuntimeProperties fills the cache that sensor building
                                // then reads.
                                ProcessSensorsData(forApiRequestHosts, forApiRequestHosts, cimQueryShell);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any failure during setup clears the flag, so the next cycle is not
                            // blocked.
                            NTrace.post(1, TID, "RetrieveSensors failed, " + ex);
                            _hostSensImp.ActiveTask = false;
                        }
                        finally
                        {
                            // With no holders, no engine run will ever report back, so the flag
                            // must be cleared here. When holders exist, the flag stays set while
                            // the engine runs.
                            if (cimQueryShell.Count == 0)
                            {
                                _hostSensImp.ActiveTask = false;
                            }
                        }
                    }
                }
                else
                {
                    // Reached while a previous engine run is still marked active.
                    NTrace.post(3, TID, "retrieveSensors skip");
                }
            }
            catch (Exception e)
            {
                // Also catches failures from taking the lock or connecting. The flag is cleared
                // for the same reason as the inner handler.
                NTrace.post(1, TID, "RetrieveSensors total failed, " + e);
                _hostSensImp.ActiveTask = false;
            }
        }

        /*
         * thread safe for cim query result
         */
        private void HostCimQueryResultHandler(HashSet<CimQueryInterface.WebClientDetailsHolder> webClients)
        {
            try
            {
                List<string> classList;

                // Runs under _cimQueryLock and only once the engine is no longer marked active.
                // For each holder that had a ticket and did not need a retry, it parses that
                // host's single-query XML and merges it into _cimQueryResult.
                using (var writeLock = new ThreadSafeDictionary.WriteLock(_cimQueryLock))
                {
                    if (!_hostSensImp.ActiveTask)
                    {
                        // Only classes in this list survive the merge in PutCimQueryResult.
                        classList = CimUtil.Util.GetInstance().SimpleClassLsit;
                        try
                        {
                            foreach (CimQueryInterface.WebClientDetailsHolder webClient in
                                webClients.Where(client => !client.MustRetry))
                            {
                                if (webClient.Ticket != null)
                                {
                                    // Engine results are looked up by the ticket's host name, but
                                    // the parsed data is keyed by the host node's Id.
                                    var xmlParsedFromRes = ParseCimQueryXml(
                                        _hostSensImp.QueryResult[webClient.Ticket.HostName].SingleQueryResult,
                                        webClient.HostNode.Id);

                                    // One failing holder aborts the remaining holders of this
                                    // call; the catch below only logs it.
                                    PutCimQueryResult(xmlParsedFromRes, classList);
                                }
                            }
                        }
                        catch (Exception hostQueryException)
                        {
                            NTrace.post(1, TID, "HostCimQueryResultHandler failed, [" +
                                (null != _collector ? _collector._t.hostname : "") + "] " + hostQueryException);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                NTrace.post(1, TID, "HostSingleQueryResultHandler common failed, " + e.Message);
            }
        }

        /// <summary>
        /// Merges parsed results shaped class → host Id → (property → value) into _cimQueryResult,
        /// dropping classes not in cl. For a class already present, the new host entries are added
        /// or overwrite existing ones. Otherwise the whole class map is adopted. Example: existing
        /// {"X": {"h2": …}} merged with {"X": {"h1": …}} gives {"X": {"h1": …, "h2": …}}.
        /// </summary>
        private void PutCimQueryResult(Dictionary<string, object> retVal, List<string> cl)
        {
            object _tempValue;
            Dictionary<string, Dictionary<string, string>> _tempRetValue;

            foreach (var key in retVal.Keys)
            {
                if (cl.Contains(key))
                {
                    _tempValue = new Object();
                    if (_cimQueryResult.TryGetValue(key, out _tempValue))
                    {
                        // The incoming value must have the nested dictionary shape built by
                        // ParseCimQueryXml, or the cast throws.
                        _tempRetValue = (Dictionary<string, Dictionary<string, string>>)retVal[key];
                        foreach (var _class in _tempRetValue.Keys)
                        {
                            ((Dictionary<string, Dictionary<string, string>>)_tempValue)[_class] = _tempRetValue[_class];
                        }
                    }
                    else
                    {
                        _cimQueryResult[key] = retVal[key];
                    }
                }
            }
        }

        /// <summary>
        /// For each class in the engine's XML cache, reads its INSTANCE elements into one flat
        /// property table stored under the second parameter, which the caller passes as the host
        /// node Id. A class whose cached document is null is left out of the result entirely.
        /// </summary>
        private Dictionary<string, object> ParseCimQueryXml(ThreadSafeDictionary.SynchronizationDictionary<string, System.Xml.XmlDocument> cache, string hostName)
        {
            Dictionary<string, object> retVal = new Dictionary<string, object>();
            Dictionary<string, Dictionary<string, string>> retValue;
            Dictionary<string, string> rval;
            System.Xml.XmlDocument cachedVal;
            System.Xml.XmlNodeList nodelist;
            string sn;

            foreach (string sClass in cache.Keys)
            {
                retValue = new Dictionary<string, Dictionary<string, string>>();
                rval = new Dictionary<string, string>();
                cachedVal = cache[sClass];

                if (null != cachedVal)
                {
                    // INSTANCE elements are found anywhere in the document, not only as direct
                    // children.
                    nodelist = cachedVal.GetElementsByTagName("INSTANCE");
                    // Any class name containing CIM_Chassis is reduced to a single SerialNumber
                    // entry instead of the full property set.
                    if (sClass.Contains("CIM_Chassis"))
                    {
                        sn = ParseCimChassis(nodelist);
                        rval["SerialNumber"] = sn;
                    }
                    else
                    {
                        foreach (System.Xml.XmlNode node in nodelist)
                        {
                            if (null != node && 0 < node.ChildNodes.Count)
                            {
                                foreach (System.Xml.XmlNode childNode in node.ChildNodes)
                                {
                                    if (null != childNode.Attributes && 0 < childNode.Attributes.Count)
                                    {
                                        // The first attribute's value becomes the property name.
                                        // Because all instances share one table, a later instance
                                        // overwrites an earlier one with the same name. Example: a
                                        // child with NAME="Model" and inner text "X" yields
                                        // rval["Model"] = "X".
                                        rval[childNode.Attributes[0].Value] = childNode.InnerText;
                                    }
                                }
                            }
                        }
                    }

                    retValue[hostName] = rval;
                    retVal[sClass] = retValue;
                }
            }

            return retVal;
        }

        /// <summary>
        /// Builds one serial string from all chassis instances, splitting serials by their
        /// PackageType. Example: (A, 16) and (B, 3) give "A(Chassis B)". Only (B, 3) gives "B". No
        /// non-empty serials, or any exception, give an empty string.
        /// </summary>
        private string ParseCimChassis(System.Xml.XmlNodeList nodelist)
        {
            try
            {
                List<string> serials = new List<string>();
                List<string> chassisSerials = new List<string>();
                foreach (System.Xml.XmlNode node in nodelist)
                {
                    string sn = string.Empty;
                    // Stays 0 when PackageType is absent or not an integer, which puts that serial
                    // in chassisSerials.
                    int packageType = 0;
                    if (null != node && 0 < node.ChildNodes.Count)
                    {
                        foreach (System.Xml.XmlNode childNode in node.ChildNodes)
                        {
                            if (null != childNode.Attributes && null != childNode.Attributes["NAME"])
                            {
                                if ("SerialNumber" == childNode.Attributes["NAME"].Value)
                                    sn = childNode.InnerText;
                                else if ("PackageType" == childNode.Attributes["NAME"].Value)
                                    int.TryParse(childNode.InnerText, out packageType);
                            }
                        }
                    }

                    // Instances without a serial contribute nothing, whatever their type.
                    if (!string.IsNullOrEmpty(sn))
                    {
                        if (16 == packageType)
                        {
                            serials.Add(sn);
                        }
                        else
                        {
                            chassisSerials.Add(sn);
                        }
                    }
                }

                if (0 < serials.Count)
                {
                    // Serials are comma-joined with no spaces, e.g. "A,C".
                    var serial = string.Format("{0}", string.Join(",", serials));
                    if (0 < chassisSerials.Count)
                        serial += string.Format("(Chassis {0})", string.Join(",", chassisSerials));
                    return serial;
                }
                else if (0 < chassisSerials.Count)
                    return string.Format("{0}", string.Join(",", chassisSerials));
            }
            catch (Exception ex)
            {
                NTrace.post(4, TID, "ParseCimChassis failed, " + ex);
            }

            return string.Empty;
        }

        /// <summary>
        /// Connects only when no client exists, so repeated cycles reuse one connection until
        /// something disconnects it.
        /// </summary>
        private void CheckServerConnection()
        {
            using (var writeLock = new ThreadSafeDictionary.WriteLock(_clientLock))
            {
                if (null == _client)
                {
                    NTrace.post(3, TID, "ConnectToServer [" + this._collector._t.hostname + "]");
                    _client = new VimClient();
                    _client.connect(this._collector._t, true);
                }
            }
        }

        /// <summary>
        /// Reloads the queue from CimUtil only when it is missing or empty. A false return makes
        /// RetrieveSensors build no holders and start no engine.
        /// </summary>
        private bool LoadSensorsClass()
        {
            if (null == _queryClass || 0 == _queryClass.Count)
            {
                _queryClass = CimUtil.Util.GetInstance().SensorsQueue;

                return 0 < _queryClass.Count;
            }

            return true;
        }

        /// <summary>
        /// Same reload rule as LoadSensorsClass, applied to the simple query queue.
        /// </summary>
        private bool LoadSimpleQueryClass()
        {
            if (null == _simpleQueryClass || 0 == _simpleQueryClass.Count)
            {
                _simpleQueryClass = CimUtil.Util.GetInstance().SimpleQueryQueue;

                return 0 < _simpleQueryClass.Count;
            }

            return true;
        }

        /// <summary>
        /// Routes each host. Hosts that fail the version check or are not connected land in neither
        /// set and get no sensor data this cycle. A connected host goes to CIM when the client type
        /// starts with "VC", or starts with "ESX" with MonitorCIMforDirectHost set. Every other
        /// connected host goes to forApiRequest.
        /// </summary>
        private HashSet<CimQueryInterface.WebClientDetailsHolder> MakeSensorsTask(IEnumerable<TopologyNode> hosts, ICollection<TopologyNode> forApiRequest)
        {
            var wch = new HashSet<CimQueryInterface.WebClientDetailsHolder>();
            CimQueryInterface.WebClientDetailsHolder webClientHolder;
            bool checkHostMaintenanceMode;

            foreach (TopologyNode hostNode in hosts)
            {
                NTrace.post(4, TID, "CheckHostVersion host with name " + hostNode.Name + " and version " + hostNode.GetProperty(Property.vmwareVersion));
                if (CheckHostVersion(hostNode))
                {
                    if (CheckHostConnectionState(hostNode))
                    {
                        if (_client.typeId.StartsWith("VC") || (_client.typeId.StartsWith("ESX") && MonitorCIMforDirectHost))
                        {
                            // Remembered so PostCimProblemEvt can report failing hosts by name.
                            _hostIdNameDict[hostNode.Id] = hostNode.Name;

                            // A missing or unparsable maintenance-mode property leaves the flag
                            // false.
                            bool.TryParse(hostNode.GetProperty(Property.maintenanceModeEnabled), out checkHostMaintenanceMode);
                            // The host's Payload must be a ManagedObjectReference, or the cast
                            // throws and aborts the whole cycle in RetrieveSensors.
                            webClientHolder = new CimQueryInterface.WebClientDetailsHolder(
                                _client.getService(), (VimApi60.ManagedObjectReference)hostNode.Payload, checkHostMaintenanceMode)
                            {
                                HostNode = hostNode,
                                ClassQueue = _queryClass.Clone() as Queue   // Clone query class
                            };

                            wch.Add(webClientHolder);
                        }
                        else
                        {
                            forApiRequest.Add(hostNode);
                        }
                    }
                }
                else
                {
                    NTrace.post(4, TID, "CheckHostVersion Ignore host with name " + hostNode.Name);
                }
            }

            return wch;
        }

        private bool CheckHostConnectionState(TopologyNode host)
        {
            // Exact, case-sensitive match; any other state, or a missing property, counts as not
            // connected.
            return "connected" == host.GetProperty(Property.connectionState);
        }

        private bool CheckHostVersion(TopologyNode host)
        {
            // Hosts at 8.0.0 or above are skipped. A missing or malformed version string skips
            // only that host.
            Version version;
            // Examples: "7.0.3" passes; "8.0.1" and an unparsable "abc" do not.
            return Version.TryParse(host.GetProperty(Property.vmwareVersion), out version) && version < new Version("8.0.0");
        }

        /// <summary>
        /// Callers get the table published by the last ProcessSensorsData. Each cycle replaces the
        /// reference with a new table rather than changing the old one.
        /// </summary>
        public System.Collections.Hashtable SensorsQuery
        {
            get
            {
                using (var readLock = new ThreadSafeDictionary.ReadLock(_getSensorsResult))
                {
                    return _sensorStats;
                }
            }
            set
            {
                using (var writeLock = new ThreadSafeDictionary.WriteLock(_getSensorsResult))
                {
                    _sensorStats = value;
                }
            }
        }

        /// <summary>
        /// Merged CIM simple-query results, shaped class → host Id → property → value.
        /// </summary>
        public Dictionary<string, object> SingleQueryResult
        {
            get { return _cimQueryResult; }
        }

        /// <summary>
        /// Set from the HardwareSensors registry value by SetregFlags.
        /// </summary>
        public bool EnableCIMXML { get; set; }
        /// <summary>
        /// Set from the registry by SetregFlags; read by MakeSensorsTask.
        /// </summary>
        private bool MonitorCIMforDirectHost { get; set; }

        #region Event handling
        /// <summary>
        /// Called with the holders of one engine run.
        /// </summary>
        private void ResultHandler(HashSet<CimQueryInterface.WebClientDetailsHolder> webClients)
        {
            try
            {
                // HostTaskResultHandler should be called before the HostCimQueryResultHandler is called.
                HostTaskResultHandler(webClients);
                HostCimQueryResultHandler(webClients);
            }
            finally
            {
                // Always attempted. DisconnectFromServer still returns early if the engine is
                // marked active.
                DisconnectFromServer();
            }
        }

        /// <summary>
        /// Shared engine whose ActiveTask flag coordinates runs and whose QueryResult holds
        /// per-host results keyed by ticket host name.
        /// </summary>
        private CimQueryInterface.HostSensorsImpl _hostSensImp = new CimQueryInterface.HostSensorsImpl();

        /// <param name="webClients">All connected webclient holders</param>
        private void HostTaskResultHandler(HashSet<CimQueryInterface.WebClientDetailsHolder> webClients)
        {
            try
            {
                List<TopologyNode> forApiRequest, allConnectedHosts;
                Hashtable cacheForHosts;
                Hashtable sensorRuntimes;

                // Waits for RetrieveSensors to release _sensorsQueryLock and proceeds only once
                // the engine is no longer active. A holder with a ticket has its sensor result
                // parsed into a runtime object, cached under the host Id and counted as connected.
                // A holder without a ticket is only re-read through the API; because it is not in
                // allConnectedHosts, it gets no sensor stats this cycle.
                using (var writeLock = new ThreadSafeDictionary.WriteLock(_sensorsQueryLock))
                {
                    if (!_hostSensImp.ActiveTask)
                    {
                        try
                        {
                            forApiRequest = new List<TopologyNode>();
                            allConnectedHosts = new List<TopologyNode>();

                            foreach (CimQueryInterface.WebClientDetailsHolder webClient in webClients)
                            {
                                // A fresh table for each holder, because PutPropertiesCache adopts
                                // the passed table itself when no host cache exists yet.
                                cacheForHosts = new Hashtable();
                                if (null != webClient.Ticket)
                                {
                                    sensorRuntimes = new Hashtable() {
                                        {_sensorsQueryPropId,
                                            _hostSensImp.ParseResult(_hostSensImp.QueryResult[webClient.Ticket.HostName].SensorsQueryResult, webClient.Ticket.HostName) } };

                                    cacheForHosts.Add(webClient.HostNode.Id, sensorRuntimes);
                                    PutPropertiesCache(PropertyCaches.host, cacheForHosts);

                                    // A host counts as connected even if it is also queued for the
                                    // API. The API refresh then overwrites its cached runtime
                                    // before sensor stats are built.
                                    allConnectedHosts.Add(webClient.HostNode);

                                    // API로 호스트 센서값을 가져오는 경우는 CIM 쿼리가 실패했거나
                                    // 받아온 센서가 없을 때
                                    if (webClient.MustRetry || 0 == (((VimApi60.HostRuntimeInfo)sensorRuntimes[_sensorsQueryPropId])?.healthSystemRuntime?.systemHealthInfo?.numericSensorInfo?.Length ?? 0))
                                    {
                                        // Example: a runtime whose healthSystemRuntime is null
                                        // counts as zero numeric sensors, so that host is read
                                        // again through the API.
                                        forApiRequest.Add(webClient.HostNode);
                                        NTrace.post(3, "TID", "For host [" +
                                            (webClient.HostNode.Name.Contains("noname") ?
                                                webClient.HostNode.Id : webClient.HostNode.Name) +
                                                "] runtime data didn't gathered");
                                    }
                                }
                                else
                                {
                                    forApiRequest.Add(webClient.HostNode);
                                }
                            }

                            // Every holder is passed on, so PostCimProblemEvt can see each one's
                            // retry and maintenance flags.
                            ProcessSensorsData(forApiRequest, allConnectedHosts, webClients);
                        }
                        catch (Exception e)
                        {
                            NTrace.post(1, TID, "HostTaskResultHandler failed, [" +
                                (null != _collector ? _collector._t.hostname : "") + "] " + e);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                NTrace.post(1, TID, "HostTaskResultHandler total failed, " + e.Message);
            }
        }

        /*
         * forApiRequestHosts : hosts requested sensors by API call
         * allConnectedHosts : all connected hosts which responed CIM query result
         */
        private void ProcessSensorsData(List<TopologyNode> forApiRequestHosts,
            List<TopologyNode> allConnectedHosts, HashSet<CimQueryInterface.WebClientDetailsHolder> webClients)
        {
            try
            {
                // With no API hosts and at least one holder, CIM covered everything and a resolve
                // event is sent. Otherwise a problem event is considered, and the API hosts'
                // runtime properties are refreshed into the cache before stats are built. Example:
                // two API hosts and an empty holder set take the else branch, which sends no event
                // but does refresh both hosts.
                if (0 == forApiRequestHosts.Count && 0 < webClients.Count)
                    // API로 다시 요청하지 않았고, 쿼리 시도를 1회 이상 호출했음.
                    PostCimResolveEvent();
                else
                {
                    // API로 다시 요청한 호스트가 있으면 경고 이벤트 던짐.
                    PostCimProblemEvt(webClients);
                    RetrieveRuntimeProperties(forApiRequestHosts);
                }

                // MAKE SENSOR DATA
                Hashtable sensorStats = new Hashtable();
                // Each connected host's table, looked up by its Id, feeds GatherHostSensorData. A
                // host with no cached table is logged there and skipped.
                Hashtable hostProperty;
                foreach (TopologyNode connectedNode in allConnectedHosts)
                {
                    hostProperty = GetPropertiesCache(PropertyCaches.host, connectedNode.Id);
                    GatherHostSensorData(connectedNode.Id, hostProperty,
                        sensorStats, connectedNode.Name);
                }

                // The stats are published to the front end and then stored as SensorsQuery; a
                // publish failure skips the store.
                VMwareStatsCollection vmwareStats = new VMwareStatsCollection();
                vmwareStats.sensorStats = sensorStats;

                _collector._frontEnd.publishSensors(vmwareStats);

                // set host sensor data for this colelctor
                this.SensorsQuery = sensorStats;
            }
            catch (Exception e)
            {
                NTrace.post(1, TID, "ProcessData failed, [" +
                    (null != _collector ? _collector._t.hostname : "") + "] " + e.Message);
            }
        }

        /// <summary>
        /// Collector threaded version of retrieveHostProperties.  This collector owns its own
        /// connection to the VC server.
        /// </summary>
        private void RetrieveRuntimeProperties(List<TopologyNode> topoNodes)
        {
            try
            {
                // Only hosts in topoNodes are requested, so hosts served by CIM keep their cached
                // runtime from the CIM path.
                NTrace.post(3, TID, "Entered RetrieveRuntimeProperties [" + _collector._t.hostname + "]");

                // This timer is stopped only on the branch that fetches properties.
                int t_rt = Tally.startTimer("RetrieveRuntimeProperties");

                Object[] oids = VimUtil.buildMorList(topoNodes);

                Hashtable runtimeProperties = new Hashtable();
                // Requires API version 2 or higher and a client type starting with "ESX".
                // Otherwise nothing is fetched and the cache keeps what the CIM path stored.
                if (2 <= (int)_client.getVersionApi() && _client.typeId.StartsWith("ESX"))
                {
                    if (3 <= (int)_client.getVersionApi())
                    {
                        // Created once and reused, so host selection carries over between cycles.
                        if (null == _htb) _htb = new HealthBalance(false);

                        if (RegistryAccess.getInstance().getBoolean("Collector/GlobalSettings", "RefreshHealthStatus", true))
                        {
                            // When not multi-clustered, the full host list and the IntervalCount
                            // registry value (default 6) are handed in on every call.
                            if (false == _htb.IsMultiClustered) _htb.SetNewAll(topoNodes, RegistryAccess.getInstance().getInt("Collector/GlobalSettings", "IntervalCount", 6));
                            // Refreshing needs each host's configManager from an earlier
                            // retrieval, so nothing is refreshed until the host cache exists.
                            if (_runtimeProperties.ContainsKey(PropertyCaches.host))
                            {
                                IList<string> ctBox = _htb.GetActive();
                                foreach (string fn in ctBox)
                                {
                                    foreach (TopologyNode tpg in topoNodes)
                                        if (0 == string.Compare(fn, tpg.Name))
                                        {
                                            // Host names from GetActive are matched by exact Name
                                            // comparison. The cached table is looked up by the
                                            // payload reference's Value, and a miss passes null,
                                            // which ConfigManagerWrapper logs.
                                            ConfigManagerWrapper(GetPropertiesCache(PropertyCaches.host, ((VimApi60.ManagedObjectReference)tpg.Payload).Value), tpg);
                                            break;
                                        }
                                }
                            }
                        }
                    }
                    // One call fetches runtime and configManager for all listed hosts. The result
                    // is merged into the host cache, where ConfigManagerWrapper finds
                    // configManager on later cycles.
                    runtimeProperties = _client.getObjectProperties(
                        "@RetrieveProperties-3", oids, new String[] { _sensorsQueryPropId, "configManager" });

                    // put runtime and host vendor data to cache
                    PutPropertiesCache(PropertyCaches.host, runtimeProperties);

                    Tally.stopTimer(t_rt);
                    NTrace.post(3, TID,
                                "Leaving RetrieveRuntimeProperties [" +
                                    _collector._t.hostname + "] hosts=" + oids.Length);
                }
                else
                {
                    NTrace.post(3, TID, "Leaving RetrieveRuntimeProperties [" +
                        _collector._t.hostname + "]");
                }
            }
            catch (Exception e)
            {
                // Logs an error event, then drops the client (unless the engine is still marked
                // active) so the next RetrieveSensors reconnects.
                NTrace.error("VP120", TID, _collector._t, "RetrieveRuntimeProperties failed, " + e);
                DisconnectFromServer();
            }
        }

        /// <summary>
        /// Refreshes one host's health status system using the configManager from its cached
        /// property table. Failures are logged at trace level 3 and do not stop the remaining
        /// hosts.
        /// </summary>
        private void ConfigManagerWrapper(Hashtable _ht, TopologyNode _tpg)
        {
            if (2 <= (int)_client.getVersionApi())
            {
                if (null == _ht)
                {
                    NTrace.post(3, TID, "Configuration manager is null!");
                    return;
                }

                if (null != _ht["configManager"])
                {
                    int t_uhs = Tally.startTimer("@UpdateHealthStatuses");
                    try
                    {
                        NTrace.post(3, TID, "retrieveHostProperties: RefreshHealthStatusSystem for host " + _tpg.Name);
                        // The cached value must be a HostConfigManager, or the cast throws into
                        // the catch below.
                        _client.RefreshHealthStatus(((VimApi60.HostConfigManager)_ht["configManager"]).healthStatusSystem);
                    }
                    catch (Exception e)
                    {
                        NTrace.post(3, TID,
                            "retrieveHostProperties: RefreshHealthStatusSystem failed for host " +
                            _tpg.Name + ", " + NTrace.getMessage(e));
                    }
                    finally
                    {
                        Tally.stopTimer(t_uhs);
                    }
                }
            }
        }

        /// <summary>
        /// CIM retry to connect to server was succeeded event Raise
        /// </summary>
        private void PostCimResolveEvent()
        {
            try
            {
                // A normal-flavor event carrying the target host name as both subject and VC name.
                // A failure here is only traced and does not stop ProcessSensorsData.
                ixtaNex.CollectorEvent pe = new ixtaNex.CollectorEvent("SV121",   // event code
                    _collector._t.hostname, "", "", "", "");
                pe.VCName = _collector._t.hostname;
                _collector._frontEnd.internalEventCollector(pe, Event.Flavor.normal);
            }
            catch (Exception e)
            {
                NTrace.post(1, TID, "PostCimResolveEvent failed, " + e);
            }
        }

        /// <summary>
        /// root 계정 권한 문제 또는 기타 이유로 CIM query 가 어려운 호스트 존재시 경고 이벤트 Raise.
        /// </summary>
        private void PostCimProblemEvt(HashSet<CimQueryInterface.WebClientDetailsHolder> webClients)
        {
            try
            {
                // A set, so a host name listed twice is reported once.
                HashSet<string> errorHosts = new HashSet<string>();

                // CIM 쿼리를 시도했는데 실패한 경우
                // 결과를 아예 받지 못한 경우와, 못받지는 못했지만 호스트가 연결되지 않았을 경우 센서를 못받았으므로 API 를 통해 재시도함.
                foreach (CimQueryInterface.WebClientDetailsHolder webClient in webClients)
                {
                    // mocon 쿼리 퀄리티에 실패했고 mm 에 진입한경우는 evt 제외처리. 
                    // mocon에 연결하지 못하면 host connection status가 not reponding이므로
                    // 그 확인은 featching query 단계에서 수행하지 않고 호출하는 시점에서 확인함.
                    if (webClient.MustRetry && webClient.MMode == false)
                        errorHosts.Add(_hostIdNameDict[webClient.HostNode.Id]);
                }

                // 이벤트가 있으면 Raise
                string errorHostString = String.Join(", ", errorHosts);
                // An event is sent only when at least one holder needed a retry while its host was
                // not in maintenance mode. The names are joined like "esx1, esx2". A host Id
                // missing from _hostIdNameDict throws, which the catch only traces.
                if (!String.IsNullOrEmpty(errorHostString))
                {
                    ixtaNex.CollectorEvent pe = new ixtaNex.CollectorEvent("SV120",   // event code
                        _collector._t.hostname, "", "", "", errorHostString);
                    pe.VCName = _collector._t.hostname;
                    _collector._frontEnd.internalEventCollector(pe, Event.Flavor.normal);
                }
            }
            catch (Exception e)
            {
                NTrace.post(1, TID, "PostCimProblemEvt failed, " + e);
            }
        }
        #endregion

        /// <summary>
        /// Turns one host's cached runtime into stats keyed by EntityID. It writes each final
        /// status into StateManager, collects the stats into a State for the tracker, and writes
        /// them into the shared sensorStats table. The host parameter is used only in traces.
        /// </summary>
        void GatherHostSensorData(string host, Hashtable cache, Hashtable sensorStats,
            string hostName)
        {
            NTrace.post(4, TID, "Begin gatherHostSensorData, host:[" + host + "] " + hostName);

            // sensorCount is incremented before a numeric sensor's fields are filled, so it
            // includes sensors that later fail.
            int sensorCount = 0, hwStatusCount = 0;
            List<VMwareSensorStats> sensorArray = new List<VMwareSensorStats>();

            // Below API version 2, nothing is gathered and only the end trace is written.
            if (2 <= (int)this._client.getVersionApi())
            {
                try
                {
                    if (null == cache)
                    {
                        NTrace.post(1, TID, "runtime properties is null [" + hostName + "]");
                        return;
                    }
                    VimApi60.HostRuntimeInfo runtime = (VimApi60.HostRuntimeInfo)cache[this._sensorsQueryPropId];
                    if (null != runtime && null != runtime.healthSystemRuntime)
                    {
                        VimApi60.HostSystemHealthInfo hsinfo = runtime.healthSystemRuntime.systemHealthInfo;
                        if (null != hsinfo && null != hsinfo.numericSensorInfo)
                        {
                            // Created only on first use, so later cycles reuse the same reporter
                            // for a host name.
                            if (false == _reporter.ContainsKey(hostName))
                                _reporter.Add(hostName, new StateReporter(hostName));

                            // An entry with empty baseUnits and a type other than Processors,
                            // Storage, Memory or Slot/Connector is a status-only reading. It
                            // becomes a hardware stat unless its type is "Software Components" or
                            // "system", or it has no health label. All other entries become
                            // numeric sensor stats.
                            foreach (VimApi60.HostNumericSensorInfo sensor in hsinfo.numericSensorInfo)
                            {
                                // skip hardware non-numeric sensors not legacy
                                if (string.IsNullOrEmpty(sensor.baseUnits) &&
                                    0 != string.Compare(sensor.sensorType, "Processors") &&
                                    0 != string.Compare(sensor.sensorType, "Storage") &&
                                    0 != string.Compare(sensor.sensorType, "Memory") &&
                                    0 != string.Compare(sensor.sensorType, "Slot/Connector"))
                                {
                                    // config.system OR runtime.system should be ignored, it is fake hw status
                                    if (0 != string.Compare(sensor.sensorType, "Software Components")
                                        && 0 != string.Compare(sensor.sensorType, "system")
                                        && null != sensor.healthState
                                        && !string.IsNullOrEmpty(sensor.healthState.label))
                                    {
                                        // The true argument marks this as a hardware-status stat,
                                        // matching ParseHardwareStatus.
                                        VMwareSensorStats newStat = new VMwareSensorStats(true);
                                        newStat.vcName = _collector._t.hostname;
                                        newStat.hostName = hostName;
                                        newStat.sensorName = sensor.name;
                                        newStat.sensorType = sensor.sensorType;
                                        newStat._sensorName = sensor.name;
                                        // A nameless entry is still built but then skipped, so it
                                        // never reaches the table or the state.
                                        if (string.IsNullOrEmpty(newStat.sensorName))
                                        {
                                            NTrace.post(2, TID, "Ignoring sensor w/ no name");
                                            continue;
                                        }

                                        // A null healthState is already excluded by the condition
                                        // above.
                                        newStat.healthState = (sensor.healthState != null ? sensor.healthState.label.ToLower() : ""); // server #3486
                                        sensorStats[newStat.EntityID] = newStat;

                                        // DemoStatus may replace the real status. The value it
                                        // returns is what StateManager records under the hardware
                                        // family.
                                        newStat.healthState = DemoStatus(StateManager.Family.hardware, newStat.EntityID, newStat.healthState, "red");

                                        string hhw = newStat.healthState;
                                        StateManager.getInstance().set(StateManager.Family.hardware, newStat.EntityID, hhw);
                                        sensorArray.Add(newStat);
                                    }
                                }
                                else
                                {
                                    // The false argument marks a numeric sensor. Its failures are
                                    // caught per sensor, so one bad reading skips only itself.
                                    VMwareSensorStats newStat = new VMwareSensorStats(false);
                                    try
                                    {
                                        sensorCount++;

                                        newStat.vcName = _collector._t.hostname;
                                        newStat.baseUnits = (sensor.baseUnits == null) ? "" : sensor.baseUnits;
                                        newStat.hostName = hostName;
                                        // The reading is scaled by 10 to the power of unitModifier
                                        // and then rounded. Example: currentReading 4523 with
                                        // unitModifier -2 gives 45.23.
                                        double exp = Math.Pow(10, sensor.unitModifier);
                                        newStat.actualValue = Math.Round((sensor.currentReading * exp), 2);
                                        // A null healthState or label throws here; the catch below
                                        // traces it and moves on to the next sensor.
                                        newStat.healthState = sensor.healthState.label.ToLower();
                                        newStat.rateUnits = (sensor.rateUnits == null) ? "" : sensor.rateUnits;
                                        newStat.sensorType = (sensor.sensorType == null) ? "" : sensor.sensorType;
                                        newStat._sensorName = sensor.name;

                                        sensorStats[newStat.EntityID] = newStat;
                                        // Same demo substitution as for hardware, but under the
                                        // sensor family.
                                        newStat.healthState = DemoStatus(StateManager.Family.sensor, newStat.EntityID, newStat.healthState, "red");
                                        string hmetric = newStat.healthState;
                                        StateManager.getInstance().set(StateManager.Family.sensor, newStat.EntityID, hmetric);
                                        sensorArray.Add(newStat);

                                    }
                                    catch (System.Exception exc)
                                    {
                                        // Logged at level 1 and swallowed, so the remaining
                                        // sensors of the host are still gathered.
                                        NTrace.post(1, "TID", "gatherHostSensorData error sensor name " + (null != sensor ? sensor.name : "" + "unknown") + " [" + hostName + "], " + exc.Message);
                                    }
                                }
                            }

                            // CPU, memory and storage elements are appended to the same stats,
                            // each labeled with the matching sensor type.
                            if (null != runtime.healthSystemRuntime.hardwareStatusInfo)
                            {
                                ParseHardwareStatus(sensorStats, hostName, sensorArray,
                                    runtime.healthSystemRuntime.hardwareStatusInfo.cpuStatusInfo,
                                    "Processors");
                                ParseHardwareStatus(sensorStats, hostName, sensorArray,
                                    runtime.healthSystemRuntime.hardwareStatusInfo.memoryStatusInfo,
                                    "Memory");
                                ParseHardwareStatus(sensorStats, hostName, sensorArray,
                                    runtime.healthSystemRuntime.hardwareStatusInfo.storageStatusInfo,
                                    "Storage");
                            }

                            // Links the host's reporter to the shared tracker, then hands the
                            // tracker one State holding everything collected for this host.
                            _reporter[hostName].Subscribe(_provider);
                            State state = new State(sensorArray, hostName, _collector._frontEnd);
                            _provider.TrackState(state);
                        }
                    }
                }
                catch (Exception e)
                {
                    NTrace.error("VP325", TID, _collector._t,
                        "gatherHostSensorData failed, " + NTrace.getMessage(e) + ", " + e.StackTrace);
                }
            }

            NTrace.post(4, TID, "End gatherHostSensorData, host:[" + host + "] " + hostName +
                ", sensor count=" + sensorCount + ", hwStatus count=" + hwStatusCount);
        }

        /// <summary>
        /// Adds one hardware stat per element, labeled with sensorType. A null array adds nothing.
        /// An exception (for example a null status) stops the rest of this array only, because the
        /// catch is outside the loop.
        /// </summary>
        void ParseHardwareStatus(Hashtable sensorStats, string hostName, List<VMwareSensorStats> sensorArray,
            VimApi60.HostHardwareElementInfo[] runtime, string sensorType)
        {
            try
            {
                if (null != runtime)
                {
                    foreach (VimApi60.HostHardwareElementInfo hardware in runtime)
                    {
                        VMwareSensorStats newStat = new VMwareSensorStats(true);
                        newStat.vcName = _collector._t.hostname;
                        newStat.hostName = hostName;
                        newStat.sensorName = hardware.name;
                        newStat.sensorType = sensorType;
                        newStat._sensorName = hardware.name;
                        if (string.IsNullOrEmpty(newStat.sensorName))
                        {
                            NTrace.post(2, TID, "Ignoring sensor w/ no name");
                            continue;
                        }

                        newStat.healthState = hardware.status.label.ToLower();
                        sensorStats[newStat.EntityID] = newStat;
                        // Same demo substitution and StateManager write as the hardware branch of
                        // GatherHostSensorData.
                        newStat.healthState = DemoStatus(StateManager.Family.hardware, newStat.EntityID, newStat.healthState, "red");
                        string hhw = newStat.healthState;
                        StateManager.getInstance().set(StateManager.Family.hardware, newStat.EntityID, hhw);
                        sensorArray.Add(newStat);
                    }

                }
            }
            catch (Exception e)
            {
                NTrace.post(1, TID, "ParseHardwareStatus failed, " + e.Message);
            }
        }

        /// <summary>
        /// Outside demo mode, returns the real status. In demo mode, an entity already forced,
        /// keyed "family.entityId", keeps its forced status. Otherwise the first entity seen in a
        /// family not yet forced gets fakeStatus, and later entities of that family keep their real
        /// status. Example: the first hardware stat seen, "X", becomes "red" and stays red in later
        /// cycles, while other hardware stats stay real.
        /// </summary>
        private string DemoStatus(StateManager.Family family, string entityId, string trueStatus, string fakeStatus)
        {
            if (!_collector._demoMode)
                return trueStatus;

            string memberKey = family.ToString() + "." + entityId;
            string demoStatus = (string)_collector._demoMembers[memberKey];
            if (null != demoStatus)
                return demoStatus;

            string familyKey = family.ToString();
            if (_collector._demoFamilies.ContainsKey(familyKey))
                return trueStatus;

            NTrace.error("Demo", TID, "DemoStatus [" + family.ToString() + "] from " + trueStatus + " to " + fakeStatus + " for " + entityId);
            // Marking the family first means only one entity per family is ever forced.
            _collector._demoFamilies[familyKey] = ".";
            _collector._demoMembers[memberKey] = fakeStatus;
            return fakeStatus;
        }

        public virtual void DisconnectFromServer()
        {
            // Skips when there is no client or while the engine is active, so a run in progress
            // keeps its connection.
            if ((null == _client) || (null != this._hostSensImp && this._hostSensImp.ActiveTask))
            {
                return;
            }

            _client.disconnect(true);
            // Cleared so the next CheckServerConnection builds a new client.
            _client = null;

            NTrace.post(4, "TID", "EsxSensCollector disconnectFromServer end");
        }
        #endregion

        #region IDisposable members
        /// <summary>
        /// Orderly shutdown of this collector's VC connection.
        /// </summary>
        public void Dispose()
        {
            // The host name is read only when a collector is present, so the trace works without
            // one.
            NTrace.post(2, TID, "EsxSensCollector shutdown called [" +
                (null != _collector ? _collector._t.hostname : "") + "]");

            // Everything below runs only when a client exists, including closing the engine.
            if (null != _client)
            {
                if (_hostSensImp != null)
                    _hostSensImp.Close();

                _client.abort();
                _client.disconnect();
                _client = null;
            }
        }
        #endregion

        #region properties caching
        /// <summary>
        /// Two-level lookup: cache kind, then host key, then that host's property table. Returns
        /// null when either level is missing.
        /// </summary>
        protected Hashtable GetPropertiesCache(PropertyCaches p, string mor)
        {
            Hashtable propCache = (Hashtable)_runtimeProperties[p];
            if (null == propCache)
                return null;

            return (Hashtable)propCache[mor];

        }

        /// <summary>
        /// Merges per-host property tables into the cache for kind p under a lock on
        /// _runtimeProperties. The first table for a kind is adopted as is. After that, a new host
        /// key is added. An existing key that is still in _topoNodes gets the new properties
        /// written over its old ones. An existing key missing from _topoNodes is removed. Keys with
        /// null values are ignored, and keys must be strings.
        /// </summary>
        protected void PutPropertiesCache(PropertyCaches p, Hashtable tbl)
        {
            Hashtable _cached;

            lock (_runtimeProperties)
            {
                _cached = (Hashtable)_runtimeProperties[p];
                if (null == _cached)
                {
                    _runtimeProperties[p] = tbl;
                }
                else
                {
                    IEnumerator hostKeyEnum = tbl.Keys.GetEnumerator();
                    while (hostKeyEnum.MoveNext())
                    {
                        string key = (string)hostKeyEnum.Current;
                        if (tbl[key] != null)
                        {
                            if (_cached.ContainsKey(key))
                            {
                                // Eviction only touches keys present in tbl; hosts that drop out
                                // but are never sent again stay cached.
                                if (!_topoNodes.Any(t => (null != t && t.Id == key)))
                                {
                                    _cached.Remove(key);
                                    continue;
                                }

                                // if already existing key, put properties from new one.
                                foreach (string propKey in ((Hashtable)tbl[key]).Keys)
                                {
                                    ((Hashtable)_cached[key])[propKey] = ((Hashtable)tbl[key])[propKey];
                                }
                            }
                            else
                            {
                                // A new host's table is stored by reference, so later merges
                                // change that same table.
                                _cached[key] = tbl[key];
                            }
                        }
                    }

                    _runtimeProperties[p] = _cached;
                }
            }
        }
        #endregion
    }

}
