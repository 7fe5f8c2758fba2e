/*
 * Callback contracts for interval start and end, settings changes and shutdown.
 */
namespace ixtaNex.Listeners
{
  public interface IntervalListener
  {
    void beginInterval();
    void endInterval();
  }

  public interface SettingsListener
  {
    void onSettingsChange();
  }

  public interface ShutdownListener
  {
    void shutdown();
  }
}
