/*
 * Powers off a virtual app with force set. Initialize resolves the node and connects, and the
 * returned task id is kept so WaitForCompletion can poll it.
 */
using ixtaNex;
using ixtaNex.Ipc;
using ixtaNex.Collectors;
using ixtaNex.CmdServer.VIClientManagement;

namespace ixtaNex.CmdServer.Tasks
{
  public class VAppPowerOffTask : VIServiceTask
  {
    public VAppPowerOffTask(IpcPipe pipe, CmdPacket cmdPacket, Topology topology, string serviceId)
      : base(pipe, cmdPacket, topology, serviceId, TopologyNode.NodeTypeEnum.VirtualApp)
    {
    }

    public override void Execute()
    {
      Initialize();

      taskId = dataAccess.PowerOffVApp(serviceNode.Payload, true);
    }
  }
}
