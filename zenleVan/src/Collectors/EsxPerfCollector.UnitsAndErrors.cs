/*
 * Maps ESX disk names and datastore ids to datastore names, URLs and ids, converts raw performance
 * counters into display units, and tracks collection errors to raise target events.
 * mapLunToDatastoreId reads a LUN cache and vSAN disk mappings, while buildHostToDatastore fills
 * the _hostDatastore table that the id-to-URL and id-to-name lookups read. DatastoreBrowsInfo
 * buffers datastore sizes between scans; its setters accept new values only on intervals picked by
 * the collector's _intervalCounter and _datastoreScanInterval. EsxPerfCollectorErrors gathers
 * failed object names under a lock, turns them into one VP510 event, and sets the target status
 * yellow, or posts VP211 and sets it green.
 */
using System.Collections.Concurrent;
using System;
using System.Collections.Generic;
using System.Collections;
using System.Text;
using zenleVan.Collectors;
using ixtaNex;
using ixtaNex.Collectors;
using ixtaNex.FrontEnds;
using ixtaNex.Listeners;
using ixtaNex.Utils;
using VimApi60;
using Event = ixtaNex.Event;
using System.Linq;

namespace zenleVan.Collectors
{
    public partial class EsxPerfCollector : Collector, SettingsListener, IDisposable, PropertyChangeIF
    { 
        #region The Core stuff

        private string mapLunToDatastoreId(string host, string diskName, Hashtable cache)
        {
            #region Processing...
            // The timer is stopped only on the return paths that reach a Tally.stopTimer call.
            int timerindex = Tally.startTimer("mapLunToDatastoreId");
            // The LUN cache key joins host and disk, so "esx1" with "naa.01" looks up
            // "esx1.naa.01".
            string extdStoreKey = host + "." + diskName;
            _lunToDatastore.TryGetValue(extdStoreKey, out var lunDSObj);
            if (lunDSObj == null)
            {
                // Host config comes from the cache's own "config" entry, or else from the per-host
                // sub-table cache[host]; if neither yields a HostConfigInfo, no datastore is
                // assigned.
                VimApi60.HostConfigInfo hostProperties = cache["config"] as VimApi60.HostConfigInfo;
                if (hostProperties == null)
                {
                    Hashtable hostCache = (Hashtable)cache[host];
                    if (hostCache == null)
                    {
                        return NO_DATASTORE_ASSIGNED;
                    }

                    hostProperties = hostCache["config"] as VimApi60.HostConfigInfo;
                    if (hostProperties == null)
                    {
                        return NO_DATASTORE_ASSIGNED;
                    }
                }

                // The vSAN disk scan runs only when the host has a vSAN entry, the API version is
                // above 3 and the client version string starts with "5.5"; any other client
                // version returns NO_DATASTORE_ASSIGNED at once.
                if (_vsan.TryGetValue(host, out var vsanDSObj) && (int)getVersionApi() > 3)
                {
                    if ((int)getVersionApi() >= 4 && !_client.getVersion().StartsWith("5.5"))
                    {
                        return NO_DATASTORE_ASSIGNED;
                    }

                    // Each disk group is checked first through its non-SSD disks, then through its
                    // SSD, by substring match on the device name; the vSAN datastore id sits at
                    // index 2 of the cached entry.
                    foreach (VimApi60.VsanHostDiskMapping mapping in hostProperties.vsanHostConfig.storageInfo.diskMapping)
                    {
                        VimApi60.HostScsiDisk[] ds = mapping.nonSsd;
                        if (ds.Any(disk => disk.deviceName.Contains(diskName)))
                        {
                            object[] dsInfo1 = (object[])vsanDSObj;
                            VimApi60.DatastoreSummary dynamicSummary1 = dsInfo1[2] as VimApi60.DatastoreSummary;
                            if (dynamicSummary1 != null)
                            {
                                var datasrote = dynamicSummary1.datastore.Value;
                                return datasrote;
                            }
                        }
                        else if (mapping.ssd.deviceName.Contains(diskName))
                        {
                            object[] dsInfo2 = (object[])vsanDSObj;
                            VimApi60.DatastoreSummary dynamicSummary2 = dsInfo2[2] as VimApi60.DatastoreSummary;
                            if (dynamicSummary2 != null)
                            {
                                var datasrote = dynamicSummary2.datastore.Value;
                                return datasrote;
                            }
                        }
                    }
                }

                Tally.stopTimer(timerindex);
                return NO_DATASTORE_ASSIGNED;
            }
            else if (lunDSObj[1] == null)
            {
                VimApi60.DatastoreInfo dynamicInfo = (DatastoreInfo)lunDSObj[0];
                Tally.stopTimer(timerindex);
                return dynamicInfo.name;
            }
            else
            {
                VimApi60.DatastoreSummary dynamicSummary = (DatastoreSummary)lunDSObj[1];
                Tally.stopTimer(timerindex);
                return dynamicSummary.datastore.Value;
            }
            #endregion Processing...
        }

