using System;

namespace Cyleno.EMS.Common.Utils
{
    public static class ObjectExt
    {
        /// <summary>
        /// Calls action with obj unless obj is null.
        /// </summary>
        public static void IfNotNull<T>(this T obj, Action<T> action) where T : class
        {
            if (obj != null)
                action(obj);
        }

        /// <summary>
        /// Calls func with obj unless obj is null; the result is dropped.
        /// </summary>
        public static void IfNotNull<T, TResult>(this T obj, Func<T, TResult> func) where T : class
        {
            if (obj != null)
                func(obj);
        }
    }
}
