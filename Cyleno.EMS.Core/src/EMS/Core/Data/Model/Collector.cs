/*
 * Models one data collector: its identity, its settings, the topology elements assigned to it and
 * the performance counters that report its load. A collector is built unbound and becomes usable
 * through Bind. Bind attaches the shared WorkingState, queues a counter publish, and watches
 * WorkflowsPerCollector across the global, monitoring-group and collector settings so the counters
 * are republished when it changes. Effective settings are merged in that same order, and a later
 * level wins only where its setting is marked overridden. Equality, ==, != and hashing all go
 * through the Guid.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Cyleno.EMS.ClientAPI;
using Cyleno.EMS.Common.Logging;
using Cyleno.EMS.Core.ClientAPI;
using Cyleno.EMS.Core.Config;
using Cyleno.EMS.Core.Data.Repository;
using Cyleno.EMS.Core.Helpers;
using Cyleno.EMS.Core.SelfManagement;

namespace Cyleno.EMS.Core.Data.Model
{
	[DataContractProvider(typeof(CollectorDataContract))]
	public class Collector: EntityBase, IEquatable<Collector>
	{
		private static readonly string TID = "COLL";

		private string _name = String.Empty;
		private string _guid = String.Empty;
		private string _version = String.Empty;
		private string _installDir = String.Empty;

		private bool _available;
		private CollectorSettings _collectorSettings;
		private MonitoringGroup _monitoringGroup;

		// Depencies:
		private WorkingState _workingState;
		/// <summary>
		/// Calls OnWorkflowsPerCollectorChanged. It is disposed and recreated on each Bind and
		/// disposed on UnBind.
		/// </summary>
		private CollectorConfigurationObserver _observer;

		/// <summary>
		/// Compares Guids ordinally and case-sensitively and also backs ==, != and Equals. Because
		/// it checks nulls with ReferenceEquals, comparing a Collector to null does not recurse.
		/// </summary>
		internal static IEqualityComparer<Collector> Comparer = new CollectorEqualityComparer();


		public Collector(string name, string guid, bool available, string version, string installDir)
		{
			_name = name;
			_guid = guid;
			_available = available;
			_version = version;
			_installDir = installDir;
			// The five-argument constructor leaves MonitoringGroup null. It must be set before
			// Bind or GetEffectiveSettings, which both read its CollectorSettings.
			_collectorSettings = new CollectorSettings(SettingsLevel.Collector);
		}

		public Collector(string name, string guid, MonitoringGroup monitoringGroup, bool available, string version, string installDir) : this(name, guid, available, version, installDir)
		{
			_monitoringGroup = monitoringGroup;
		}

		public string Name
		{
			get
			{
				return _name;
			}
			set
			{
				_name = value;
			}
		}

		public string Guid
		{
			get
			{
				return _guid;
			}
			set
			{
				_guid = value;
			}
		}

		public bool Available
		{
			get
			{
				return _available;
			}
			set
			{
				_available = value;
			}
		}

		public string Version
		{
			get
			{
				return _version;
			}
			set
			{
				_version = value;
			}
		}

		public string InstallDir
		{
			get
			{
				return _installDir;
			}
			set
			{
				_installDir = value;
			}
		}


		/// <summary>
		/// The private properties below are exposed through the data contract under the names in
		/// their attributes. Only MonitoringGroup has a setter.
		/// </summary>
		[DataContractPropertyBinding("Id")]
		private string _Id
		{
			get
			{
				return Guid;
			}
		}


		[DataContractPropertyBinding("Name")]
		private string _Name
		{
			get
			{
				return Name;
			}
		}


		[DataContractPropertyBinding("Version")]
		private string _Version
		{
			get
			{
				return Version;
			}
		}


		[DataContractPropertyBinding("InstallDir")]
		private string _InstallDir
		{
			get
			{
				return InstallDir;
			}
		}


		[DataContractPropertyBinding("Available")]
		private bool _Available
		{
			get
			{
				return Available;
			}
		}


		[DataContractPropertyBinding("MonitoringGroup")]
		private string _MonitoringGroup
		{
			get
			{
				return MonitoringGroup != null ? MonitoringGroup.Name : "";
			}
			set
			{
				// Writes are ignored while unbound. When bound, the name is looked up among the
				// working state's groups, and an unknown name throws ArgumentException.
				if (IsBinded)
				{
					MonitoringGroup mGrp = WorkingState.MonitoringGroups.FindMonitoringGroup(value);
					if (mGrp != null)
					{
						MonitoringGroup = mGrp;
						// The new group may now have exactly one datastore-capable collector, so
						// orphaned datastore jobs are handed to that one.
						AssignOrphanedDatastoreJobs();
						return;
					}
					throw new ArgumentException("MonitoringGroup");
				}
			}
		}

		public CollectorSettings CollectorSettings
		{
			get
			{
				return _collectorSettings;
			}
			set
			{
				_collectorSettings = value;
			}
		}

		public MonitoringGroup MonitoringGroup
		{
			get
			{
				return _monitoringGroup;
			}
			set
			{
				// Elements are updated only on an actual change while bound. They are the ones
				// TopologyElements returns, so elements whose parent is neither a Target nor a
				// split business view keep their old group.
				if (_monitoringGroup != value)
				{
					_monitoringGroup = value;
					NTrace.Debug(TID, "Set Monitoring Group \"{0}\" to \"{1}\" with GUID \"{2}\"", _monitoringGroup.Name, Name, Guid);
					if (IsBinded)
					{
						foreach (TopologyElement el in TopologyElements)
						{
							el.MonitoringGroup = _monitoringGroup;
						}
					}
				}
			}
		}

		internal WorkingState WorkingState
		{
			get
			{
				return _workingState;
			}
			set
			{
				_workingState = value;
			}
		}

		public bool IsDatastoreJobSupported
		{
			get
			{
				// Version must parse as System.Version, or the constructor throws. The comparison
				// is numeric, so "10.1" passes while "5.5" does not.
				return (new Version(Version) >= new Version("6.0"));
			}
		}

		public void Bind(WorkingState state)
		{
			// The duplicate check runs against state.Collectors before WorkingState is set. Bind
			// must therefore happen before this collector is added there, and a Guid already
			// present, compared ignoring case, throws ArgumentException.
			if (IsBinded) throw new InvalidOperationException();
			foreach (Collector col in state.Collectors)
			{
				if (String.Equals(Guid, col.Guid, StringComparison.OrdinalIgnoreCase))
				{
					throw new ArgumentException();
				}
			}
			WorkingState = state;
			WorkingState.PerfCountersPublishQueue
				.AddTask(new Action<IReadWriteAccessProvider>[] { PublishObjectCount });
			DisposeHelper.NullSafeDispose(ref _observer);
			_observer = new CollectorConfigurationObserver(
				WorkingState.CollectorSettings, MonitoringGroup.CollectorSettings, CollectorSettings);
			_observer.AddHandler(
				"WorkflowsPerCollector", OnWorkflowsPerCollectorChanged);
		}
		public void UnBind()
		{
			DisposeHelper.NullSafeDispose(ref _observer);
			try
			{
				// perfcounter's instance is (name + GUID)
				string perfCounterInstName = MakePerfCounterInstanceName();
				// A PerfCounterException here is logged and swallowed, so UnBind completes.
				ServiceLocator.GetService<IPerfCountersProvider>()
					.Destroy(
						CollectorsCategory.CategoryName,
						"Total Objects",
						perfCounterInstName);
			}
			catch (PerfCounterException e)
			{
				NTrace.post(1, TID, "Failed to remove perfcounter. Error: " + e.ToString());
			}
		}
		public bool IsBinded
		{
			get
			{
				return (WorkingState != null);
			}
		}

		public List<CollectorJob> GetAssignedJobs()
		{
			// SplitClusters must hold a boxed bool. The job list is built with this collector as
			// the only collector.
			var isSplitClusters = (bool)WorkingState.EMSettings.Get("SplitClusters").Value;
			return JobDataAggregator.GetJobs(WorkingState.Targets, isSplitClusters, new[] { this });
		}

		public List<TopologyElement> TopologyElements
		{
			get
			{
				CheckBinded();
				List<TopologyElement> res = new List<TopologyElement>();
				foreach (var target in WorkingState.Targets)
				{	foreach (var el in target.Topology.GetTopologyElements(true))
					{
						// An element counts only if this collector owns it and its parent is a
						// Target or a split view. The cast assumes that any parent that is not a
						// Target implements IBusinessView.
						if (el.Collector == this && (el.Parent.GetDataType() == DataType.Target ||
						    ((IBusinessView)el.Parent).Split))
						{
							res.Add(el);
						}
					}
				}
				return res;
			}
		}

		internal IList<TopologyElement> GetAssignedElements()
		{
			// Unlike TopologyElements, this applies no parent filter and no binding check, so it
			// needs a bound collector.
			return WorkingState.Targets
				.SelectMany(targ => targ.Topology.GetTopologyElements(TopologyFilter.Builtin.EnumerateAllExceptContainer))
				.Where(el => el.Collector == this)
				.ToList();
		}

		private void OnWorkflowsPerCollectorChanged(ICollectorSetting setting)
		{
			NTrace.post(3, TID, "OnWorkflowsPerCollectorChanged: " + setting.Value);
			// Republishes every counter under the working state's read-write lock.
			PublishObjectCount(WorkingState.ReadWriteLock);
		}

		internal void PublishObjectCount(IReadConsumer locker)
		{
			int totalVMs = 0;
			int totalNets = 0;
			int totalVApps = 0;
			int totalRPools = 0;
			int totalHosts = 0;
			int totalSimpleClusters = 0;
			int totalDatastores = 0;
			int totalDVS = 0;
			int totalStoragePod = 0;
			int totalWorkflows = 0;
			// Counts are gathered under the read lock, and publishing runs after the lock is
			// released.
			using (var lck = locker.AcquireReadLock())
			{
				foreach (var target in WorkingState.Targets)
				{
					foreach (var el in target.Topology.GetTopologyElements(true))
					{
						if (el.Collector != this)
							continue;
						// Elements other than hosts, clusters and datastore containers contribute
						// nothing here.
						switch (el.GetDataType())
						{
							case DataType.Host:
								var host = el as Host;
								totalHosts++;
								totalWorkflows += host.WorkflowTotal;
								var snapshot = host.GetObjectCountSnapshot();
								totalVMs += snapshot.VMs;
								totalNets += snapshot.Nets;
								break;
							case DataType.Cluster:
								var cluster = (Cluster)el;
								// Only real clusters add to Clusters, but every cluster adds its
								// workflows, vApps and resource pools.
								if (cluster.Real)
								{
									totalSimpleClusters++;
								}
									
								totalWorkflows += cluster.WorkflowTotal;
								var snapshot2 = cluster.GetObjectCountSnapshot();
								totalVApps += snapshot2.VirtualApps;
								totalRPools += snapshot2.ResourcePools;
								break;
							case DataType.DatastoreContainer:
								var dsRoot = (DatastoreContainer)el;
								totalWorkflows += dsRoot.WorkflowTotal;
								totalDatastores += dsRoot.DatastoreCount;
								totalDVS+= dsRoot.DistrVSwitchCount;
								totalStoragePod+= dsRoot.StoragePodCount;
								break;
						}
					}
				}
			}
			// Workflows are excluded from the object total. For example, two hosts with 10 VMs and
			// 3 nets each plus one real cluster with 2 resource pools give 20 + 6 + 2 + 2 + 1 =
			// 31.
			var totalObjects = totalVMs + totalNets + totalVApps + totalRPools + totalHosts + totalSimpleClusters + totalDatastores + totalDVS + totalStoragePod;
			PublishCounter("Total Objects", totalObjects);
			PublishCounter("Total Workflows", totalWorkflows);
			PublishCounter("VMs", totalVMs);
			PublishCounter("Nets", totalNets);
			PublishCounter("VirtualApps", totalVApps);
			PublishCounter("ResourcePools", totalRPools);
			PublishCounter("Hosts", totalHosts);
			PublishCounter("Clusters", totalSimpleClusters);
			PublishCounter("Datastores", totalDatastores);
			PublishCounter("DistrVSwitch", totalDVS);
			PublishCounter("StoragePod", totalStoragePod);
			// Effective settings hold one entry per name, so SingleOrDefault finds at most one.
			// When none exists, the configured default string is parsed instead.
			var workflowsPerCollectorBaseSetting = GetEffectiveSettings()
								.SingleOrDefault(s => "WorkflowsPerCollector".Equals(s.Name));
			int workflowsPerCollector;
			if (workflowsPerCollectorBaseSetting != null)
			{
				workflowsPerCollector =
					Convert.ToInt32(workflowsPerCollectorBaseSetting.Value);
			}
			else
			{
				workflowsPerCollector = Convert.ToInt32(
					(string)VemConfig.Instance.CollectorSettings
						.GetByName("WorkflowsPerCollector")
						.DefaultValue);

			}
			// The workflow total is published as the load counter's value, and the
			// workflows-per-collector capacity as its base.
			PublishCounter("% Monitoring Load", totalWorkflows);
			PublishCounter("RawBaseForMonitoringLoad", workflowsPerCollector);
		}

		private void PublishCounter(string counterName, int value)
		{
			// Errors are logged per counter, so one failure does not stop the remaining publishes.
			try
			{
				var inst = MakePerfCounterInstanceName();
				ServiceLocator.GetService<IPerfCountersProvider>()
					.Publish(
						CollectorsCategory.CategoryName,
						counterName,
						inst,
						SetPerfCounterRawValue(value));
			}
			catch (PerfCounterException e)
			{
				NTrace.post(1, TID, "Failed to publish perfcounter. Error: " + e.ToString());
			}
		}

		/// <summary>
		/// Sums WorkflowTotal over every element type this collector owns. PublishObjectCount, by
		/// contrast, adds workflows from hosts, clusters and datastore containers only.
		/// </summary>
		internal int GetWorkflowCount()
		{
			int totalWorkflows = 0;
			foreach (var target in WorkingState.Targets)
			{
				foreach (var el in target.Topology.GetTopologyElements(true))
				{
					if (el.Collector == this)
					{
						totalWorkflows += el.WorkflowTotal;
					}
				}
			}
			return totalWorkflows;
		}

		internal bool EnableVMDiscovery
		{
			get
			{
				// Returns false when the setting is missing or its value is null. Otherwise the
				// value must be a boxed bool.
				bool res = false;
				var enableVmDiscovery = GetEffectiveSettings()
					.FirstOrDefault(s => "EnableVMDiscovery".Equals(s.Name));
				if (enableVmDiscovery != null)
				{
					var val = enableVmDiscovery.Value;
					if (val != null)
					res = (bool) val;
				}

				return res;
			}
		}

		private Action<PerformanceCounter> SetPerfCounterRawValue(int counterVal)
		{
			// The lambda captures the value, and the provider runs it against the counter
			// instance.
			return perfCounter => perfCounter.RawValue = counterVal;
		}

		private string MakePerfCounterInstanceName()
		{
			// format: name {guid}
			var name = Name;
			var guid = Guid;
			// For example, name "C1" and Guid "abc" give "C1 {abc}". Renaming the collector
			// therefore changes the instance that later publishes write to.
			return name + " {" + guid + "}";
		}

		private void CheckBinded()
		{
			if (!IsBinded)
			{
				throw new Exception("Object unbinded.");
			}
		}

	    public IEnumerable<ICollectorSetting> GetEffectiveSettings()
		{
			// Global setting names must be unique, since Add throws on a duplicate key.
			var map = new Dictionary<string, ICollectorSetting>();
			foreach (ICollectorSetting setting in WorkingState.CollectorSettings)
			{
				map.Add(setting.Name, setting);
			}

			ICollectorSetting fallbackSetting;

			// The group and collector levels replace a name only when their setting is Overriden,
			// and names missing from earlier levels are added either way. For example, global 100,
			// group 200 not overridden and collector 50 overridden give 50. With the collector not
			// overridden, the result is 100.
			foreach (ICollectorSetting setting in MonitoringGroup.CollectorSettings)
			{
				if (map.TryGetValue(setting.Name, out fallbackSetting))
				{
					if (setting.Overriden)
					{
						map[setting.Name] = setting;
					}
				}
				else
				{
					map.Add(setting.Name, setting);
				}
			}

			foreach (ICollectorSetting setting in CollectorSettings)
			{
				if (map.TryGetValue(setting.Name, out fallbackSetting))
				{
					if (setting.Overriden)
					{
						map[setting.Name] = setting;
					}
				}
				else
				{
					map.Add(setting.Name, setting);
				}
			}

			return map.Values.AsEnumerable();
		}

		public override string ToString()
		{
			return "[Collector:" + (Name ?? "<NULL>") + "]";
		}

		/// <summary>
		/// Handles one of the 'unlucky' datastore job situations - when a job has already been assigned to some monitoring group
		/// that also includes a collector not supporting datastores (i.e., of version &lt; 6.0). This datastore job is ends up being unassigned, so we attach it to
		/// the only available collector of the group that supports datastore jobs.
		/// </summary>
		public void AssignOrphanedDatastoreJobs()
		{
			// With zero or several datastore-capable collectors in the group, nothing is
			// reassigned.
			if (MonitoringGroup.AvailableCollectors.Where(c => c.IsDatastoreJobSupported).Count() == 1)
			{
				var groupTEs = MonitoringGroup.TopologyElements;
				// Selects datastore containers that have no collector, are in enabled targets, and
				// share a target with some element already in the group.
				foreach (var dsDetachedJob in from TargTE in WorkingState.Targets.Where(t => t.Enabled)
				                              from te in TargTE.Topology.GetAllTopologyElements()
				                              where te.GetDataType() == DataType.DatastoreContainer && te.Collector == null
				                              let dsJob = te
				                              where groupTEs.Any(groupTe => groupTe.Target == dsJob.Target)
				                              select dsJob)
				{
					dsDetachedJob.Collector = MonitoringGroup.AvailableCollectors.Single(c => c.IsDatastoreJobSupported);
				}
			}
		}

		#region Comparer
		private struct CollectorEqualityComparer: IEqualityComparer<Collector>
		{
			public bool Equals(Collector x, Collector y)
			{
				// Two nulls are equal, and one null never equals a non-null collector.
				if (ReferenceEquals(x, null) && ReferenceEquals(y, null))
				{
					return true;
				}
				if (ReferenceEquals(x, null))
				{
					return false;
				}
				if (ReferenceEquals(y, null))
				{
					return false;
				}
				return string.Equals(x.Guid, y.Guid, StringComparison.Ordinal);
			}

			public int GetHashCode(Collector collector)
			{
				if (collector == null)
				{
					// Hashing a null collector throws rather than returning a value.
					throw new ArgumentNullException("collector");
				}
				return collector.Guid.GetHashCode();
			}
		}

		public static bool operator ==(Collector x, Collector y)
		{
		    return Comparer.Equals(x, y);
		}

		public static bool operator !=(Collector x, Collector y)
		{
			return !Comparer.Equals(x, y);
		}

		public override bool Equals(Object anotherCollector)
		{
		    return Comparer.Equals(this, (Collector)anotherCollector);
		}

		public override int GetHashCode()
		{
			return Comparer.GetHashCode(this);
		}

		public bool Equals(Collector collector)
		{
			return Comparer.Equals(this, collector);
		}
		#endregion
	}

	/// <summary>
	/// Describes one job: its name, its type, the elements it covers and the collector meant to run
	/// it.
	/// </summary>
	public sealed class CollectorJob
	{
		public override string ToString()
		{
			return JobType + ":" + JobName.ToString();
		}

		public JobName JobName;

		public JobType JobType;

		public TopologyElement[] TopologyElements;

		public Collector TargetCollector;

		private class EqualityComparer : IEqualityComparer<CollectorJob>
		{
			/// <summary>
			/// Jobs are compared on JobName alone, ignoring type, elements and target collector.
			/// </summary>
			public bool Equals(CollectorJob x, CollectorJob y)
			{
				return _ordinalIgnoreCaseStrComparer.Equals(x.JobName, y.JobName);
			}

			public int GetHashCode(CollectorJob obj)
			{
				return _ordinalIgnoreCaseStrComparer.GetHashCode(obj.JobName);
			}

			private StringComparer _ordinalIgnoreCaseStrComparer = StringComparer.OrdinalIgnoreCase;
		}

		internal static readonly IEqualityComparer<CollectorJob> Comparer = new EqualityComparer();
	}
}
