/*
 * Powers on a virtual app. Initialize finds the VirtualApp node by id and connects, and the
 * returned task id is stored so WaitForCompletion can poll it.
 */
using ixtaNex;
using ixtaNex.Ipc;
using ixtaNex.Collectors;
using ixtaNex.CmdServer.VIClientManagement;

namespace ixtaNex.CmdServer.Tasks
{
  public class VAppPowerOnTask : VIServiceTask
  {
    public VAppPowerOnTask(IpcPipe pipe, CmdPacket cmdPacket, Topology topology, string serviceId)
      : base(pipe, cmdPacket, topology, serviceId, TopologyNode.NodeTypeEnum.VirtualApp)
    {
    }

    public override void Execute()
    {
      Initialize();

      taskId = dataAccess.PowerOnVApp(serviceNode.Payload);
    }
  }
}
