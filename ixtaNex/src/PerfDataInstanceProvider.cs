/*
 * Publishes collected virtualization statistics as WMI classes through
 * System.Management.Instrumentation. Each sealed class is a ManagementEntity, and its public
 * ManagementProbe fields become read-only properties of the WMI class named in its attribute. An
 * instance is built from one source stats object: the object goes first to the ExportedMetricClass
 * constructor, then to importData together with the new instance. Every class reaches its own
 * repository through WMIPerformanceDataProvider.Instance.GetRepositoryForClass. WMI enumeration
 * walks that repository directly, and single-instance binding queries it by entity id through
 * ManagementBing and the repository's GetMetricInst. createServiceId builds the identifier for
 * each class, mostly a fixed prefix followed by EntityId.
 */
using ixtaNex.FrontEnds;
using System.Collections;
using System.Management.Instrumentation;

namespace ixtaNex
{
    // Make sure we serialize these, as these objects
    // leave the confines of our appdomain while being processed.
    [System.Serializable]
    [ManagementEntity(Name = "HostStats")]
    internal sealed class HostStatsMetric : ExportedMetricClass
    {
        // variable section
        [ManagementProbe]
        public string clusterId;

        /// <summary>
        /// The CLR type of each probe field sets the type of the matching WMI property. Changing,
        /// say, cpuUsageMhz from long to double changes what every WMI consumer reads, not just
        /// this class.
        /// </summary>
        [ManagementProbe]
        public string hostName;

        [ManagementProbe]
        public double cpuLatency;

        [ManagementProbe]
        public long cpuUsageMhz;

        [ManagementProbe]
        public double cpuReadyPct;

        [ManagementProbe]
        public double cpuUsedPct;

        [ManagementProbe]
        public double cpuIdlePct;

        [ManagementProbe]
        public long diskMaxTotalLatency;

        [ManagementProbe]
        public double memoryActive;

        [ManagementProbe]
        public double memoryAvail;

        [ManagementProbe]
        public double memoryAvailPct;

        [ManagementProbe]
        public double memoryLatency;

        [ManagementProbe]
        public double memoryPressure;

        [ManagementProbe]
        public double memoryShared;

        [ManagementProbe]
        public long memorySwapped;

        [ManagementProbe]
        public long memorySwapRate;

        [ManagementProbe]
        public long memoryUsageMb;

        [ManagementProbe]
        public double memoryUsedPct;

        [ManagementProbe]
        public double memoryBalloonPct;

        [ManagementProbe]
        public long totalDiskUsageRate;

        [ManagementProbe]
        public long totalNetUsageRate;

        [ManagementProbe]
        public long totalCommandsPS;

        [ManagementProbe]
        public long totalNumPaths;

        [ManagementProbe]
        public long vmActive;

        [ManagementProbe]
        public long vmShutdown;

        [ManagementProbe]
        public long vmSuspended;

        [ManagementProbe]
        public long vmTotal;

        [ManagementProbe]
        public double cpuCoStopPct;

        [ManagementProbe]
        public long droppedPacketsTotal;

        [ManagementProbe]
        public long maxKernelLatency;

        [ManagementProbe]
        public string maxKernelLatencyType;

        [ManagementProbe]
        public long commandsFailed;

        [ManagementProbe]
        public bool maintenanceModeEnabled;

        [ManagementProbe]
        public double cpuPressure;

        [ManagementProbe]
        public long vCpuCount;

        /// <summary>
        /// Constructor chaining runs the ExportedMetricClass constructor on the source object
        /// before importData is called. importData receives both the source and this instance, and
        /// this constructor assigns none of the probe fields itself. Code placed before importData
        /// sees fields still at their defaults.
        /// </summary>
        public HostStatsMetric(VMwareHostStats internalStats)
            : base(internalStats)
        {
            importData(internalStats,this);
        }

        /// <summary>
        /// Prefixes the inherited EntityId, so an entity id of host01 yields "VMHOST:host01". C#
        /// concatenation treats a null EntityId as empty, which gives just "VMHOST:".
        /// </summary>
        public override string createServiceId()
        {
            return "VMHOST:" + EntityId;
        }

