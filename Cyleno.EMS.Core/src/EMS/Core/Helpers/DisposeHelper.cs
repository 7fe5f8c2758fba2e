/*
 * Disposes objects without letting a Dispose failure escape. Each helper returns the caught
 * exception, or null when there was nothing to dispose or disposal succeeded. The traced variant
 * also posts the failure to NTrace.
 */
namespace Cyleno.EMS.Core.Helpers
{
    using System;
    using Cyleno.EMS.Common.Logging;

    static class DisposeHelper
    {
        internal static Exception NullSafeDispose<T>(ref T disposable) 
            where T : class, IDisposable
        {
            Exception exception = null;
            if (disposable != null)
            {
                try
                {
                    disposable.Dispose();
                    // Cleared only after Dispose succeeds; on failure the variable keeps its
                    // reference, so a later call can try again.
                    disposable = null;
                }
                catch (Exception exc)
                {
                    exception = exc;
                }
            }
            return exception;
        }

        internal static Exception NullSafeDispose(this IDisposable self) 
        {
            Exception exception = null;
            if (self != null)
            {
                try
                {
                    // Unlike the ref overload, this leaves the caller's variable as it is.
                    self.Dispose();
                }
                catch (Exception exc)
                {
                    exception = exc;
                }
            }
            return exception;
        }

        internal static Exception NullSafeDisposeWithTrace<TCategory>(this IDisposable self)
        {
            Exception exc = self.NullSafeDispose();
            if (exc != null)
            {
                try
                {
                    NTrace.post(1, Tid<TCategory>.Instance, exc.ToString());
                }
                catch { }
            }
            return exc;
        }
    }
}
