/*
 * Shared error codes for collector state operations, plus time constants: an hour is 60 minutes
 * and a day is 24 × 60 = 1440. A minute is 60 × 1000 = 60000 ms, halved to 30000 and quartered to
 * 15000.
 */
namespace Cyleno.EMS.Core
{
    public enum StateDataCollectorErrors
    {
        /// <summary>
        /// Currently used for settings update and cluster/host/vm/vapp rescan 
        /// </summary>
        UNKNOWN,
        LAST_COLLECTOR,
        COLLECTOR_IS_ACTIVE,
        ERROR_TARGET_ADD_EXIST
    }

    public static class Minutes
    {
        public const int Hour = 60;
        public const int Day = 1440;
    }

    public static class Milliseconds
    {
        public const int ONE_MIN = 60 * 1000;
        public const int HALF_MIN = ONE_MIN / 2;
        public const int QUARTER_MIN = ONE_MIN / 4;
    }
}
