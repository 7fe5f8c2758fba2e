/*
 * Reads the TargetConnectionTimeout setting as seconds and returns it in milliseconds.
 */
using Cyleno.EMS.Common.Utils;

namespace Cyleno.EMS.Core.Helpers
{
    internal static class SettingsUtil
    {
        internal static int GetTargetConnectionTimeoutMs(WorkingState wstate)
        {
            // A value of 30 gives 30000; the cast needs the stored value to be an int.
            return (int)wstate.EMSettings.Get("TargetConnectionTimeout").Value * 1000;
        }
    }
}