        /// <summary>
        /// Indexes every datastore summary by its managed object id; a datastore seen under several
        /// hosts keeps the entry written last.
        /// </summary>
        public void buildHostToDatastore(Dictionary<string, ArrayList> hostInfoForDS)
        {
            try
            {
                foreach (string host in hostInfoForDS.Keys)
                {
                    ArrayList dsInfo = (ArrayList)hostInfoForDS[host];
                    for (var i = 0; dsInfo != null && i < dsInfo.Count; i++)
                    {
                        object[] stuff = (object[])dsInfo[i];
                        DatastoreInfo dynamicInfo = (DatastoreInfo)stuff[0];
                        DatastoreSummary dynamicSummary = (DatastoreSummary)stuff[2];
                        _hostDatastore[dynamicSummary.datastore.Value] = new object[] { dynamicSummary };
                    }
                }
            }
            catch (Exception ex)
            {
                // On failure, entries stored before the exception stay in _hostDatastore and the
                // error is only traced.
                NTrace.error("VP360", TID, _t, "buildHostToDatastore failed, " + NTrace.getMessage(ex));
            }
        }

        private string mapDatastoreIdToDatastoreUrl(string datastoreid)
        {
            // A null lookup result means buildHostToDatastore never stored this id.
            object[] dsInfo = (object[])_hostDatastore[datastoreid];
            if (dsInfo == null)
            {
                return NO_DATASTORE_ASSIGNED;
            }

            VimApi60.DatastoreSummary dynamicSummary = (DatastoreSummary)dsInfo[0];
            return dynamicSummary.url;
        }

        private string mapDatastoreIdToDatastoreName(string datastoreid)
        {
            object[] dsInfo = (object[])_hostDatastore[datastoreid];
            if (dsInfo == null)
            {
                return NO_DATASTORE_ASSIGNED;
            }

            VimApi60.DatastoreSummary dynamicSummary = (DatastoreSummary)dsInfo[0];
            return dynamicSummary.name;
        }

        /// <summary>
        /// Power states match by exact, case-sensitive string equality.
        /// </summary>
        bool isActive(string powerState)
        {
            return powerState == "poweredOn";
        }

        bool isShutdown(string powerState)
        {
            return powerState == "poweredOff";
        }

        bool isSuspended(string powerState)
        {
            return powerState == "suspended";
        }

        /// <summary>
        /// Compares the absolute value in milliseconds with the configured seconds limit: with a
        /// limit of 5, both 6000 and -6000 exceed 5000.
        /// </summary>
        private bool isExceeded(long value)
        {
            long valueABS = Math.Abs(value);
            long limit = toMSfromSeconds(_maxLatencySpikesInSeconds);
            return valueABS > limit;
        }

        /// <summary>
        /// Divides by 100 and keeps two decimals, so 2550 becomes 25.5.
        /// </summary>
        private double toPct(double n)
        {
            if (n == 0)
                return 0.00;
            return Math.Round((n / 100), 2);
        }

        /// <summary>
        /// Inputs above 10000 clamp to 100; 12000 gives 100.00, while 9999 gives 99.99.
        /// </summary>
        private double to100Pct(double n)
        {
            return Math.Round(n > 10000 ? 100.00 : toPct(n), 2);
        }

        /// <summary>
        /// Adding 512 before the integer divide rounds to the nearest KB: 1536 gives 2, 1535 gives
        /// 1.
        /// </summary>
        private long toKB(long n)
        {
            return (n + 512) / 1024;
        }

