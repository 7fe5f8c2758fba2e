/*
 * Turns a TimeSpan into short readable text by splitting its standard string form at colons and
 * dropping leading zeros from each part; any exception yields an empty string.
 */
using System;
using System.Text;

namespace Cyleno.EMS.ClientAPI
{
    internal static class TimeSpanHelper
    {
        public static string ToHumanString(TimeSpan timeSpan)
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                timeSpan.ToString();
                string[] s = timeSpan.ToString().Split(':');
                string days = null;
                string hours = null;
                string mins = null;
                string secs = null;
                // Only the three-part form is parsed; anything else leaves all parts null and
                // yields an empty string.
                if (s.Length == 3)
                {
                    // A day count, when present, is separated from the hours by a dot, as in
                    // "1.02:03:04", giving days "1" and hours "2" and in the end "1 days 2 h 3 min
                    // 4 sec".
                    string[] dsplits = s[0].Split('.');
                    if (dsplits.Length == 2)
                    {
                        days = dsplits[0];
                        hours = dsplits[1].TrimStart('0');
                    }
                    else
                    {
                        hours = dsplits[0].TrimStart('0');
                    }

                    mins = s[1].TrimStart('0');
                    secs = s[2];
                    // Seconds keep one zero when they start with "00", so "00" becomes "0" and
                    // "00.5000000" becomes "0.5000000"; otherwise "04" simply becomes "4".
                    if (secs.StartsWith("00", StringComparison.CurrentCultureIgnoreCase))
                    {
                        secs = "0" + secs.Substring(2);
                    }
                    else
                    {
                        secs = secs.TrimStart('0');
                    }
                }
                // Parts trimmed to empty are skipped, so "00:01:00" gives "1 min 0 sec".
                if (days != null && days.Length > 0)
                {
                    sb.Append(days + " days ");
                }
                if (hours != null && hours.Length > 0)
                {
                    sb.Append(hours + " h ");
                }

                if (mins != null && mins.Length > 0)
                {
                    sb.Append(mins + " min ");
                }

                if (secs != null && secs.Length > 0)
                {
                    sb.Append(secs + " sec");
                }

                return sb.ToString();
            }
            catch (Exception)
            {
                return String.Empty;
            }
        }
    }
}
