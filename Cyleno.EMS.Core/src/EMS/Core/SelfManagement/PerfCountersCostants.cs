/*
 * Describes Windows performance counter categories declaratively. A subclass carries a
 * PerfCounderGroup attribute that names the category, and each public const string field tagged
 * with PerfCounter names one counter. The base constructor reads these attributes by reflection
 * into a CounterCreationDataCollection, and the methods then create, delete or empty the real
 * category by that name. Two multi-instance categories are defined, one for servers and one for
 * collectors.
 */
using System;
using System.Diagnostics;

namespace Cyleno.EMS.Core.SelfManagement
{
	public abstract class AbstractPerfCategory
	{
		#region Properties

		public string Name
		{
			get
			{
				return _categoryName;
			}
			private set
			{
				_categoryName = value;
			}
		}
		private string _categoryName;

		public PerformanceCounterCategoryType Type
		{
			get
			{
				return _type;
			}
			private set
			{
				_type = value;
			}
		}
		private PerformanceCounterCategoryType _type;

		public CounterCreationDataCollection Counters
		{
			get
			{
				return _counters;
			}
		}
		private CounterCreationDataCollection _counters;

		#endregion

		/// <summary>
		/// Every subclass construction runs Validate, so a missing group attribute, an empty name
		/// or a duplicate counter name fails here.
		/// </summary>
		public AbstractPerfCategory()
		{
			Validate();
		}

		public bool CreatePerfCategory()
		{
			if (!IsExist())
			{
				// The help text and type come straight from the attribute, while the Name and Type
				// properties were set from the same attribute in Validate.
				PerfCounderGroupAttribute catAttr = (PerfCounderGroupAttribute) Attribute.GetCustomAttribute(GetType(), typeof(PerfCounderGroupAttribute), false);
				PerformanceCounterCategory.Create(catAttr.Name, catAttr.HelpText, catAttr.CategoryType, _counters);
				return true;
			}

			return false;
		}

		public bool RemovePerfCategory()
		{
			if (IsExist())
			{
				PerformanceCounterCategory.Delete(Name);
				return true;
			}

			return false;
		}

		public int RemoveAllInstances()
		{
			// -1 tells the caller the category does not exist. 0 means it exists but no counters
			// were removed.
			int deleted = -1;
			if (IsExist())
			{
				deleted = 0;
				var category = PerfCountersHelper.GetPerfCategoryByName(this.Name);
				foreach (var instanceName in category.GetInstanceNames())
				{
					var instances = category.GetCounters(instanceName);
					foreach (var instance in instances)
					{
						using (instance)
						{
							// Counters start read-only, and RemoveInstance needs a writable one.
							instance.ReadOnly = false;
							instance.RemoveInstance();
							// Counts one per counter per instance, so two instances of the
							// four-counter servers category give 8.
							deleted ++;
						}
					}
				}
			}

			return deleted;
		}

		public bool IsExist()
		{
			return PerformanceCounterCategory.Exists(Name);
		}

		private void Validate()
		{
			PerfCounderGroupAttribute metaData = (PerfCounderGroupAttribute)Attribute.GetCustomAttribute(GetType(), typeof(PerfCounderGroupAttribute), false);

			Name = metaData.Name;
			if (String.IsNullOrEmpty(Name))
				throw new ArgumentException("Name");

			Type = metaData.CategoryType;

			// Public static fields include const fields, whose literal value GetValue(null)
			// returns. CategoryName has no PerfCounter attribute and is skipped.
			System.Reflection.FieldInfo[] fieldInfo = GetType().GetFields(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.GetField);
			
			var constantNamesDict = new System.Collections.Generic.List<string>(fieldInfo.Length);
			_counters = new CounterCreationDataCollection();
			foreach (System.Reflection.FieldInfo fi in fieldInfo)
			{
				PerfCounterAttribute attr = (PerfCounterAttribute)Attribute.GetCustomAttribute(fi, typeof(PerfCounterAttribute), false);
				if (attr != null)
				{
					string counterName = fi.GetValue(null) as string;
					// When the attribute has no help text, the counter name doubles as its
					// description.
					string title = attr.HelpText ?? counterName;
					if (String.IsNullOrEmpty(counterName))
						throw new System.ArgumentException(counterName, "counterName");
					// A repeated counter name throws PerfCounterException before anything is
					// created.
					if (constantNamesDict.Contains(counterName))
						throw new PerfCounterException(counterName);
					_counters.Add(new CounterCreationData(counterName, title, attr.CounterType));
					constantNamesDict.Add(counterName);
				}
			}
		}
	}   // AbstractPerfCategory

