/*
 * Server task states; WaitForCompletion treats only Error as failure.
 */
namespace ixtaNex.CmdServer.VIClientManagement
{
  public enum TaskStatus
  {
    Queued,
    Running,
    Success,
    Error
  }
}
