/*
 * Joins values into one string, one per line, showing null through Save.
 */
namespace Cyleno.EMS.Common.Utils
{
    public static partial class StringExt
    {
        /// <summary>
        /// The values, null-safe, one per line.
        /// </summary>
        public static string ConcatNewLine(params object[] values)
        {
            var s = new System.Text.StringBuilder();
            for (int i = 0; i < values.Length; i++)
            {
                // Breaks go only between values, so there is no trailing newline, and no values
                // give an empty string.
                if (i > 0)
                    s.AppendLine();
                s.Append(Save(values[i]));
            }
            return s.ToString();
        }
    }
}
