/*
 * Sets the new-job placeholder for a VMware server through the server's SetNewJobPlaceholder
 * method; the chosen parameter set decides the enabled argument, while the host name and
 * monitoring group are passed in both cases.
 */
using System.Management.Automation;

using Cyleno.EMS.ClientAPI;

namespace Cyleno.Psves
{
	[Cmdlet(VerbsCommon.Set, "VMwareServerNewJobPlaceholder", DefaultParameterSetName = "MonGroupParamSet")]
	public sealed class SetVMwareServerNewJobPlaceholder : CommonConnectionParametersCmdlet
	{
		[Parameter(Mandatory = true, Position = 0, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
		[ValidateNotNullEmptyOrWhiteSpace]
		[TrimWriteSpaceDecorator]
		public string ServerName { get; set; }

		[Parameter(ParameterSetName = "MonGroupParamSet", Mandatory = true)]
		[Parameter(ParameterSetName = "EnabledParamSet", Mandatory = false)]
		[ValidateNotNullEmptyOrWhiteSpace]
		[TrimWriteSpaceDecorator]
		public string MonitoringGroup { get; set; }

		[Parameter(ParameterSetName = "EnabledParamSet", Mandatory = true)]
		public bool Enabled { get; set; }

		protected override void Process()
		{
			switch (ParameterSetName)
			{
				// Enabled is sent as 1 or 0; MonitoringGroup is optional in this set and is passed
				// even when it is unset.
				case "EnabledParamSet": 

					ExecutionContext.ClApiInterface.GetInvoker<TargetDataContract>("SetNewJobPlaceholder")
					.Arg("hostName", ServerName).Arg("monitoringGroup", MonitoringGroup).Arg("enabled", Enabled ? 1 : 0).Invoke();
					break;

				// The default set requires MonitoringGroup and sends -1 as enabled instead of a
				// 0/1 flag.
				case "MonGroupParamSet":
					ExecutionContext.ClApiInterface.GetInvoker<TargetDataContract>("SetNewJobPlaceholder")
						.Arg("hostName", ServerName).Arg("monitoringGroup", MonitoringGroup).Arg("enabled", -1).Invoke();
					break;
			}
		}
	}
}
