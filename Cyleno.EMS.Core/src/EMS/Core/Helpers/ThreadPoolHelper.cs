/*
 * Wraps ThreadPool.QueueUserWorkItem so callers pass a typed delegate instead of an object state.
 * The argument is captured in a closure, the pool's state parameter is ignored, and the pool's
 * bool result is returned.
 */
using System;
using System.Threading;

namespace Cyleno.EMS.Core.Helpers
{
    /// <summary>
    /// Typed work items for the thread pool.
    /// </summary>
    internal static class ThreadPoolHelper
    {
        public static bool QueueUserWorkItem(Action work)
        {
            return ThreadPool.QueueUserWorkItem(state => work());
        }

        public static bool QueueUserWorkItem<T>(Action<T> work, T arg)
        {
            return ThreadPool.QueueUserWorkItem(state => work(arg));
        }
    }
}