        /// <summary>
        /// Expression-bodied, so every read asks the provider singleton for this class's repository
        /// again and nothing is cached here. The generic argument alone selects the repository.
        /// Copying this line into another class without changing the type would hand that class
        /// HostStatsMetric's data.
        /// </summary>
        internal static MetricStoreBase MetricStore => WMIPerformanceDataProvider.Instance.GetRepositoryForClass<HostStatsMetric>();

        /// <summary>
        /// Static members cannot be overridden, so new hides the base EnumerateMetrics. WMI finds
        /// the ManagementEnumerator attribute on this class and receives the repository itself as
        /// the sequence of instances. What it sees is whatever the repository holds while it is
        /// walked.
        /// </summary>
        [ManagementEnumerator]
        public new static IEnumerable EnumerateMetrics()
        {
            return MetricStore;
        }

        /// <summary>
        /// WMI calls this to resolve a single instance from the requested key. The repository's
        /// GetMetricInst method group is passed as a delegate to ManagementBing along with
        /// entityId, and the result goes back to WMI as returned.
        /// </summary>
        [ManagementBind]
        public static ExportedMetricClass GetInstance(string entityId)
        {
            return ManagementBing(MetricStore.GetMetricInst, entityId);
        }
    }

    /// <summary>
    /// Exposed to WMI as HostDiskStats. Unlike HostStatsMetric, its service id comes from two of
    /// its own fields rather than from EntityId.
    /// </summary>
    [System.Serializable]
    [ManagementEntity(Name = "HostDiskStats")]
    internal sealed class HostDiskStatsMetric : ExportedMetricClass
    {
        [ManagementProbe]
        public string hostName;

        [ManagementProbe]
        public string diskName;

        [ManagementProbe]
        public string adapterName;

        [ManagementProbe]
        public string datastoreName;

        [ManagementProbe]
        public string datastoreId;

        [ManagementProbe]
        public string originalDiskName;

        [ManagementProbe]
        public long deviceReadLatency;

        [ManagementProbe]
        public long deviceWriteLatency;

        [ManagementProbe]
        public long diskReadRate;

        [ManagementProbe]
        public long diskWriteRate;

        [ManagementProbe]
        public long diskUsageRate;

        [ManagementProbe]
        public long maxQueueDepth;

        [ManagementProbe]
        public long diskIOPS;

        [ManagementProbe]
        public long commandsFailed;

        [ManagementProbe]
        public long kernelReadLatency;

        [ManagementProbe]
        public long kernelWriteLatency;

        [ManagementProbe]
        public long kernelCommandLatency;

        /// <summary>
        /// Same order as every class here: base constructor on the source object first, then
        /// importData into this instance.
        /// </summary>
        public HostDiskStatsMetric(VMwareHostDiskStats internalStats)
            : base(internalStats)
        {
            importData(internalStats, this);
        }

        public override string createServiceId()
        {
            // Reads hostName and diskName at call time. With hostName "h1" and diskName "disk1"
            // the result is "VMHOST:DISK:h1:disk1". A null field concatenates as empty, so a null
            // hostName gives "VMHOST:DISK::disk1".
            return "VMHOST:DISK:" + hostName + ":" + diskName;
        }

        /// <summary>
        /// Same lookup as in HostStatsMetric, typed to this class so that enumeration and binding
        /// for HostDiskStats use this class's repository.
        /// </summary>
        internal static MetricStoreBase MetricStore => WMIPerformanceDataProvider.Instance.GetRepositoryForClass<HostDiskStatsMetric>();

        /// <summary>
        /// Hides the base member with new, as in each class here. The attribute must sit on this
        /// class's own static method for WMI to enumerate HostDiskStats.
        /// </summary>
        [ManagementEnumerator]
        public new static IEnumerable EnumerateMetrics()
        {
            return MetricStore;
        }

        /// <summary>
        /// Binding goes through the same ManagementBing helper with this class's repository, so a
        /// lookup by entity id only searches HostDiskStats data.
        /// </summary>
        [ManagementBind]
        public static ExportedMetricClass GetInstance(string entityId)
        {
            return ManagementBing(MetricStore.GetMetricInst, entityId);
        }
    }

