using System;
using System.Collections.Generic;
using System.Management.Instrumentation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Collections;
using ixtaNex;
using ixtaNex.FrontEnds;

namespace ixtaNex
{
    /// <summary>
    /// Common base class for metrics that are exposed to WMI
    /// </summary>
    [Serializable]
    [ManagementEntity(External=false)]
    abstract class ExportedMetricClass : IComparable, IComparable<ExportedMetricClass>
    {     
        /// <summary>
        /// Windows line termination.
        /// </summary>
        protected static readonly string NL = Environment.NewLine;
        /// <summary>
        /// Primary key of the metric.
        /// </summary>
        [ManagementKey(Name = "entityId")]
        public string EntityId { get; protected set; }
        /// <summary>
        /// ExportedMetricClass entityId property is calculated from the internal stats entity id property.
        /// </summary>
        /// <param name="internalStats">Underlying data that is hooked to host | vm (guest) | cluster | datacenter | non-performance data | storage entity</param>
        public ExportedMetricClass(MetricClass internalStats)
        {
            // EntityId is fixed from the internal stats and becomes the key in MetricStore. A null
            // internalStats throws here.
            EntityId = internalStats.EntityID;
        }
        abstract public string createServiceId();

        /// <summary>
        /// Return comparison result of current instance with another ExportedMetricClass instance
        /// </summary>
        /// <param name="obj">ExportedMetricClass instance</param>
        /// <returns>input parameter compare to the current class instance</returns>
        public int CompareTo(object obj)
        {
            // An object of another type throws InvalidCastException.
            ExportedMetricClass input = (ExportedMetricClass)obj;
            return this.CompareTo(input);
        }
        /// <summary>
        /// Return comparison result of current instance with another ExportedMetricClass instance
        /// </summary>
        /// <param name="other">ExportedMetricClass instance</param>
        /// <returns>input parameter compare to the current class instance</returns>
        public int CompareTo(ExportedMetricClass other)
        {
            // The comparison is case-insensitive and culture-aware. Ids that differ only in case
            // compare equal here, while MetricStore keeps them as separate keys.
            return string.Compare(this.EntityId, other.EntityId, true);
        }
        /// <summary>
        /// ExportedMetricClass comparer which is based n the entityIds.
        /// </summary>
        public static readonly IComparer<ExportedMetricClass> DefaultComparer = new Comparer();
        /// <summary>
        /// Ordering is delegated entirely to CompareTo, so it shares the same case-insensitive
        /// rule.
        /// </summary>
        private sealed class Comparer : IComparer<ExportedMetricClass>
        {
            /// <summary>
            /// Compares metrics. Compare is based in namely entityIds.
            /// </summary>
            /// <param name="x">The first object to compare.</param>
            /// <param name="y">The second object to compare.</param>
            /// <returns></returns>
            public int Compare(ExportedMetricClass x, ExportedMetricClass y)
            {
                return x.CompareTo(y);
            }
        }

        #region Utility functions

        /// <summary>
        /// Native COM call that ends impersonation of the client on the current thread. It is
        /// called before store access in both the enumerate and bind paths.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("OLE32.DLL", CharSet = CharSet.Auto)]
        internal static extern int CoRevertToSelf();

