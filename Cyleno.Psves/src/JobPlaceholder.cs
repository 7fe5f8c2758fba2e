/*
 * Holds a VMware server to be monitored. ResolveDependencies finds that server's monitoring group
 * through the client API, resolves the group's own dependencies in turn, and returns itself for
 * chaining.
 */
using System.Management.Automation;

using Cyleno.EMS.ClientAPI;
using Cyleno.Psves.Helpers;

namespace Cyleno.Psves
{
    public class JobPlaceholder : IClientObject<JobPlaceholder>
    {
        public JobPlaceholder(VMwareServer monitoringTarget)
        {
            this._monitoringTarget = monitoringTarget;
        }

        public JobPlaceholder ResolveDependencies(PipelineExecutionContext executionContext)
        {
            // A group that is not found is reported through the owning cmdlet's error handler.
            this._monGroup = new MonitoringGroup(
                executionContext.ClApiInterface.GetInstances<MonGroupDataContract>(
                    new ClApiMonGroupSelector(this._monitoringTarget.GetData().MonitoringGroup),
                    executionContext.OwnerCmdlet.ErrorHandler));

            this._monGroup.ResolveDependencies(executionContext);
            return this;
        }

        VMwareServer _monitoringTarget;
        MonitoringGroup _monGroup;
    }
}
