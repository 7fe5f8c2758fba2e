/*
 * Publishes and removes instances of the counters defined by the collectors and servers
 * categories. Construction creates both categories if they are absent. Each publish records the
 * counter under a category\instance\counter key, opens a writable counter, hands it to a caller
 * delegate and closes it. Destroy removes only instances recorded by Publish, while
 * DestroyAllPublishedInstances forgets every record and removes all instances of both categories.
 */
using System.Collections.Generic;
using System.Diagnostics;
using Cyleno.EMS.Common.Logging;

namespace Cyleno.EMS.Core.SelfManagement
{
	/// <summary>
	/// Lazy loading proxy implementation of IPerfCountersProvider. Not Thread safe!!!
	/// </summary>
	public sealed class PerfCountersProvider : IPerfCountersProvider
	{
		/// <summary>
		/// Publish value
		/// </summary>
		/// <remarks>Instances that already are opened will left opened.</remarks>
		/// <param name="category">Category name</param>
		/// <param name="counterName">Counter name</param>
		/// <param name="instanseName">Instance name, if nothing specific then null or empty.</param>
		/// <param name="UpdateCounterValue">Delegate to counter update method.</param>
		public void Publish(
								string category,
								string counterName,
								string instanseName,
								System.Action<PerformanceCounter> UpdateCounterValue)
		{
			PerformanceCounter instrument = null;
			try
			{
				// For example, category "Cyleno VMware Collectors", instance "host1" and counter
				// "VMs" give the key "Cyleno VMware Collectors\host1\VMs". A null instance leaves
				// an empty middle segment.
				var perfInst = new PerfCounterInst(category, counterName, instanseName);
				// The first record for a key is kept, and repeated publishes do not replace it.
				if (!_publishedInstances.ContainsKey(perfInst.FullName))
					_publishedInstances.Add(perfInst.FullName, perfInst);
				instrument = perfInst.GetOrCreateInstance();
				UpdateCounterValue.Invoke(instrument);
			}
			finally
			{
				// Runs even when the delegate throws, so the counter handle is released.
				if (instrument != null)
					instrument.Close();
			}
		}

		/// <summary>
		/// Destroy published performance counter.
		/// </summary>
		public void Destroy(string category, string counterName, string instanseName)
		{
			var perfInst = new PerfCounterInst(category, counterName, instanseName);
			// TryGetValue replaces perfInst with the stored record. An unknown key does nothing.
			if (_publishedInstances.TryGetValue(perfInst.FullName, out perfInst))
			{
				_publishedInstances.Remove(perfInst.FullName);
				perfInst.Remove();
			}
		}

		/// <summary>
		/// Destroy all published performance counters
		/// </summary>
		public int DestroyAllPublishedInstances()
		{
			_publishedInstances.Clear();
			// These resolve to the static category fields, not the types. Each returns -1 when its
			// category is missing, so the sum can be negative.
			int deleted = CollectorsCategory.RemoveAllInstances() + TargetsCategory.RemoveAllInstances();
			return deleted;
		}

		/// <summary>
		/// Create Perfirmance Counter Category if it is not available yet.
		/// </summary>
		private static void CreateIfNotExist(params AbstractPerfCategory[] categories)
		{
			foreach (var category in categories)
			{
				category.CreatePerfCategory();
			}
		}
		private static void ReCreate(params AbstractPerfCategory[] categories)
		{
			foreach (var category in categories)
			{
				if (PerformanceCounterCategory.Exists(category.Name))
				{
					PerformanceCounterCategory.Delete(category.Name);
				}
			}
			CreateIfNotExist(categories);
		}

		readonly Dictionary<string, PerfCounterInst> _publishedInstances = new Dictionary<string,PerfCounterInst>();
		public PerfCountersProvider()
		{
			// The static category fields are built first, so their counter lists are ready here.
			CreateIfNotExist(CollectorsCategory, TargetsCategory);
		}

		private static readonly string TID = "PCOUNT";

		private static readonly CollectorsCategory CollectorsCategory = new CollectorsCategory();
		private static readonly TargetsCategory TargetsCategory = new TargetsCategory();

		struct PerfCounterInst
		{
			public readonly string Category;
			public readonly string CounterName;
			public readonly string InstanseName;
			public readonly string FullName;

			public static string GetFullName(string catName, string counterName, string instName)
			{
				return string.Join(@"\", catName, instName, counterName);
			}

			public PerfCounterInst(string catName, string counterName, string instName)
			{
				Category = catName;
				CounterName = counterName;
				InstanseName = instName;
				FullName = string.Join(@"\", Category, InstanseName, CounterName);
			}

			public PerformanceCounter GetOrCreateInstance()
			{
				try
				{
					var counter = PerfCountersHelper.GetPerfCounter(Category, CounterName, InstanseName);
					try
					{
						if (counter == null)
						{
							// Only reached when the instance is not found. Passing false opens the
							// counter writable so the instance can be created.
							counter = new PerformanceCounter(Category, CounterName, InstanseName, false);
						}

						return counter;
					}
					finally
					{
						if (counter != null) counter.Close();
					}
				}
				catch (System.Exception e)
				{
					NTrace.post(1, TID, "An error occurs when publish performance counter: " + e.ToString());
					// Every failure is logged and rethrown as PerfCounterException, with the
					// original kept as the inner exception.
					throw new PerfCounterException(e.Message, e);
				}
			}

			public void Remove()
			{
				var counter = PerfCountersHelper.GetPerfCounter(Category, CounterName, InstanseName);
				if (counter == null)
				{
					// Removing an instance that is no longer present in the system throws rather
					// than doing nothing.
					throw new PerfCounterException(string.Format(Resources.PerfCounterNotFound, Category, CounterName, InstanseName));
				}
				using (counter)
					counter.RemoveInstance();
			}

			public override string ToString()
			{
				return this.FullName;
			}
		}
	}
}
