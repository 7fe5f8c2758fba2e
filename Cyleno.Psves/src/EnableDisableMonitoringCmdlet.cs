/*
 * Turns monitoring off either for a Hyper-V server or for a chosen part of a VMware server's
 * topology. The abstract base declares both parameter sets and the wildcard Include and Exclude
 * filters. Its nested helper refreshes the VMware server, picks the cluster members that pass the
 * filters and a caller's predicate, lists them and asks for confirmation. DisableMonitoring
 * branches on the bound parameter set. For VMware it selects only nodes that are currently enabled
 * and sends them in one DisableMonitoring call; for Hyper-V it sends the server id with the state
 * false.
 */
using System.Collections.Generic;
using System.Management.Automation;
using Cyleno.Psves;
using Cyleno.EMS.ClientAPI;
using System.Linq;
using Cyleno.Psves.Helpers;

namespace Cyleno.Psves
{
  public abstract class EnableDisableMonitoringCmdlet : CommonConnectionParametersCmdlet
  {
    /// <summary>
    /// These names serve both as parameter set names and as the switch labels in
    /// DisableMonitoring.Process, so the two must stay in step.
    /// </summary>
    protected const string VMWareParamSet = "VMWare";
    protected const string HyperVParamSet = "HyperV";

    [Parameter(Mandatory = true, Position = 0, ValueFromPipeline = true, ParameterSetName = HyperVParamSet)]
    [ValidateNotNull]
    public HypevServer HypevServer { get; set; }

    [ValidateNotNull]
    [Parameter(Mandatory = true, Position = 0, ValueFromPipeline = true, ParameterSetName = VMWareParamSet)]
    public VMwareServer VMwareServer { get; set; }

    /// <summary>
    /// Include and Exclude belong only to the VMware set. The wrappers keep the original patterns,
    /// which the getters return, and match them case-insensitively.
    /// </summary>
    [ValidateNotNullOrEmpty]
    [Parameter(Mandatory = false, ParameterSetName = VMWareParamSet)]
    public string[] Include
    {
      get { return m_include.Wildcard; }
      set { m_include.InitParameter(value); }
    }
    IncludeParameter m_include = new IncludeParameter(WildcardOptions.IgnoreCase);

    [Parameter(Mandatory = false, ParameterSetName = VMWareParamSet)]
    [ValidateNotNullOrEmpty]
    public string[] Exclude
    {
      get { return m_exclude.Wildcard; }
      set { m_exclude.InitParameter(value); }
    }
    ExcludeParameter m_exclude = new ExcludeParameter(WildcardOptions.IgnoreCase);

    [Parameter]
    public SwitchParameter Force { get; set; }

    internal IncludeParameter IncludeParam { get { return m_include; } }
    internal ExcludeParameter ExcludeParam { get { return m_exclude; } }

    protected EnableDisableMonitoringCmdlet()
    {
    }

    /// <summary>
    /// Format string with three slots: the server name, the number of selected nodes, and a third
    /// slot that ShowSelectedItems fills with an empty string.
    /// </summary>
    static readonly string ShowSelectedItemsText = Resources.EnableDisableMonitoringShowSelectedItems;

    internal sealed class VMWareParamSetHelper
    {
      CommonConnectionParametersCmdlet m_cmdlet;

      public VMWareParamSetHelper(CommonConnectionParametersCmdlet cmdlet)
      {
        m_cmdlet = cmdlet;
      }

