using System;

namespace Cyleno.EMS.Common.Utils
{
    public static class EnumExt
    {
        /// <summary>
        /// The member name, or the number when the value has no name.
        /// </summary>
        public static string GetName(this Enum value)
        {
            return Enum.GetName(value.GetType(), value) ?? value.ToString();
        }

        /// <summary>
        /// Parses a member name (case-sensitive) or number; throws ArgumentException otherwise.
        /// </summary>
        public static T Parse<T>(this string value) where T : struct
        {
            return (T)Enum.Parse(typeof(T), value);
        }

        /// <summary>
        /// True when value is a defined member of T.
        /// </summary>
        public static bool TryParse<T>(int value, out T result) where T : struct
        {
            result = (T)Enum.ToObject(typeof(T), value);
            return Enum.IsDefined(typeof(T), result);
        }

        public static bool HasFlag<T>(T value, T flag) where T : struct
        {
            var f = Convert.ToInt64(flag);
            return (Convert.ToInt64(value) & f) == f;
        }
    }
}