    [System.Serializable]
    [ManagementEntity(Name = "HostAdapterStats")]
    internal sealed class HostAdapterStatsMetric : ExportedMetricClass
    {
        /// <summary>
        /// Paired with adapterName to form the service id below, so both fields take part in
        /// identifying an instance.
        /// </summary>
        [ManagementProbe]
        public string hostName;

        [ManagementProbe]
        public string adapterName;

        [ManagementProbe]
        public long maxTotalLatency;

        [ManagementProbe]
        public long commandsPS;

        [ManagementProbe]
        public long totalWriteLatency;

        [ManagementProbe]
        public long totalReadLatency;

        [ManagementProbe]
        public double OIOsPct;

        [ManagementProbe]
        public long writeRate;

        [ManagementProbe]
        public long readRate;

        [ManagementProbe]
        public long totalUsageRate;

        [ManagementProbe]
        public long commandsFailed;

        [ManagementProbe]
        public long maxKernelLatency;

        [ManagementProbe]
        public string maxKernelLatencyType;

        /// <summary>
        /// Base constructor first, then importData, matching the other classes.
        /// </summary>
        public HostAdapterStatsMetric(VMwareHostAdapterStats internalStats)
             : base(internalStats)
        {
            importData(internalStats, this);
        }

        public override string createServiceId()
        {
            // Joins hostName and adapterName after the prefix. With "h1" and "adapter2" the result
            // is "VMHOST:HBA:h1:adapter2". Colons inside either name are kept as they are.
            return "VMHOST:HBA:" + hostName + ":" + adapterName;
        }

        /// <summary>
        /// Typed to HostAdapterStatsMetric; the enumerator and binder below both go through this
        /// property.
        /// </summary>
        internal static MetricStoreBase MetricStore => WMIPerformanceDataProvider.Instance.GetRepositoryForClass<HostAdapterStatsMetric>();

        [ManagementEnumerator]
        public new static IEnumerable EnumerateMetrics()
        {
            return MetricStore;
        }

        /// <summary>
        /// Looks up by entity id, while createServiceId is built from names. The key WMI passes
        /// here is therefore not the service id string.
        /// </summary>
        [ManagementBind]
        public static ExportedMetricClass GetInstance(string entityId)
        {
            return ManagementBing(MetricStore.GetMetricInst, entityId);
        }
    }

    /// <summary>
    /// Exposed to WMI as HostNetStats. Although it carries hostName and netName, its service id
    /// uses only EntityId.
    /// </summary>
    [System.Serializable]
    [ManagementEntity(Name = "HostNetStats")]
    internal sealed class HostNetStatsMetric : ExportedMetricClass
    {
        [ManagementProbe]
        public string clusterId;

        [ManagementProbe]
        public bool isDVS;

        [ManagementProbe]
        public string hostName;

        [ManagementProbe]
        public string netName;

        [ManagementProbe]
        public long receiveRate;

        [ManagementProbe]
        public long transmitRate;

        [ManagementProbe]
        public long totalUsageRate;

        [ManagementProbe]
        public long droppedTx;

        [ManagementProbe]
        public long droppedRx;

        [ManagementProbe]
        public long droppedPacketsTotal;

        [ManagementProbe]
        public string switchName;

        /// <summary>
        /// Base constructor first, then importData into this instance.
        /// </summary>
        public HostNetStatsMetric(VMwareHostNetStats internalStats)
             : base(internalStats)
        {
            importData(internalStats,this);
        }

        public override string createServiceId()
        {
            // Prefix plus EntityId: an entity id of n1 yields "VMHOST:NET:n1". hostName, netName
            // and switchName play no part in it.
            return "VMHOST:NET:" + EntityId;
        }

        /// <summary>
        /// Re-evaluated on each access, like the other MetricStore properties.
        /// </summary>
        internal static MetricStoreBase MetricStore => WMIPerformanceDataProvider.Instance.GetRepositoryForClass<HostNetStatsMetric>();

        [ManagementEnumerator]
        public new static IEnumerable EnumerateMetrics()
        {
            return MetricStore;
        }

        [ManagementBind]
        public static ExportedMetricClass GetInstance(string entityId)
        {
            return ManagementBing(MetricStore.GetMetricInst, entityId);
        }
    }

