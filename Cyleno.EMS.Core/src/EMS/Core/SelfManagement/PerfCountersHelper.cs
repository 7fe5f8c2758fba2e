/*
 * Looks up performance counter categories and counters by exact name, returning null instead of
 * throwing when nothing matches.
 */
using System.Diagnostics;

namespace Cyleno.EMS.Core.SelfManagement
{
	internal static class PerfCountersHelper
	{
		public static PerformanceCounter GetPerfCounter(string perfCategoryName, string counterName, string instanceName)
		{
			PerformanceCounterCategory category = GetPerfCategoryByName(perfCategoryName);
			if (category != null && category.InstanceExists(instanceName))
			{

				foreach (var counter in category.GetCounters(instanceName))
				{
					if (counter.CounterName == counterName && counter.InstanceName == instanceName)
					{
						// Made writable so callers can set values or remove the instance.
						counter.ReadOnly = false;
						return counter;
					}
				}
			}
			return null;
		}

		public static PerformanceCounterCategory GetPerfCategoryByName(string name)
		{
			PerformanceCounterCategory[] categories = PerformanceCounterCategory.GetCategories();
			foreach(var category in categories)
			{
				// Culture-aware, case-sensitive comparison over all categories on the machine; the
				// first match wins.
				if (string.Compare(category.CategoryName, name) == 0)
					return category;
			}
			return null;
		}
	}
}
