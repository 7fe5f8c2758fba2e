using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;

namespace Cyleno.EMS.Core.SelfManagement
{
	/// <summary>
	/// Used by the Cyleno VMware Collector Service and Cyleno VMware Targets Service
	/// to create Performance Monitor custom counters during their installation.
	/// </summary>
	[RunInstaller(true)]
	public sealed class PerfCountersInstaller : System.Configuration.Install.Installer
	{
		/// <summary>
		/// Each category gets a PerformanceCounterInstaller with the same name, type and counters
		/// that CreatePerfCategory would use at run time.
		/// </summary>
		public PerfCountersInstaller()
		{
			m_performanceCounterCategories[0] = new CollectorsCategory();
			m_performanceCounterCategories[1] = new TargetsCategory();

			foreach (var category in m_performanceCounterCategories)
			{
				var installer = new PerformanceCounterInstaller();
				installer.CategoryName = category.Name;
				installer.CategoryType = category.Type;

				// Counters are copied in collection order, which keeps each RawBase right after
				// its RawFraction.
				foreach (CounterCreationData counter in category.Counters)
				{
					installer.Counters.Add(counter);
				}
				Installers.Add(installer);
			}
		}

		/// <summary>
		/// Size 2 matches the two categories filled in by the constructor.
		/// </summary>
		private AbstractPerfCategory[] m_performanceCounterCategories = new AbstractPerfCategory[2];
	}
}
