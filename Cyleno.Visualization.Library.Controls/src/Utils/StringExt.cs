namespace Cyleno.Visualization.Library.Controls.Utils
{
    public static class StringExt
    {
        /// <summary>The singular for a count of one, else the plural (null: the singular with "s").</summary>
        public static string Pluralize(int count, string singular, string plural)
        {
            return count == 1 ? singular : plural ?? singular + "s";
        }

        public static string Pluralize(this int count, string singular)
        {
            return Pluralize(count, singular, null);
        }
    }
}
