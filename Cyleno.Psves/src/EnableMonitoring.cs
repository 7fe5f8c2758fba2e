/*
 * Turns on monitoring for either selected VMware topology nodes or a single Hyper-V server,
 * depending on which parameter set the cmdlet was bound with. For VMware, it picks nodes that are
 * not yet enabled and asks for confirmation. It then drops nodes whose monitoring group has no
 * available collector, asks again if that shrank the set, and sends the remaining nodes to the
 * server-side Balance call. For Hyper-V, it makes one SetMonitoringState call for the given server
 * with the enable flag set to true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;

using Cyleno.EMS.ClientAPI;

namespace Cyleno.Psves
{
    /// <summary>
    /// This command enables monitoring of the selected nodes in the VMware servers topology
    /// </summary>
    [Cmdlet(VerbsLifecycle.Enable, "Monitoring", DefaultParameterSetName = "VMWare")]
    public sealed class EnableMonitoring : EnableDisableMonitoringCmdlet
    {
        #region Implement base functions
        /// <summary>
        /// Dispatches on the bound parameter set; a set name that matches neither constant does
        /// nothing.
        /// </summary>
        protected override void Process()
        {
            if (ParameterSetName == VMWareParamSet)
            {
                ProcessVMWareParamSet();
            }
            else if (ParameterSetName == HyperVParamSet)
            {
                ProcessHypervParamSet();
            }
        }
        #endregion
        private void ProcessVMWareParamSet()
        {
            var paramSetHelper = new VMWareParamSetHelper(this);
            // The filter lambda reads Data.Enabled and returns true only for nodes whose
            // monitoring is not yet enabled.
            var selectedNodes = paramSetHelper.GetSelectedNodes(
                VMwareServer,
                IncludeParam,
                ExcludeParam,
                n => { return !n.Data.Enabled; /*already enabled*/ });

            // Nothing happens when no nodes are selected; otherwise the first confirmation covers
            // the whole selection, with Force passed through to the helper.
            if (selectedNodes.Count > 0 && paramSetHelper.AskConformationDialog("enable monitoring", VMwareServer.GetData().HostName, selectedNodes, Force))
            {
                // The count before collector filtering is kept so that a second prompt is shown
                // only when filtering removed nodes.
                int selectedCount = selectedNodes.Count;
                //clean up selected nodes that hasn't collector coorect available
                //collectors align on monitoring groups, balance only selected nodes
                selectedNodes = EnsureHasCollectors(selectedNodes);
                if (selectedNodes.Count > 0)
                {
                    // Example: 5 nodes selected, 2 lack a collector, 3 remain; because 3 differs
                    // from 5 the user is asked again with the reduced list, while an unchanged
                    // count goes straight to Balance.
                    if (selectedNodes.Count == selectedCount || paramSetHelper.AskConformationDialog(
                        "enable monitoring", VMwareServer.GetData().HostName, selectedNodes, Force))
                    {
                        //do balance itself
                        ExecutionContext.ClApiInterface
                            .GetInvoker<TopologyElementDataContract>("Balance", this.ErrorHandler)
                                .Arg("elementsArray", Helpers.EnumUtils.SelectToArray(selectedNodes, node => { return ClApiConverter.ContractInst2ManagementClass(node.Data); }))
                                    .Invoke();
                    }
                }
            }
        }
        /// <summary>
        /// The single server's Id is sent as a one-element array; no confirmation or collector
        /// check is made on this path.
        /// </summary>
        private void ProcessHypervParamSet()
        {
            //enable monitoring
            ExecutionContext.ClApiInterface
                .GetInvoker<HyperVServerDataContract>("SetMonitoringState")
                    .Arg("hypervServers", new string[] { HypevServer.GetData().Id })//input param
                        .Arg("enableMonitoring", true)
                            .Invoke();
        }

        /// <summary>
        /// Queries the registered collectors once, then checks each node for a collector that is
        /// Available and whose monitoring group matches the node's, ignoring case. Nodes without
        /// one are reported through ErrorHandler and set to null in the passed list itself, so the
        /// caller's list is modified in place before any filtered copy is returned.
        /// </summary>
        private IList<TopologyNode> EnsureHasCollectors(IList<TopologyNode> selectedNodes)
        {
            var registeredCollectors = ExecutionContext.ClApiInterface.GetInstances<CollectorDataContract>();
            int noCollectorCount = 0;
            for (int i = 0; i < selectedNodes.Count; i++)
            {
                if (!registeredCollectors.Any(coll => { return (coll.MonitoringGroup.Equals(selectedNodes[i].Data.MonitoringGroup, StringComparison.OrdinalIgnoreCase) && coll.Available); }))
                {
                    ErrorHandler.HandleError(PsvesErrors.FailedToEnableMonitoringNoCollectorsInMonitoringGroup(selectedNodes[i]), false);
                    selectedNodes[i] = null;
                    ++noCollectorCount;
                }
            }
            //if every node has a collector return original collection, otherwise new collection that contains only nodes with a collector.
            return noCollectorCount == 0 ? selectedNodes : selectedNodes.Where(node => { return node != null; }).ToList<TopologyNode>();
        }
    }
}