        /// <summary>
        /// Multiplies by 1024 in long arithmetic: 2 MB gives 2048 KB.
        /// </summary>
        private long toKBfromMB(long n)
        {
            return (n * 1024);
        }

        private double toMB(double n, int dec)
        {
            // Divides by one MiB (1048576) and lets Math.Round do the rounding.
            return Math.Round(n / 1048576, dec);
        }

        private double toMBfromKB(double n, int decimals)
        {
            // 1536 KB gives 1.5 MB.
            return Math.Round(n / 1024, decimals);
        }

        private double toGBround(long n, int decimals)
        {
            // Divides by 2^30 as a double, so 1610612736 bytes with two decimals gives 1.5.
            return Math.Round(n / 1073741824.0, decimals);
        }

        private double toGBfromKBround(double n, int decimals)
        {
            // One GB holds 1048576 KB, so 3145728 KB gives 3.
            return Math.Round(n / 1048576, decimals);
        }

        private double toGBfromMBround(long n, int decimals)
        {
            // The 1024.0 divisor forces floating-point division: 2560 MB gives 2.5 rather than a
            // truncated 2.
            return Math.Round(n / 1024.0, decimals);
        }

        private double toGHZfromMHZround(long n, int decimals)
        {
            // Uses a decimal factor of 1000, not 1024: 2400 MHz gives 2.4 GHz.
            return Math.Round(n / 1000.0, decimals);
        }

        private long toMSfromSeconds(long n)
        {
            return n * 1000;
        }

        #endregion The Core stuff

        private static DateTime NOT_SPECIFIED_DATE = new DateTime(1980, 1, 14);

        /// <summary>
        /// shutdown runs before the sensors collector is disposed, and the sensors collector is
        /// skipped when none was created.
        /// </summary>
        void IDisposable.Dispose()
        {
            shutdown();

            if (_sensorsCollector != null)
                _sensorsCollector.Dispose();
        }

        /// <summary>
        /// Explicit values give each cache a fixed integer index from 0 to 7.
        /// </summary>
        public enum PropertyCaches
        {
            host = 0,
            vm = 1,
            pool = 2,
            cluster = 3,
            old_host = 4,
            DVS = 5,
            DVPG = 6,
            net = 7,
        }
    }

    public class NameComparer : IComparer
    {
        /// <summary>
        /// Both arguments are cast to TopologyNode, so any other object throws
        /// InvalidCastException, and a null Name on the first node throws NullReferenceException;
        /// ordering uses string.CompareTo.
        /// </summary>
        public int Compare(object x, object y)
        {
            TopologyNode tx = (TopologyNode)x;
            TopologyNode ty = (TopologyNode)y;
            return tx.Name.CompareTo(ty.Name);
        }
    }

    /// <summary>
    /// Holds the last idle and used values per host and CPU in a two-level table: hostname, then
    /// cpuId, then a two-element int array.
    /// </summary>
    public class CpuVault
    {
        private Hashtable _data;

        public CpuVault()
        {
            _data = new Hashtable();
        }

        public void setCpu(string hostname, string cpuId, int cpuIdle, int cpuUsed)
        {
            Hashtable hoi = (Hashtable)_data[hostname];
            if (hoi == null)
            {
                hoi = new Hashtable();
                _data[hostname] = hoi;
            }
            // A repeated host and CPU pair overwrites the previous pair of values.
            hoi[cpuId] = new int[] { cpuIdle, cpuUsed };
        }

        /// <summary>
        /// Unknown hosts or CPUs yield zero for both outputs instead of throwing.
        /// </summary>
        public void getCpu(string hostname, string cpuId, out int cpuIdle, out int cpuUsed)
        {
            Hashtable hoi = (Hashtable)_data[hostname];
            if (hoi == null)
            {
                cpuIdle = 0;
                cpuUsed = 0;
                return;
            }
            int[] vals = (int[])hoi[cpuId];
            if (vals == null)
            {
                cpuIdle = 0;
                cpuUsed = 0;
                return;
            }
            cpuIdle = vals[0];
            cpuUsed = vals[1];
        }
    }

