/*
 * Rounds a time to the nearest whole minute, judged on whole seconds. For example, 10:05:30.9 goes
 * down to 10:05:00, and 10:05:31 goes up to 10:06:00.
 */
using System;

namespace Cyleno.Visualization.Library.Controls.Utils
{
    internal sealed class DateTimeUtils
    {
        private static readonly TimeSpan Min = TimeSpan.FromMinutes(1);

        internal static DateTime AlingOnMinBorder(DateTime time)
        {
            TimeSpan delta = new TimeSpan(0, 0, 0, time.Second, time.Millisecond);
            if (delta.Seconds <= 30)
            {
                time -= delta;
            }
            else
            {
                time += (Min - delta);
            }

            return time;
        }
    }
}