	/// <summary>
	/// The constant values, not the field names, become the counter names in the category.
	/// </summary>
	[PerfCounderGroup("Cyleno VMware Servers", CategoryType = PerformanceCounterCategoryType.MultiInstance)]
	public sealed class TargetsCategory : AbstractPerfCategory
	{
		[PerfCounter(PerformanceCounterType.NumberOfItems32)]
		public const string TOTAL_OBJECTS = "Total Objects";

		[PerfCounter(PerformanceCounterType.NumberOfItems32)]
		public const string Clusters = "Clusters";

		[PerfCounter(PerformanceCounterType.NumberOfItems32)]
		public const string Hosts = "Hosts";

		[PerfCounter(PerformanceCounterType.NumberOfItems32)]
		public const string VMs = "VMs";

		#region Properties

		/// <summary>
		/// Built by constructing a throwaway instance so that Validate reads the attribute, which
		/// gives "Cyleno VMware Servers".
		/// </summary>
		public static readonly string CategoryName = new TargetsCategory().Name;		

		#endregion

		public TargetsCategory()
		{
		}
	}

	[PerfCounderGroup("Cyleno VMware Collectors", CategoryType = PerformanceCounterCategoryType.MultiInstance)]
	public sealed class CollectorsCategory : AbstractPerfCategory
	{
		[PerfCounter(PerformanceCounterType.NumberOfItems32)]
		public const string TotalObjects = "Total Objects";
		[PerfCounter(PerformanceCounterType.NumberOfItems32)]
		public const string TotalWorkflows = "Total Workflows";
		[PerfCounter(PerformanceCounterType.NumberOfItems32)]
		public const string VMs = "VMs";
		[PerfCounter(PerformanceCounterType.NumberOfItems32)]
		public const string Nets = "Nets";
		[PerfCounter(PerformanceCounterType.NumberOfItems32)]
		public const string VirtualApps = "VirtualApps";
		[PerfCounter(PerformanceCounterType.NumberOfItems32)]
		public const string ResourcePools = "ResourcePools";
		[PerfCounter(PerformanceCounterType.NumberOfItems32)]
		public const string Hosts = "Hosts";
		[PerfCounter(PerformanceCounterType.NumberOfItems32)]
		public const string Clusters = "Clusters";
		[PerfCounter(PerformanceCounterType.NumberOfItems32)]
		public const string Datastores = "Datastores";
		[PerfCounter(PerformanceCounterType.NumberOfItems32)]
		public const string DistrVSwitch = "DistrVSwitch";
		[PerfCounter(PerformanceCounterType.NumberOfItems32)]
		public const string StoragePod = "StoragePod";
		/// <summary>
		/// This fraction is read against the RawBase counter below, so a raw value of 30 over a
		/// base of 120 shows as 25%.
		/// </summary>
		[PerfCounter(PerformanceCounterType.RawFraction)]
		public const string MonitoringLoadInPercentage = "% Monitoring Load";

		[PerfCounter(PerformanceCounterType.RawBase)]
		public const string RawBaseForMonitoringLoad = "RawBaseForMonitoringLoad";

		#region Properties

		/// <summary>
		/// Same pattern as the servers category, giving "Cyleno VMware Collectors".
		/// </summary>
		public static readonly string CategoryName = new CollectorsCategory().Name;

		#endregion

		public CollectorsCategory()
		{
		}
	}

	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = false)]
	public class PerfCounderGroupAttribute : Attribute
	{
		private string m_name;
		private string m_helpText;
		private PerformanceCounterCategoryType m_categoryType;

		/// <summary>
		/// The help text defaults to the name and the type to MultiInstance. The named properties
		/// can override both.
		/// </summary>
		public PerfCounderGroupAttribute(string name)
		{
			m_name = name;
			m_helpText = name;
			m_categoryType = PerformanceCounterCategoryType.MultiInstance;
		}

		public string Name
		{
			get { return m_name; }
			set { m_name = value; }
		}

		public PerformanceCounterCategoryType CategoryType
		{
			get { return m_categoryType; }
			set { m_categoryType = value; }
		}

		public string HelpText
		{
			get { return m_helpText; }
			set { m_helpText = value; }
		}
	}  // PerfCounderGroup

	[AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
	public class PerfCounterAttribute : Attribute
	{
		private string m_helpText;
		private PerformanceCounterType m_counterType;

		public PerfCounterAttribute(PerformanceCounterType counterType)
		{
			// Null help text makes Validate fall back to the counter name.
			m_helpText = null;
			m_counterType = counterType;
		}

		public PerformanceCounterType CounterType
		{
			get { return m_counterType; }
			set { m_counterType = value; }
		}

		public string HelpText
		{
			get { return m_helpText; }
			set { m_helpText = value; }
		}
	}	// PerfCounter
}
