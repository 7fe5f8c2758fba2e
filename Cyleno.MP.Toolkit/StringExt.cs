using System;
using System.Globalization;

namespace Cyleno.MP.Toolkit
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


        /// <summary>A criteria object of the type, from the format filled with the arguments.</summary>
        public static TCriteria ToCriteria<TCriteria>(this string format, params object[] args)
        {
            return (TCriteria)Activator.CreateInstance(typeof(TCriteria), args.Length == 0 ? format : string.Format(CultureInfo.InvariantCulture, format, args));
        }
    }
}