        /// <summary>
        /// Copies all the fields from the internal class
        /// to this class, as they all have names
        /// corresponding to the internal class.
        /// </summary>
        /// <param name="internalView">Internal underlying stats source</param>
        /// <param name="externalView">External view that is exposed to WIM</param>
		public void importData(Object internalView, Object externalView)
		{
			try
			{	
				Type internalType = internalView.GetType();	
				Type externalType = externalView.GetType();
				// GetFields returns public fields only. EntityId is a property, so it is not
				// copied here; the constructor sets it.
				FieldInfo[] fields = externalType.GetFields();

                
				for (int i = 0; i < fields.Length; i++)
				{	
					string fieldName = fields[i].Name;
					// Every public field of the external type must exist under the same name on
					// the internal type, or an ArgumentException stops the import. Extra internal
					// fields are ignored.
					FieldInfo internalField = internalType.GetField(fieldName);
					if (internalField == (FieldInfo)null)
					{
						throw new System.ArgumentException("Missing internal field "
							+ internalType.Name + "." + fieldName);
					}

					object valObj = internalField.GetValue(internalView);
					// ManagementInstrumentation bug - floating point properties must always be strings.
					if (internalField.FieldType == typeof(double)
						&& fields[i].FieldType == typeof(String))
					{
						// A double going into a string field is formatted with at most one
						// decimal, in the current culture. For example, 12.34 becomes "12.3" and
						// 7.0 becomes "7". Other types are assigned as they are, so the field
						// types must be assignable or SetValue throws.
						valObj = String.Format("{0:0.#}", valObj);
					}
					fields[i].SetValue(externalView, valObj);
				}
			}
			catch (Exception e)
			{
				throw e;
			}
		}
        /// <summary>
        /// A management event (WMI) bind method implementations for the metric instances.
        /// 
        /// Current implementation assumes the allways on principle (that is the performance collection should be up and running all the time the WMI stack is up and running) 
        /// </summary>
        /// <param name="metricGetFunc">Method to use to get the metric instance. The access is via WMI metric exported.</param>
        /// <param name="entityId">rntity id i.e. the unique WMI ManagementKey identifier of the metric.</param>
        /// <returns>Requested ExportedMetricClass, otherwise a WMI loookup exception is thrown (caught by WMI) and the binding goes into failure mode.</returns>
        protected static
        ExportedMetricClass ManagementBing(Func<string, ExportedMetricClass> metricGetFunc, string entityId)
        {
            NTrace.post(4, "WMIMC", "ManagementBing called, entityId=" + entityId);
            // The WMI caller's impersonation is reverted before the store is read, so the lookup
            // runs as the process identity.
            CoRevertToSelf();
            ExportedMetricClass instance = metricGetFunc(entityId);
            if (instance != null)
            {
                return instance;
            }
            NTrace.post(1, "WMIMC", "ManagementBing throw InstanceNotFoundException, entityId=" + entityId);
            // WMI receives this as "instance not found" for the requested key.
            throw new InstanceNotFoundException("entityId=" + entityId);
        }
        #endregion

