/*
 * Removes a monitoring group by name, given directly or from the pipeline and trimmed: it calls
 * the server's RemoveGroup method through an invoker that receives the cmdlet's ErrorHandler, and
 * writes verbose messages before and after.
 */
using System.Management.Automation;

using Cyleno.EMS.ClientAPI;
using Cyleno.Psves.Helpers;

namespace Cyleno.Psves
{
	[Cmdlet(VerbsCommon.Remove, "MonitoringGroup", DefaultParameterSetName = "LocalhostServerParamSet")]
	public sealed class RemoveMonitoringGroup : CommonConnectionParametersCmdlet
	{
		[Parameter(Mandatory = true, Position = 0, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
		[ValidateNotNullEmptyOrWhiteSpace]
		[TrimWriteSpaceDecorator]
		public string GroupName { get; set; }
		
		protected override void Process()
		{
			WriteVerbose(Resources.RemoveMonitoringGroupHeaderMsg, GroupName);
			ExecutionContext.ClApiInterface.GetInvoker<MonGroupDataContract>("RemoveGroup", ErrorHandler)
				.Arg("groupName", GroupName).Invoke();
			WriteVerbose(Resources.RemoveMonitoringGroupSuccessMsg);
		}		
	}
}