    /// Beacause of the  
    /// esxperfcollector called in every interval
    /// and do a heavy call  "datastore set broswer api"
    /// I add a buffer to store the previous response
    public class DatastoreBrowsInfo
    {
        Collector _collector;
        string _dsId;
        long _vmCommit;
        double _freeSize;
        double _size;

        /// <summary>
        /// Starting at DateTime.MinValue makes Rewrite return true until VmCommited is first set.
        /// </summary>
        DateTime _timestamp = DateTime.MinValue;

        int MINUTESINHOURE = 60;

        public DatastoreBrowsInfo(Collector collector)
        {
            _dsId = "";
            _vmCommit = 0;
            _freeSize = 0;
            _size = 0;
            _collector = collector;
        }

        /// Check whether we need to return the buffer or read again from DS
        public bool Rewrite
        {
            // Only the VmCommited setter refreshes _timestamp, so the other setters never extend
            // the buffer's lifetime.
            get
            {
                int collectorInterval = CollectorEngine.Interval;
                int configValue = ((EsxPerfCollector)_collector)._datastoreScanInterval;

                // Scan period = interval (seconds) × _datastoreScanInterval, truncated to whole
                // minutes by the integer divide-then-multiply, then added as seconds. Example: 300
                // × 288 = 86400 s, so the buffer stays fresh for one day.
                DateTime timestampWithDelta = _timestamp.AddSeconds(
                        collectorInterval * configValue / MINUTESINHOURE * MINUTESINHOURE
                    );

                if (DateTimeUtil.Now() > timestampWithDelta)
                {
                    return true;
                }
                return false;
            }
        }

        /// DS id 
        public string DatastoreId
        {
            get { return _dsId; }
            // The id is accepted only on scan intervals, where _intervalCounter is a multiple of
            // _datastoreScanInterval; a scan interval of zero makes the modulo throw
            // DivideByZeroException.
            set
            {
                if (((EsxPerfCollector)_collector)._intervalCounter %
                    ((EsxPerfCollector)_collector)._datastoreScanInterval == 0)
                {
                    _dsId = value;
                }
            }
        }

        /// Commited VM Size on DS
        public long VmCommited
        {
            get { return _vmCommit; }
            set
            {
                _vmCommit = value;
                _timestamp = DateTimeUtil.Now();
            }
        }

        /// Free space on DS
        public double FreeSize
        {
            get { return _freeSize; }
            // Besides scan intervals, a write is taken while the stored value is still 0, so the
            // first reading always lands: with counter 5 and scan interval 288 a new value is kept
            // only if _freeSize is 0.
            set
            {
                if (((EsxPerfCollector)_collector)._intervalCounter %
                    ((EsxPerfCollector)_collector)._datastoreScanInterval == 0
                ||
                _freeSize == 0)
                {
                    _freeSize = value;
                }
            }
        }

        /// Total DS space size
        public double Size
        {
            get { return _size; }
            // Same rule as FreeSize: scan intervals or an empty stored size accept the value,
            // other intervals keep the buffered size.
            set
            {
                if (((EsxPerfCollector)_collector)._intervalCounter %
                    ((EsxPerfCollector)_collector)._datastoreScanInterval == 0 
                    || 
                    _size == 0)
                {
                    _size = value;
                }
            }
        }
    }


    /// to track critical errors to trigger events
    public class EsxPerfCollectorErrors
    {
        private Target _t;
        private Dictionary<TopologyNode.NodeTypeEnum, HashSet<string>> _parsingErrorsStorage;
        private HashSet<string> _retriveErrorsStorage;
        private BaseFE _frontEnd;
        /// <summary>
        /// One lock guards both error sets, so adds, clears and event posting never interleave.
        /// </summary>
        private readonly object _lock = new object();

        public EsxPerfCollectorErrors(Target t, BaseFE frontEnd)
        {
            _t = t;
            _parsingErrorsStorage = new Dictionary<TopologyNode.NodeTypeEnum, HashSet<string>>();
            _retriveErrorsStorage = new HashSet<string>();
            _frontEnd = frontEnd;
        }

