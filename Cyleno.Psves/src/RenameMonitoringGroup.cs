/*
 * Renames a monitoring group by calling the server's ChangeGroupName method with the current and
 * new names, both trimmed and required to be non-blank. The current name can come from the
 * pipeline, so piping several names tries to rename each of them to the same NewName.
 */
using System.Management.Automation;

using Cyleno.EMS.ClientAPI;
using Cyleno.Psves.Helpers;

namespace Cyleno.Psves
{
    [Cmdlet(VerbsCommon.Rename, "MonitoringGroup", DefaultParameterSetName = "LocalhostServerParamSet")]
    public sealed  class RenameMonitoringGroup : CommonConnectionParametersCmdlet
    {
        [Parameter(Mandatory = true, Position = 0, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
		[TrimWriteSpaceDecorator]
		[ValidateNotNullEmptyOrWhiteSpace]
        public string GroupName { get; set; }

        [Parameter(Mandatory = true, Position = 1)]
        [TrimWriteSpaceDecorator]
        [ValidateNotNullEmptyOrWhiteSpace]
        public string NewName { get; set; }

        protected override void Process()
        {
            WriteVerbose(Resources.RenameMonitoringGroupHeaderMsg, GroupName, NewName);
            // The invoker receives the cmdlet's ErrorHandler, as in RemoveMonitoringGroup.
            ExecutionContext.ClApiInterface.GetInvoker<MonGroupDataContract>("ChangeGroupName", ErrorHandler)
                .Arg("groupName", GroupName)
                .Arg("newGroupName", NewName)
                .Invoke();

            WriteVerbose(Resources.RenameMonitoringGroupSuccessMsg);
        }
   }
}
