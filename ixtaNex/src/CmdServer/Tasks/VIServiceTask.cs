/*
 * Base for commands that act on one service node in the collected topology. The constructor only
 * stores its inputs. Initialize, called from a subclass's Execute, searches each direct child of
 * the root for a matching node and takes that child's target host name. It then looks up the full
 * collection target for that host and opens a connection, whose data-access object subclasses use.
 * Each step throws when it finds nothing.
 */
using System;
using System.Collections.Generic;
using ixtaNex;
using ixtaNex.Collectors;
using ixtaNex.CmdServer;
using ixtaNex.CmdServer.VIClientManagement;
using ixtaNex.Ipc;

namespace ixtaNex.CmdServer.Tasks
{
  public abstract class VIServiceTask : VITask
  {
    protected Topology topology;
    protected TopologyNode serviceNode;
    protected TopologyNode.NodeTypeEnum serviceNodeType;
      
    protected string serviceId = string.Empty;

    public VIServiceTask(IpcPipe pipe, CmdPacket cmdPacket, Topology topology, string serviceId, TopologyNode.NodeTypeEnum serviceNodeType) : base(pipe, cmdPacket)
    {
      // A null topology means none has been collected yet, so construction fails early.
      if (topology == null)
      {
        throw new ArgumentException("No topology obtained yet. You must wait until the collector has collected its first topology.");
      }

      this.topology = topology;
      this.serviceId = serviceId;
      this.serviceNodeType = serviceNodeType;
    }

    protected void Initialize()
    {
      string vcHostName;
      serviceNode = FindServiceById(serviceId, serviceNodeType, out vcHostName);

      FullTarget vcTarget = GetFullTargetByHostName(vcHostName);
      NTrace.post(3, "Cmd", string.Format("Found target {1} for service Id={0}.", serviceId, vcTarget.target.hostname));

      viConnection = new VIConnection(vcTarget);
      dataAccess = viConnection.Connect();
    }

    /// <summary>
    /// Returns the first node of the requested type whose Id equals serviceId or serviceId with a
    /// "VMSPI:" prefix, so "42" also matches "VMSPI:42". hostName is the target property of the
    /// root child the node was found under.
    /// </summary>
    private TopologyNode FindServiceById(string serviceId, TopologyNode.NodeTypeEnum nodeType, out string hostName)
    {
      foreach (TopologyNode vcNode in topology.GetDirectChildren(topology.Root))
      {
        hostName = vcNode.GetProperty(Topology.Property.target);
        if (hostName == null)
        {
          throw new ArgumentException("No target property in topology.");
        }

        List<TopologyNode> services = topology.GetChildren(vcNode, nodeType, true);

        foreach (TopologyNode c in services)
        {
          if (c.Id == serviceId || c.Id == "VMSPI:" + serviceId)
          {
            if (c.Type == nodeType)
            {
              return c;
            }
          }
        }
      }
      throw new ApplicationException(String.Format("Unknown serviceId '{0}'.", serviceId));
    }

    private FullTarget GetFullTargetByHostName(string hostName)
    {
      FullTarget vcTarget = TargetManager.getInstance().getFullTarget(hostName);
      if (vcTarget == null)
      {
        throw new ArgumentException("No collection target for this item.  Perhaps the target system has gone down?");
      }

      return vcTarget;
    }    
  }
}