    /// <summary>
    /// Exposed to WMI as DatastoreHostStats, with host name and datastore id fields alongside two
    /// numeric probes.
    /// </summary>
    [System.Serializable]
    [ManagementEntity(Name = "DatastoreHostStats")]
    internal sealed class DatastoreHostStatsMetric : ExportedMetricClass
    {
        [ManagementProbe]
        public string hostName;

        [ManagementProbe]
        public string datastoreId;

        [ManagementProbe]
        public long hostIOPS;

        [ManagementProbe]
        public long maxDeviceLatency;

        /// <summary>
        /// Base constructor first, then importData into this instance.
        /// </summary>
        public DatastoreHostStatsMetric(VMwareDatastoreHostStats internalStats)
            : base(internalStats)
        {
            importData(internalStats,this);
        }

        public override string createServiceId()
        {
            // Prefix plus EntityId: an entity id of ds1 yields "VMHOST:DATASTORE:ds1". hostName
            // and datastoreId are not read.
            return "VMHOST:DATASTORE:" + EntityId;
        }

        /// <summary>
        /// Typed to DatastoreHostStatsMetric; enumeration and binding both read through it.
        /// </summary>
        internal static MetricStoreBase MetricStore => WMIPerformanceDataProvider.Instance.GetRepositoryForClass<DatastoreHostStatsMetric>();

        [ManagementEnumerator]
        public new static IEnumerable EnumerateMetrics()
        {
            return MetricStore;
        }

        [ManagementBind]
        public static ExportedMetricClass GetInstance(string entityId)
        {
            return ManagementBing(MetricStore.GetMetricInst, entityId);
        }
    }

    /// <summary>
    /// Exposed to WMI as DatastoreStats. It has the shortest id prefix of the classes here.
    /// </summary>
    [System.Serializable]
    [ManagementEntity(Name = "DatastoreStats")]
    internal sealed class DatastoreStatsMetric : ExportedMetricClass
    {
        [ManagementProbe]
        public string datastoreName;

        [ManagementProbe]
        public string datastoreClusterId;

        [ManagementProbe]
        public double free;

        [ManagementProbe]
        public double usedPct;

        [ManagementProbe]
        public double provisioned;

        [ManagementProbe]
        public double pressure;

        [ManagementProbe]
        public long totalIOPS;

        [ManagementProbe]
        public long totalReadRate;

        [ManagementProbe]
        public long totalWriteRate;

        /// <summary>
        /// Unlike maxDeviceLatency in DatastoreHostStatsMetric, which is long, the latency probes
        /// here are double. WMI properties with the same name therefore differ in type between the
        /// two classes.
        /// </summary>
        [ManagementProbe]
        public double maxDeviceLatency;

        [ManagementProbe]
        public double maxDeviceReadLatency;

        [ManagementProbe]
        public string maxDeviceReadLatencyHost;

        [ManagementProbe]
        public double maxDeviceWriteLatency;

        [ManagementProbe]
        public string maxDeviceWriteLatencyHost;

        [ManagementProbe]
        public double sdrsNormalizedWriteLatency;

        [ManagementProbe]
        public double sdrsNormalizedReadLatency;

        [ManagementProbe]
        public double sdrsOutstandingWriteRequests;

        [ManagementProbe]
        public double sdrsOutstandingReadRequests;

        [ManagementProbe]
        public double sdrsWriteIOPS;

        [ManagementProbe]
        public double sdrsReadIOPS;

        [ManagementProbe]
        public double siocMaxQueueDepth;

        [ManagementProbe]
        public double siocNormalizedLatency;

        [ManagementProbe]
        public double siocAggregatedIOPS;

        [ManagementProbe]
        public double diskSize;

        [ManagementProbe]
        public double unknownFilesGB;

        [ManagementProbe]
        public double VMObservedLatency;

        /// <summary>
        /// vmTotal is int here, long in HostStatsMetric and double in DatastoreClusterMetric, so
        /// each WMI class publishes it with a different type.
        /// </summary>
        [ManagementProbe]
        public int vmTotal;

        /// <summary>
        /// Base constructor first, then importData into this instance.
        /// </summary>
        public DatastoreStatsMetric(VMwareDatastoreStats internalStats)
             : base(internalStats)
        {
            importData(internalStats,this);
        }