        #region ToString
        /// <summary>
        /// Stats report serializer. That is the stats are exported as XML in the form 
        /// maps the data as &lt;field name="xxx"> value="xxx" /&gt;
        /// </summary>
        /// <returns>XML string of the field names and values organized inside of calss names tags</returns>
        public override string ToString()
        {
            String buf = "";
            // The {0} placeholder gets a name that already has quotes added, so the pattern itself
            // has no quotes around it.
            String fmt = "  <field name={0} value='{1}' />" + NL;

            try
            {
                Type type = this.GetType();
                FieldInfo[] fields = type.GetFields();

                // entityId is written first by hand, because it is a property and GetFields does
                // not return it.
                buf = "<" + type.Name + ">" + NL +            
                "  <field name='entityId'           value='" + MetricClass.encode(this.EntityId) + "' />" + NL;
                
                for (int i = 0; i < fields.Length; i++)
                {
                    // Fields declared on this base type are skipped. The shown base declares no
                    // public fields, so every subclass field is written.
                    if (!fields[i].DeclaringType.ToString().EndsWith(".ExportedMetricClass"))
                    {
                        String fieldName = "'" + fields[i].Name + "'";
                        // The quoted name is padded to 20 characters so the values line up. For
                        // example, 'vmTotal' is 9 characters and gets 11 spaces.
                        while (fieldName.Length < 20)
                        {
                            fieldName += " ";
                        }
                        object valObj = fields[i].GetValue(this);

                        // A DateTime is written as its Ticks value, with the readable form placed
                        // in an XML comment just before it.
                        if (fields[i].FieldType.FullName == "System.DateTime")
                        {
                            buf += String.Format("  <!-- {0} formatted: {1} -->" + NL, fields[i].Name,((DateTime)valObj).ToString());
                            buf += String.Format(fmt, fieldName, ((DateTime)valObj).Ticks);
                        }
                        else
                        {
                            // A null field value, such as an unset string, is written as an empty
                            // value.
                            buf += String.Format(fmt, fieldName, MetricClass.encode( valObj == null ? "" : valObj.ToString() ));
                        }
                    }
                }
                buf += "</" + type.Name + ">" + NL;

                return buf;
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        #endregion
    }   
    /// <summary>
    /// The Cluster stats.
    /// </summary>
    [Serializable]
    [ManagementEntity(Name = "Cluster")]
    sealed class ClusterMetric : ExportedMetricClass
    {
        /// <summary>
        /// The name of the cluster
        /// </summary>
        [ManagementProbe]
        public string  clusterName;
        /// <summary>
        /// Consumed CPU as percentage
        /// </summary>
        [ManagementProbe]
        public double   cpuUsedPct;
        /// <summary>
        /// Consumes CPU as usage in MHz
        /// </summary>
        [ManagementProbe]
        public long cpuUsageMHz;
        /// <summary>
        /// Memory pressure
        /// </summary>
        [ManagementProbe]
        public double memoryPressure;
        /// <summary>
        /// Consumed free memory percentage, i.e. usage percent
        /// </summary>
        [ManagementProbe]
        public double memoryUsedPct;
        /// <summary>
        /// Consumed free memory MB, i.e. memory usage MB
        /// </summary>
        [ManagementProbe]
        public long memoryUsedMB;
        /// <summary>
        /// Number of active VMs inside of the cluster
        /// </summary>
        [ManagementProbe]
        public long vmActive;
        /// <summary>
        /// Number of shutdown VMs inside of the cluster
        /// </summary>
        [ManagementProbe]
        public long vmShutdown;
        /// <summary>
        /// Number of suspended VMs inside of the cluster
        /// </summary>
        [ManagementProbe]
        public long vmSuspended;
        /// <summary>
        /// Number of total VMs inside of the cluster
        /// </summary>
        [ManagementProbe]
        public long vmTotal;
        /// <summary>
        /// Total number of VMotions that have been made inside of the cluster
        /// </summary>
        [ManagementProbe]
        public long totalvMotions;
        /// <summary>
        /// Total disk usage rate
        /// </summary>
        [ManagementProbe]
        public double totalDiskUsageRate;
        /// <summary>
        /// Total network usage rate
        /// </summary>
        [ManagementProbe]
        public double totalNetUsageRate;
        /// <summary>
        /// Free shared storage available
        /// </summary>
        [ManagementProbe]
        public double freeStorage;
        /// <summary>
        /// CPU pressure
        /// </summary>
        [ManagementProbe]
        public double cpuPressure;
        /// <summary>
        /// Number of (virtual) CPUs
        /// </summary>
        [ManagementProbe]
        public long vCpuCount;
        /// <summary>
        /// Composes new Cluster metric instance. The cluster is assumed to be active i.e. performance collected cluster.
        /// </summary>
        /// <param name="internalStats"></param>
        public ClusterMetric(VMwareCluster internalStats)
        : 
            base(internalStats)
        {
            // Every public field is filled from the same-named field of the internal stats.
            // VMwareCluster must therefore declare each of these names.
            importData(internalStats, this);    
        }

        /// <summary>
        /// Cluster entityId is not any pre-processed.
        /// </summary>
        /// <returns>The entityId</returns>
        public override string createServiceId()
        {
            // Cluster ids are passed on unchanged, with no prefix added.
            return this.EntityId;
        }

        /// <summary>
        /// The store is resolved through the provider on every access, not cached in this class.
        /// </summary>
        internal static MetricStoreBase MetricStore { get { return WMIPerformanceDataProvider.Instance.GetRepositoryForClass<ClusterMetric>(); } }

        /// <summary>
        /// Management event handler for the enumerator. 
        /// This method is called by the WMI management provider when needed.
        /// </summary>
        /// <returns>A bulk of cluster metrics that are to be returned in enumerating request. CPU etc metrics are not available for host enumeration.</returns>
        [ManagementEnumerator]
        static public IEnumerable EnumerateMetrics()
        {
            // The store itself is returned. Each WMI enumeration calls GetEnumerator and gets the
            // current snapshot.
            return MetricStore;
        }

        /// <summary>
        /// Management event hanler for Bind operation. This function is called when WMI management need related find a related ClusterMetric instance. 
        /// For example a user might query for a clustersStats[entityId=VMCLUSTER:dc659g7/cluster33].
        /// </summary>
        /// <param name="entityId">Provided entity id that may contain a metric instance i.e. occure in the metric instance collection.</param>
        /// <returns>A ClusterMetric instance or throws if instance is not found.</returns>
        [ManagementBind]
        static public ExportedMetricClass GetInstance(string entityId)
        {
            // A null or empty entityId makes GetMetricInst throw ArgumentException before the
            // not-found path is reached.
            return ManagementBing(MetricStore.GetMetricInst, entityId);
        }
    }
    /// <summary>
    /// Resource pool metric. Retrieves the VMware provided stats and exposes to
    /// WMI management layer.
    /// </summary>
    [Serializable]
    [ManagementEntity(Name = "ResourcePool")]
    sealed class ResourcePoolMetric : ExportedMetricClass
    {
        /// <summary>
        /// The pool's cluster id
        /// </summary>
        [ManagementProbe]
        public string  clusterId;
        /// <summary>
        /// The pool's name.
        /// </summary>
        [ManagementProbe]
        public string  poolName;
        /// <summary>
        /// The pools id.
        /// </summary>
        [ManagementProbe]
        public string  poolId;
        /// <summary>
        /// The immediate parent aka root id.
        /// </summary>
        [ManagementProbe]
        public string  parentId;
        /// <summary>
        /// The consumed CPU usage in MHz.
        /// </summary>
        [ManagementProbe]
        public long    cpuUsageMhz;
        /// <summary>
        /// The consmed CPU usage as percentage
        /// </summary>
        [ManagementProbe]
        public double   cpuUsedPct;
        /// <summary>
        /// Consumed memory size.
        /// </summary>
        [ManagementProbe]
        public long    memoryUsed;
        /// <summary>
        /// Consumed memory size as percentage.
        /// </summary>
        [ManagementProbe]
        public double   memoryUsedPct;
        /// <summary>
        /// Number of active VMs inside of the pool (based on stats). 
        /// </summary>
        [ManagementProbe]
        public long    vmActive;
        /// <summary>
        /// Number of shutdown  VMs inside of the pool (based on stats). 
        /// </summary>
        [ManagementProbe]
        public long    vmShutdown;
        /// <summary>
        /// Number of suspended VM  inside of the pool (based on stats). 
        /// </summary>
        [ManagementProbe]
        public long    vmSuspended;
        /// <summary>
        /// Total number of VMs inside of the pool. This is probably not the same thing
        /// as the total number of VMs that "belong to the cluster" or are located on some 
        /// ESX hosts. The ESX hosts may be moved by admins inside of the VMware resource pool.
        /// </summary>
        [ManagementProbe]
        public long    vmTotal;

        /// <summary>
        /// Composes a new instance of this class.
        /// </summary>
        /// <param name="internalStats">Stats</param>
        public ResourcePoolMetric(VMwareResourcePool internalStats)
        :
            base(internalStats)
        {
            // VMwareResourcePool must declare a field for every public field here, or construction
            // throws.
            importData(internalStats, this); 
        }

        /// <summary>
        /// Resource pool instance identifier found from the legacy stats. In this function the internal 
        /// representation is converted into external service identifier. In practice the internal
        /// entityIds i.e. ResourcePoolMetric.EntityId do not containt the entity type identifier
        /// that is present for host and vm instance types.
        /// </summary>
        /// <returns>Entity identifier without inter-leaving assumptions to the mangement client.</returns>
        public override string createServiceId()
        {
            // The prefix is added only once. "pool1" becomes "VMPOOL:pool1", and "VMPOOL:pool1" is
            // returned as it is.
            if (this.EntityId.StartsWith("VMPOOL:"))
                return this.EntityId;
            return "VMPOOL:" + this.EntityId;
        }

        internal static MetricStoreBase MetricStore { get { return WMIPerformanceDataProvider.Instance.GetRepositoryForClass<ResourcePoolMetric>(); } }

        /// <summary>
        /// Enumeration management event. Adds all found ResourcePoolMetric instances to enumeration.
        /// </summary>
        /// <returns>Iterable collcetion of metrics</returns>
        [ManagementEnumerator]
        static public IEnumerable EnumerateMetrics()
        {
            // Like the cluster case, the store is returned so that each enumeration takes a fresh
            // snapshot.
            return MetricStore;
        }

        /// <summary>
        /// Management event had for retrieving ResourcePool instances from management 
        /// stack i.e. specific instance requests.
        /// </summary>
        /// <param name="entityId">Entity ID is the uniqiue key for resource pool metrics</param>
        /// <returns>An instance of ResourcePoolmetric or throws if instance is not found.</returns>
        [ManagementBind]
        static public ExportedMetricClass GetInstance(string entityId)
        {
            return ManagementBing(MetricStore.GetMetricInst, entityId);
        }
    }   
    /// <summary>
    /// Host properites metric class. Captures the host properties based
    /// on the stats data.
    /// </summary>
    [Serializable]
    [ManagementEntity(Name = "HostProperties")]
    sealed class HostPropertiesMetric : ExportedMetricClass
    {
        /// <summary>
        /// VMware management data service configuration group.
        /// </summary>
        [ManagementProbe]
        public string clusterId;
        /// <summary>
        /// Name of the host
        /// </summary>
        [ManagementProbe]
        public string hostName;
        /// <summary>
        /// API type used for data aquasition
        /// </summary>
        [ManagementProbe]
        public string apiType;
        /// <summary>
        /// API version number
        /// </summary>
        [ManagementProbe]
        public string apiVersion;
        /// <summary>
        /// Build number
        /// </summary>
        [ManagementProbe]
        public int build;
        /// <summary>
        /// Connection state of the host
        /// </summary>
        [ManagementProbe]
        public string connectionState;
        /// <summary>
        /// Number of CPU cores on the host
        /// </summary>
        [ManagementProbe]
        public int cpuCores;
        /// <summary>
        /// Speed of the CPU in MHz
        /// </summary>
        [ManagementProbe]
        public int cpuMhz;
        /// <summary>
        /// Model name of the host's CPU
        /// </summary>
        [ManagementProbe]
        public string cpuModel;
        /// <summary>
        /// Number of CPU cards / packages
        /// </summary>
        [ManagementProbe]
        public int cpuPkgs;
        /// <summary>
        /// Number of CPU execution threads
        /// </summary>
        [ManagementProbe]
        public int cpuThreads;
        /// <summary>
        /// Custom tag
        /// </summary>
        [ManagementProbe]
        public string customTag0;
        [ManagementProbe]
        public string customTag1;
        [ManagementProbe]
        public string customTag2;
        [ManagementProbe]
        public string fullName;
        [ManagementProbe]
        public bool inMaintenanceMode;
        /// <summary>
        /// Number of Host bus adapters
        /// </summary>
        [ManagementProbe]
        public int numHBAs;
        /// <summary>
        /// Number of network interface cards
        /// </summary>

        [ManagementProbe]
        public int numNICs;
        /// <summary>
        /// Host's platform id
        /// </summary>

        [ManagementProbe]
        public int platform;
        /// <summary>
        /// Host's produce id
        /// </summary>

        [ManagementProbe]
        public int product;
        /// <summary>
        /// Host's system model name
        /// </summary>

        [ManagementProbe]
        public string systemModel;
        /// <summary>
        /// Host's unique identifier.
        /// </summary>

        [ManagementProbe]
        public string uuId;
        /// <summary>
        /// Vendor name of the host machine
        /// </summary>

        [ManagementProbe]
        public string vendor;
        /// <summary>
        /// VMware version of  the ESX host
        /// </summary>

        [ManagementProbe]
        public string vmwareVersion;
        /// <summary>
        /// vCenter managing server name
        /// </summary>

        [ManagementProbe]
        public string vcName;

        /// <summary>
        /// Host properties constructor, mappes the utility class variables to 
        /// anothre to be exposed via WMI.
        /// </summary>
        /// <param name="internalStats"></param>
        public HostPropertiesMetric(VMwareHostProperties internalStats)
        :
            base(internalStats)
        {
            // VMwareHostProperties must declare every public field here under the same name, with
            // an assignable type.
            importData(internalStats, this); 
        }
        /// <summary>
        /// External Host properties id.
        /// </summary>
        /// <returns>Entity id</returns>
        public override string createServiceId()
        {
            // "VMHOST:" is always added without a check, so an id that already has the prefix
            // would get it twice.
            return "VMHOST:" + this.EntityId;
        }

        internal static MetricStoreBase MetricStore { get { return WMIPerformanceDataProvider.Instance.GetRepositoryForClass<HostPropertiesMetric>(); } }
        /// <summary>
        /// Management event hanler for enumeration. Returns all found HostPropertiesMetric instances via iterable collection.
        /// </summary>
        /// <returns>Stats from the properties data</returns>
        [ManagementEnumerator]
        static public IEnumerable EnumerateMetrics()
        {
            return MetricStore;
        }

        /// <summary>
        /// Management event had for retrieving a host properties instance. Checks the entityId and returns 
        /// an instance of HostPropertiesMetric based on the provided entity id.
        /// </summary>
        /// <param name="entityId">Entity id i.e. we check for podssible HostPropertiesMetric</param>
        /// <returns>Host properties instance of HostPropertiesMetric or throws if instance is not found..</returns>
        [ManagementBind]
        static public ExportedMetricClass GetInstance(string entityId)
        {
            // An empty entityId throws ArgumentException, and an unknown one throws
            // InstanceNotFoundException.
            return ManagementBing(MetricStore.GetMetricInst, entityId);
        }
    }	
}
