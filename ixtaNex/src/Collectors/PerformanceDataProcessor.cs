/*
 * Callback contract that receives collected performance data as an untyped object.
 */
namespace ixtaNex.Collectors
{
  public interface PerformanceDataProcessor
  {
    void processPerformanceData(object data);
  }
}