        public override string createServiceId()
        {
            // An entity id of ds1 yields "DS:ds1".
            return "DS:" + EntityId;
        }

        /// <summary>
        /// Typed to DatastoreStatsMetric; re-read on every access.
        /// </summary>
        internal static MetricStoreBase MetricStore => WMIPerformanceDataProvider.Instance.GetRepositoryForClass<DatastoreStatsMetric>();

        [ManagementEnumerator]
        public new static IEnumerable EnumerateMetrics()
        {
            return MetricStore;
        }

        [ManagementBind]
        public static ExportedMetricClass GetInstance(string entityId)
        {
            return ManagementBing(MetricStore.GetMetricInst, entityId);
        }
    }

    /// <summary>
    /// Exposed to WMI as DatastoreCluster. It is the only class here whose service id has no
    /// prefix.
    /// </summary>
    [System.Serializable]
    [ManagementEntity(Name = "DatastoreCluster")]
    internal sealed class DatastoreClusterMetric : ExportedMetricClass
    {
        [ManagementProbe]
        public string clusterName;

        [ManagementProbe]
        public double freeGB;

        [ManagementProbe]
        public double freePct;

        [ManagementProbe]
        public double pressure;

        [ManagementProbe]
        public double usedPct;

        [ManagementProbe]
        public double vmTotal;

        /// <summary>
        /// Base constructor first, then importData into this instance.
        /// </summary>
        public DatastoreClusterMetric(VMwareDatastoreCluster internalStats)
             : base(internalStats)
        {
            importData(internalStats, this);
        }

        public override string createServiceId()
        {
            // Returns EntityId unchanged. No concatenation happens, so a null EntityId comes back
            // as null rather than as an empty string.
            return EntityId;
        }

        /// <summary>
        /// Typed to DatastoreClusterMetric for both enumeration and binding.
        /// </summary>
        internal static MetricStoreBase MetricStore => WMIPerformanceDataProvider.Instance.GetRepositoryForClass<DatastoreClusterMetric>();

        [ManagementEnumerator]
        public new static IEnumerable EnumerateMetrics()
        {
            return MetricStore;
        }

        [ManagementBind]
        public static ExportedMetricClass GetInstance(string entityId)
        {
            return ManagementBing(MetricStore.GetMetricInst, entityId);
        }
    }

    /// <summary>
    /// Exposed to WMI as SensorStats. actualValue is the only numeric probe, and the units and
    /// health state are published as text.
    /// </summary>
    [System.Serializable]
    [ManagementEntity(Name = "SensorStats")]
    internal sealed class SensorStatsMetric: ExportedMetricClass
    {
        [ManagementProbe]
        public string hostName;

        [ManagementProbe]
        public string baseUnits;

        [ManagementProbe]
        public double actualValue;

        [ManagementProbe]
        public string healthState;

        [ManagementProbe]
        public string sensorName;

        [ManagementProbe]
        public string sensorType;

        /// <summary>
        /// Base constructor first, then importData into this instance.
        /// </summary>
        public SensorStatsMetric(VMwareSensorStats internalStats)
             : base(internalStats)
        {
            importData(internalStats,this);
        }

        public override string createServiceId()
        {
            // Prefix plus EntityId: an entity id of s1 yields "VMHOST:SENSOR:s1". hostName and
            // sensorName are not read here.
            return "VMHOST:SENSOR:" + EntityId;
        }

        /// <summary>
        /// Split over two lines, but it behaves like the other MetricStore properties and is looked
        /// up anew on each access.
        /// </summary>
        internal static MetricStoreBase MetricStore => 
            WMIPerformanceDataProvider.Instance.GetRepositoryForClass<SensorStatsMetric>();

        [ManagementEnumerator]
        public new static IEnumerable EnumerateMetrics()
        {
            return MetricStore;
        }

        [ManagementBind]
        public static ExportedMetricClass GetInstance(string entityId)
        {
            return ManagementBing(MetricStore.GetMetricInst, entityId);
        }
    }