      /// <summary>
      /// Only children of top-level cluster nodes can be selected; other top-level nodes are never
      /// returned. A virtual cluster is not filtered itself, and each of its children must pass the
      /// predicate, Include and Exclude. A cluster that matches Include and not Exclude brings in
      /// every child that passes the predicate and is not excluded, without testing the child
      /// against Include. A cluster that is unmatched but not excluded lets through only children
      /// that match Include themselves. An excluded cluster drops all of its children.
      /// </summary>
      internal IList<TopologyNode> GetSelectedNodes(
        VMwareServer vmwareServer,
        IncludeParameter includeParam,
        ExcludeParameter excludeParam,
        Func<TopologyNode, bool> IncludeNodeInResult)
      {
        // Refreshes first so that the selection is made against the server's current topology.
        vmwareServer.Refresh(m_cmdlet.ExecutionContext);
        List<TopologyNode> topologyNodes = vmwareServer.Topology.TopologyTree;

        List<TopologyNode> selectedNodes = new List<TopologyNode>();

        for (int i = 0; i < topologyNodes.Count; i++)
        {
          if (topologyNodes[i].NodeTypeVirtCluster)
          {
            foreach (TopologyNode innerNode in topologyNodes[i].GetNodes())
            {
              if (IncludeNodeInResult(innerNode) && includeParam.Match(innerNode.Path) && excludeParam.NotMatch(innerNode.Path))
              {
                selectedNodes.Add(innerNode);
              }
            }
          }
          else if (topologyNodes[i].NodeTypeCluster)
          {
            if (includeParam.Match(topologyNodes[i].Path) && excludeParam.NotMatch(topologyNodes[i].Path))
            {
              foreach (TopologyNode innerNode in topologyNodes[i].GetNodes())
              {
                if (excludeParam.NotMatch(innerNode.Path) && IncludeNodeInResult(innerNode))
                {
                  selectedNodes.Add(innerNode);
                }
              }
            }
            else if (excludeParam.NotMatch(topologyNodes[i].Path))
            {
              foreach (TopologyNode innerNode in topologyNodes[i].GetNodes())
              {
                if (includeParam.Match(innerNode.Path) && excludeParam.NotMatch(innerNode.Path) && IncludeNodeInResult(innerNode))
                {
                  selectedNodes.Add(innerNode);
                }
              }
            }
          }
        }

        return selectedNodes;
      }

      /// <summary>
      /// The selection is always listed, even with -Force; Force only skips the ShouldContinue
      /// prompt. Example: the operation "disable monitoring" with 3 nodes asks "Confirm disable
      /// monitoring for selected items (3)?".
      /// </summary>
      internal bool AskConformationDialog(string operationName, string serverName, IList<TopologyNode> selectedNodes, bool force)
      {
        ShowSelectedItems(serverName, selectedNodes);
        return force || m_cmdlet.ShouldContinue(string.Empty, string.Format("Confirm {0} for selected items ({1})?", operationName, selectedNodes.Count));
      }

      private void ShowSelectedItems(string serverName, IList<TopologyNode> selectedNodes)
      {
        m_cmdlet.WriteObject(string.Format(ShowSelectedItemsText, serverName, selectedNodes.Count, string.Empty));
        for (int i = 0; i < selectedNodes.Count; i++)
        {
          m_cmdlet.WriteObject(new SelectedTopologyNode(selectedNodes[i]));
        }
      }
    }
  }

  [Cmdlet(VerbsLifecycle.Disable, "Monitoring", DefaultParameterSetName = VMWareParamSet)]
  public sealed class DisableMonitoring : EnableDisableMonitoringCmdlet
  {
    protected override void Process()
    {
      switch (ParameterSetName)
      {
        case VMWareParamSet:
          ProcessVMWareParamSet();
          break;
        case HyperVParamSet:
          ProcessHypervParamSet();
          break;
      }
    }

    private void ProcessVMWareParamSet()
    {
      VMWareParamSetHelper helper = new VMWareParamSetHelper(this);

      // The predicate keeps only nodes whose monitoring is currently enabled, so nodes that are
      // already disabled are neither listed nor sent.
      IList<TopologyNode> selectedNodes = helper.GetSelectedNodes(
        VMwareServer,
        IncludeParam,
        ExcludeParam,
        n => n.Data.Enabled);

      // With no nodes selected, nothing is written and no prompt appears. The && also stops the
      // call from running when the user declines.
      if (selectedNodes.Count > 0 &&
        helper.AskConformationDialog("disable monitoring", VMwareServer.GetData().HostName, selectedNodes, (bool)Force))
      {
        // All chosen nodes go in one call, each converted from its data contract to the
        // management-class form that the invoker takes.
        ExecutionContext.ClApiInterface.GetInvoker<TopologyElementDataContract>("DisableMonitoring")
          .Arg("elementsArray", selectedNodes.SelectToArray(node => ClApiConverter.ContractInst2ManagementClass(node.Data)))
          .Invoke();
      }
    }

    private void ProcessHypervParamSet()
    {
      // Hyper-V has no node selection and no confirmation: the server's id is sent alone, with the
      // state set to false.
      ExecutionContext.ClApiInterface.GetInvoker<HyperVServerDataContract>("SetMonitoringState")
        .Arg("hypervServers", new string[] { HypevServer.GetData().Id })
        .Arg("enableMonitoring", false)
        .Invoke();
    }
  }
}
