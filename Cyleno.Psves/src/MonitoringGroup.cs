/*
 * Wraps a monitoring group record; ResolveDependencies fills both fields from the server, so it
 * must run before Collectors or the effective settings are read.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation;
using Cyleno.EMS.ClientAPI;
using Cyleno.Psves.Helpers;

namespace Cyleno.Psves
{
	
	public sealed class MonitoringGroup : DCWrapper<MonGroupDataContract>, IClientObject<MonitoringGroup>, ICollectorSettignsContainer
	{
		IList<Collector> _assignedCollectors;
		ObjectProperty[] _effectiveSettings;


		internal MonitoringGroup(MonGroupDataContract data)
			: base(data)
		{
		}

		
		public IList<Collector> Collectors
		{
			get
			{
				return _assignedCollectors;
			}
		}
		public override string ToString()
		{
			return GetData().Name;
		}
	
		internal PipelineExecutionContext CreationContext
		{
			get
			{
				return null;
			}
		}

		public MonitoringGroup ResolveDependencies(PipelineExecutionContext executionContext)
		{
			// Every collector is fetched and resolved, then kept only if its MonitoringGroup
			// equals this group's name, ignoring case.
			var collectors = executionContext.ClApiInterface.GetInstances<CollectorDataContract>()
				.SelectToArray(coll =>
					new Collector(coll).ResolveDependencies(executionContext));

			_assignedCollectors = collectors
						.Where(coll => GetData().Name.Equals(coll.GetData().MonitoringGroup, StringComparison.OrdinalIgnoreCase));

			// Falls back to an empty array, so Collectors is non-null after resolution even if the
			// filter yields null.
			_assignedCollectors = _assignedCollectors ?? EmptyArray<Collector>.Instance;

			// The settings come from the server's GetEffectiveSetting method, called with this
			// group's name.
			_effectiveSettings = executionContext.ClApiInterface.GetInvoker<MonGroupDataContract>("GetEffectiveSetting")
				.Arg("monGroupName", GetData().Name).Invoke<ObjectSettingDataContract[]>()
				.SelectToArray(setting => new ObjectProperty(setting));
			return this;
		}

		IList<ObjectProperty> ICollectorSettignsContainer.GetEffectiveSettings()
		{
			// Returns a new list on each call, so callers can change it without touching the
			// stored array.
			return new List<ObjectProperty>(_effectiveSettings);
		}
	}
}