    /// <summary>
    /// Exposed to WMI as VMProperties. Most probes here are strings, including limits and shares,
    /// so consumers receive them as text rather than numbers.
    /// </summary>
    [System.Serializable]
    [ManagementEntity(Name = "VMProperties")]
    internal sealed class VMPropertiesMetric : ExportedMetricClass
    {
        [ManagementProbe]
        public string clusterName;

        [ManagementProbe]
        public int cpuAllocation;

        [ManagementProbe]
        public long cpuAllocReservation;

        [ManagementProbe]
        public int cpuCount;

        [ManagementProbe]
        public double cpuSockets;

        /// <summary>
        /// cpuLimit is a string, while VMStatsMetric publishes cpuAllocLimit as long. The two WMI
        /// classes expose limits in different types.
        /// </summary>
        [ManagementProbe]
        public string cpuLimit;

        [ManagementProbe]
        public string cpuShares;

        [ManagementProbe]
        public string customTag0;

        [ManagementProbe]
        public string customTag1;

        [ManagementProbe]
        public string customTag2;

        [ManagementProbe]
        public string datacenterName;

        [ManagementProbe]
        public double diskAllocation;

        [ManagementProbe]
        public string diskIOPSLimit;

        [ManagementProbe]
        public string diskShares;

        [ManagementProbe]
        public string guestHostName;

        [ManagementProbe]
        public string guestOSFullName;

        [ManagementProbe]
        public string host;

        [ManagementProbe]
        public string id;

        [ManagementProbe]
        public string ipAddresses;

        [ManagementProbe]
        public long memoryAllocReservation;

        [ManagementProbe]
        public double memoryConfigMaximum;

        [ManagementProbe]
        public string memoryLimit;

        [ManagementProbe]
        public string memoryShares;

        [ManagementProbe]
        public string monitoringGroup;

        [ManagementProbe]
        public string zenleVan;

        [ManagementProbe]
        public string reserved1;

        [ManagementProbe]
        public string reserved2;

        [ManagementProbe]
        public string resourcePoolId;

        [ManagementProbe]
        public string toolsVersion;

        [ManagementProbe]
        public string usesDatastores;

        [ManagementProbe]
        public string usesNetworks;

        [ManagementProbe]
        public string vAppId;

        [ManagementProbe]
        public string vCenterName;

        [ManagementProbe]
        public string vmVersion;

        [ManagementProbe]
        public string guestFamily;

        [ManagementProbe]
        public string poolId;

        [ManagementProbe]
        public bool isTemplate;

        [ManagementProbe]
        public string vmName;

        [ManagementProbe]
        public string vAppIdForDiscovery;

        [ManagementProbe]
        public string switchId;

        [ManagementProbe]
        public string datastoreServiceId;

        /// <summary>
        /// Base constructor first, then importData into this instance.
        /// </summary>
        public VMPropertiesMetric(VMwareVMProperties internalStats)
            :base(internalStats)
        {
            importData(internalStats, this);
        }

        public override string createServiceId()
        {
            // Uses the same prefix as VMStatsMetric. An entity id of vm1 yields "VMGUEST:vm1" in
            // both classes, so the two share one service id for the same EntityId.
            return "VMGUEST:" + EntityId;
        }

        /// <summary>
        /// Typed to VMPropertiesMetric; enumeration and binding read through it.
        /// </summary>
        internal static MetricStoreBase MetricStore => WMIPerformanceDataProvider.Instance.GetRepositoryForClass<VMPropertiesMetric>();

        [ManagementEnumerator]
        public new static IEnumerable EnumerateMetrics()
        {
            return MetricStore;
        }

        [ManagementBind]
        public static ExportedMetricClass GetInstance(string entityId)
        {
            return ManagementBing(MetricStore.GetMetricInst, entityId);
        }
    }

    /// <summary>
    /// Exposed to WMI as VMStats. vmUniqueId is carried as a probe, but the service id below does
    /// not use it.
    /// </summary>
    [System.Serializable]
    [ManagementEntity(Name = "VMStats")]
    internal sealed class VMStatsMetric : ExportedMetricClass
    {
        [ManagementProbe]
        public long cpuAllocLimit;

        [ManagementProbe]
        public int cpuCount;

        [ManagementProbe]
        public double cpuLatency;

        [ManagementProbe]
        public double cpuReadyPct;

