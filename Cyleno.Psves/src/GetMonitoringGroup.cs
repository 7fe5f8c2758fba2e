/*
 * Writes the monitoring groups whose names match the Include wildcards, and resolves each group's
 * collectors and effective settings through ResolveDependencies before output.
 */
using Cyleno.Psves.Helpers;

using System.Management.Automation;

using Cyleno.EMS.ClientAPI;

namespace Cyleno.Psves
{
	[Cmdlet(VerbsCommon.Get, "MonitoringGroup", DefaultParameterSetName = "LocalhostServerParamSet")]
	public sealed class GetMonitoringGroup : CommonConnectionParametersCmdlet
	{
		/// <summary>
		/// Patterns are compiled case-insensitively when Include is set, so "prod*" matches
		/// "Production".
		/// </summary>
		IncludeParameter m_include = new IncludeParameter(WildcardOptions.IgnoreCase);

		[Parameter(Mandatory = false, Position = 0)]
		[ValidateNotNullOrEmpty]
		public string[] Include
		{
			get { return m_include.Wildcard; }
			set { m_include.InitParameter(value); }
		}

		protected override void Process()
		{
			Collector[] assignedCollectors = null;

			foreach (var groupData in ExecutionContext.ClApiInterface.GetInstances<MonGroupDataContract>())
			{
				if (m_include.Match(groupData.Name))
				{
					assignedCollectors = assignedCollectors ?? 
						ExecutionContext.ClApiInterface.GetInstances<CollectorDataContract>()

							.SelectToArray(coll => new Collector(coll));					

					// Each matching group is wrapped and resolved on its own, and each resolution
					// issues its own collector and settings queries.
					var monGroupWrpr = new MonitoringGroup(groupData);
					
					monGroupWrpr.ResolveDependencies(ExecutionContext);

					WriteObject(monGroupWrpr);
				}
			}
		}
	}
}
