/*
 * Abstracts server operations: power actions return a task id that status queries then poll.
 */
namespace ixtaNex.CmdServer.VIClientManagement
{
  public interface IDataAccess
  {
    object PowerOnVApp(object serviceId);
    object PowerOffVApp(object serviceId, bool force);
    void GetTaskCurrentStatus(object taskId, out TaskStatus status, out string message);
  }
}
