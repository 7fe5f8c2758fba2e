/*
 * Creates a monitoring group on the server from one group name, taken as the first positional
 * argument or from the pipeline by value or by property name. It passes the name as "groupName" to
 * the server's "CreateGroup" method and writes verbose messages before and after the call.
 */
using System.Management.Automation;
using Cyleno.Psves.Helpers;

using Cyleno.EMS.ClientAPI;

namespace Cyleno.Psves
{
	[Cmdlet(VerbsCommon.Add, "MonitoringGroup", DefaultParameterSetName = "LocalhostServerParamSet")]
	public sealed class AddMonitoringGroup : CommonConnectionParametersCmdlet
	{
		[Parameter(Mandatory = true, Position = 0, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
		[ValidateNotNullEmptyOrWhiteSpace]
		[TrimWriteSpaceDecorator]
		public string GroupName { get; set; }

		protected override void Process()
		{
			// Creation is done by the server's "CreateGroup"; the ErrorHandler passed in reports
			// failures from that call.
			WriteVerbose(Resources.AddMonitoringGroupHeaderMsg, GroupName);
			ExecutionContext.ClApiInterface.GetInvoker<MonGroupDataContract>("CreateGroup", ErrorHandler)
				.Arg("groupName", GroupName)
				.Invoke();

			WriteVerbose(Resources.AddMonitoringGroupSuccessMsg);
		}
	}
}
