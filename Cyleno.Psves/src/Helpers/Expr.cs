using System;

namespace Cyleno.Psves.Helpers
{
    /// <summary>
    /// Null-guarded calls.
    /// </summary>
    internal static class Expr
    {
        /// <summary>
        /// f(obj), or the default of TResult when obj is null.
        /// </summary>
        internal static TResult FuncIfNotNull<T, TResult>(T obj, Func<T, TResult> f)
        {
            return obj == null ? default(TResult) : f(obj);
        }

        internal static void FuncIfNotNull<T>(T obj, Action<T> action)
        {
            if (obj != null)
            {
                action(obj);
            }
        }

        /// <summary>
        /// obj, or what f makes when obj is null.
        /// </summary>
        internal static T FuncIfNull<T>(T obj, Func<T> f)
        {
            return obj != null ? obj : f();
        }
    }
}