        [ManagementProbe]
        public long cpuUsageMhz;

        [ManagementProbe]
        public double cpuUsedPct;

        [ManagementProbe]
        public double cpuWaitPct;

        [ManagementProbe]
        public double cpuSwapWaitPct;

        [ManagementProbe]
        public double cpuCoStopPct;

        [ManagementProbe]
        public double cpuIdlePct;

        [ManagementProbe]
        public long diskMaxTotalLatency;

        [ManagementProbe]
        public string hostName;

        [ManagementProbe]
        public double memoryActiveMB;

        [ManagementProbe]
        public double memoryActivePct;

        [ManagementProbe]
        public long memoryAllocLimit;

        [ManagementProbe]
        public long memoryAllocReservation;

        [ManagementProbe]
        public long memoryAllocation;

        [ManagementProbe]
        public double memoryBalloonPct;

        [ManagementProbe]
        public double memoryLatency;

        [ManagementProbe]
        public long memoryMaximum;

        [ManagementProbe]
        public long memoryShared;

        [ManagementProbe]
        public double memorySwapRate;

        [ManagementProbe]
        public double memoryUsedPct;

        [ManagementProbe]
        public long totalDiskUsageRate;

        [ManagementProbe]
        public long totalNetUsageRate;

        [ManagementProbe]
        public long totalDiskIOPS;

        [ManagementProbe]
        public string powerState;

        [ManagementProbe]
        public double snapshotsSize;

        [ManagementProbe]
        public string vmName;

        [ManagementProbe]
        public int snapshotAge;

        [ManagementProbe]
        public long outstandingIOs;

        [ManagementProbe]
        public int hostCpuMGz;

        [ManagementProbe]
        public long droppedPacketsTotal;

        [ManagementProbe]
        public string poolId;

        [ManagementProbe]
        public double usedStorage;

        [ManagementProbe]
        public string switchName;

        [ManagementProbe]
        public string toolsVersion;

        [ManagementProbe]
        public long commandsFailed;

        [ManagementProbe]
        public string vmUniqueId;

        /// <summary>
        /// Base constructor first, then importData into this instance.
        /// </summary>
        public VMStatsMetric(VMwareVMStats internalStats)
            : base(internalStats)
        {
            importData(internalStats,this);
        }

        public override string createServiceId()
        {
            // Identical form to VMPropertiesMetric.createServiceId; see the example there.
            return "VMGUEST:" + EntityId;
        }

        /// <summary>
        /// Typed to VMStatsMetric; re-read on every access.
        /// </summary>
        internal static MetricStoreBase MetricStore => WMIPerformanceDataProvider.Instance.GetRepositoryForClass<VMStatsMetric>();

        [ManagementEnumerator]
        public new static IEnumerable EnumerateMetrics()
        {
            return MetricStore;
        }

        [ManagementBind]
        public static ExportedMetricClass GetInstance(string entityId)
        {
            return ManagementBing(MetricStore.GetMetricInst, entityId);
        }
    }

    /// <summary>
    /// Exposed to WMI as VMDiskProperties. The three Disk-prefixed probes are strings even where
    /// their names suggest numbers.
    /// </summary>
    [System.Serializable]
    [ManagementEntity(Name = "VMDiskProperties")]
    internal sealed class VMDiskPropertiesMetric : ExportedMetricClass
    {
        [ManagementProbe]
        public string vmName;

        [ManagementProbe]
        public string diskPath;

        [ManagementProbe]
        public double freeSpace;

        [ManagementProbe]
        public double freePct;

        [ManagementProbe]
        public string powerState;

        [ManagementProbe]
        public string DiskFreePctNames;

        [ManagementProbe]
        public string DiskFreeMB;

        [ManagementProbe]
        public string DiskFreePct;

        [ManagementProbe]
        public string vmUniqueId;

        /// <summary>
        /// Base constructor first, then importData into this instance.
        /// </summary>
        public VMDiskPropertiesMetric(VMwareVMDiskProperties internalStats)
             : base(internalStats)
        {
            importData(internalStats, this);
        }

