/*
 * Delegate type for a sink that writes one log message.
 */
namespace ixtaNex.FrontEnds
{
  public delegate void LogWriteLine(string msg);
}
