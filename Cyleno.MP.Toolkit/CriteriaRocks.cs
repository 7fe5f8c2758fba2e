using System;
using System.Globalization;

namespace Cyleno.MP.Toolkit
{
    public static class CriteriaRocks
    {
        /// <summary>A criteria object of the type, from the format filled with the arguments.</summary>
        public static TCriteria ToCriteria<TCriteria>(this string format, params object[] args)
        {
            return (TCriteria)Activator.CreateInstance(typeof(TCriteria), args.Length == 0 ? format : string.Format(CultureInfo.InvariantCulture, format, args));
        }
    }
}