        /// Add a host with processing error. If host already in storage than doesnt add.
        /// Host with processing error.
        /// True if host wasn't in list and was successfully added.
        public bool AddParsingErrorObject(TopologyNode.NodeTypeEnum type, string obj)
        {
            lock (_lock)
            {
                // HashSet.Add already returns false for a duplicate, so true means the name is new
                // for this node type; the same name under two types is stored twice and listed
                // twice in the event.
                if (_parsingErrorsStorage.TryGetValue(type, out var storage)) return !storage.Contains(obj) && storage.Add(obj);
                storage = new HashSet<string>() { obj };
                _parsingErrorsStorage.Add(type, storage);
                return true;
            }
        }

        /// Add a host with retrieving error. If host already in storage than doesnt add.
        /// Host with retrieving error.
        /// True if host wasn't in list and was successfully added.
        public bool AddRetriveErrorObject(string obj)
        {

            lock (_lock)
            {
                // True only the first time a name is recorded, which lets callers act once per
                // failed object.
                return !_retriveErrorsStorage.Contains(obj) && _retriveErrorsStorage.Add(obj);
            }
        }

        /// Clears all hosts in errors hshtables.
        public void ClearAllErrors()
        {

            lock (_lock)
            {
                if (_retriveErrorsStorage != null)
                    _retriveErrorsStorage.Clear();
                if (_parsingErrorsStorage != null)
                    _parsingErrorsStorage.Clear();
            }
        }

        /// Post events if errors found
        /// True if events were posted. False if no events were posted because no errors.
        public bool PostErrorEvents()
        {
            // The sets are not emptied here, so the same names are posted again until
            // ClearAllErrors runs.
            lock (_lock)
            {
                string retriveErrors = string.Join(",", _retriveErrorsStorage);
                StringBuilder sb = new StringBuilder();

                foreach (var type in _parsingErrorsStorage.Keys)
                {
                    // A comma is placed before a type's names only when text already exists and
                    // that type's set is non-empty: {a}, {}, {b} join as "a,b".
                    if (sb.Length > 0 && _parsingErrorsStorage[type].Count > 0)
                        sb.Append(",");
                    sb.Append(string.Join(",", _parsingErrorsStorage[type]));
                }

                // With no errors of either kind nothing is posted and the target status is left
                // unchanged.
                if (string.IsNullOrEmpty(retriveErrors) && (string.IsNullOrEmpty(sb.ToString())))
                {
                    return false;
                }

                // Sets the target status to yellow before the event is built.
                SetEvtFlavorForTarget("yellow");

                string parseErrors = sb.ToString();
                // Retrieval failures go in as one comma-joined string; parse failures add a suffix
                // only when present.
                CollectorEvent evt = new CollectorEvent("VP510", _t.hostname, "", "", retriveErrors, (string.IsNullOrEmpty(parseErrors)) ? "" : ", failed to process performance or configuration data for host(s) " + sb.ToString())
                {
                    VCName = _t.hostname
                };
                _frontEnd.internalEventCollector(evt, Event.Flavor.downFirst);
                return true;
            }
        }

        /// Post resolved event that will reset target. Call it when no errors were found.
        public void PostResolveEvent()
        {
            // Runs without taking _lock, as it reads only the target and front end.
            CollectorEvent evt = new CollectorEvent("VP211", _t.hostname, "", "", _t.hostname, "")
            {
                VCName = _t.hostname
            };
            string status = TargetManager.getInstance().setStatus(_t.hostname, "green", FullTarget.statusType.m);
            // If setStatus returns a status other than "green" the event is posted as upFirst,
            // otherwise as UpAnother.
            Event.Flavor status2 = (status != "green") ? Event.Flavor.upFirst : Event.Flavor.UpAnother;

            _frontEnd.internalEventCollector(evt, status2);
        }

        /// Sets the target status and returns the matching event flavor
        private Event.Flavor SetEvtFlavorForTarget(string current)
        {
            string target;
            target = TargetManager.getInstance().setStatus(_t.hostname, current, FullTarget.statusType.m);

            // A null result, or one that differs from the requested status, counts as a first
            // transition (downFirst); a matching one gives downAnother.
            Event.Flavor flavorFromTarget = target == null || target != current ? Event.Flavor.downFirst : Event.Flavor.downAnother;

            return flavorFromTarget;
        }
    }
}