        public override string createServiceId()
        {
            // Shares the "VMGUEST:DISK:" prefix with VMDiskStatsMetric, which builds the rest from
            // vmUniqueId and diskName. The two ids match only when EntityId equals vmUniqueId, a
            // colon, then diskName.
            return "VMGUEST:DISK:" + EntityId;
        }

        /// <summary>
        /// Typed to VMDiskPropertiesMetric for enumeration and binding.
        /// </summary>
        internal static MetricStoreBase MetricStore => WMIPerformanceDataProvider.Instance.GetRepositoryForClass<VMDiskPropertiesMetric>();

        [ManagementEnumerator]
        public new static IEnumerable EnumerateMetrics()
        {
            return MetricStore;
        }

        [ManagementBind]
        public static ExportedMetricClass GetInstance(string entityId)
        {
            return ManagementBing(MetricStore.GetMetricInst, entityId);
        }
    }

    [System.Serializable]
    [ManagementEntity(Name = "VMDiskStats")]
    internal sealed class VMDiskStatsMetric : ExportedMetricClass
    {
        [ManagementProbe]
        public string diskName;

        [ManagementProbe]
        public string datastoreName;

        [ManagementProbe]
        public long outstandingIOs;

        [ManagementProbe]
        public long commands;

        [ManagementProbe]
        public long usageRateKB;

        [ManagementProbe]
        public long readLatency;

        [ManagementProbe]
        public long writeLatency;

        [ManagementProbe]
        public string vmUniqueId;

        /// <summary>
        /// Base constructor first, then importData into this instance.
        /// </summary>
        public VMDiskStatsMetric(VMwareVMDiskStats internalStats)
             : base(internalStats)
        {
            importData(internalStats,this);
        }

        public override string createServiceId()
        {
            // With vmUniqueId "u1" and diskName "scsi0" the result is "VMGUEST:DISK:u1:scsi0". A
            // null vmUniqueId concatenates as empty and gives "VMGUEST:DISK::scsi0".
            return "VMGUEST:DISK:" + vmUniqueId + ":" + diskName;
        }

        /// <summary>
        /// Typed to VMDiskStatsMetric; looked up anew on each access.
        /// </summary>
        internal static MetricStoreBase MetricStore => WMIPerformanceDataProvider.Instance.GetRepositoryForClass<VMDiskStatsMetric>();

        [ManagementEnumerator]
        public new static IEnumerable EnumerateMetrics()
        {
            return MetricStore;
        }

        [ManagementBind]
        public static ExportedMetricClass GetInstance(string entityId)
        {
            return ManagementBing(MetricStore.GetMetricInst, entityId);
        }
    }

    [System.Serializable]
    [ManagementEntity(Name = "VMNetStats")]
    internal sealed class VMNetStatsMetric : ExportedMetricClass
    {
        [ManagementProbe]
        public string netName;

        [ManagementProbe]
        public long transmitRate;

        [ManagementProbe]
        public long receiveRate;

        [ManagementProbe]
        public long droppedRx;

        [ManagementProbe]
        public long droppedTx;

        [ManagementProbe]
        public string vmUniqueId;

        /// <summary>
        /// Base constructor first, then importData into this instance.
        /// </summary>
        public VMNetStatsMetric(VMwareVMNetStats internalStats)
            : base(internalStats)
        {
            importData(internalStats,this);
        }

        public override string createServiceId()
        {
            // Prefix plus EntityId: an entity id of nic1 yields "VMGUEST:NET:nic1". Unlike
            // VMDiskStatsMetric, vmUniqueId is not part of the id.
            return "VMGUEST:NET:" + EntityId;
        }

        /// <summary>
        /// Typed to VMNetStatsMetric; enumeration and binding both read through it.
        /// </summary>
        internal static MetricStoreBase MetricStore => WMIPerformanceDataProvider.Instance.GetRepositoryForClass<VMNetStatsMetric>();

        [ManagementEnumerator]
        public new static IEnumerable EnumerateMetrics()
        {
            return MetricStore;
        }

        /// <summary>
        /// Resolves one VMNetStats instance by entity id through ManagementBing, the same way as
        /// every other class here.
        /// </summary>
        [ManagementBind]
        public static ExportedMetricClass GetInstance(string entityId)
        {
            return ManagementBing(MetricStore.GetMetricInst, entityId);
        }
    }
}
