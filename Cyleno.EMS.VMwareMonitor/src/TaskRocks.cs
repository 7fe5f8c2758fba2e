using System;
using System.Threading.Tasks;

namespace Cyleno.EMS.VMwareMonitor
{
    public static class TaskRocks
    {
        /// <summary>
        /// Composes another task onto the end of a given task as a continuation.
        /// </summary>
        /// <typeparam name="T1">The type of value that's returned by the first task.</typeparam>
        /// <typeparam name="T2">The type of value that's returned by the second task.</typeparam>
        /// <param name="first">The first task to be executed.</param>
        /// <param name="next">A function delegate that will be called to create the
        ///  next task after the first has completed.</param>
        /// <returns>Returns a new Task object.</returns>
        public static Task<T2> Then<T1, T2>(this Task<T1> first, Func<T1, Task<T2>> next)
        {
            // Arguments are checked up front, so misuse throws at the call site instead of
            // faulting the returned task.
            if (first == null)
                throw new ArgumentNullException("first");
            if (next == null)
                throw new ArgumentNullException("next");
            var ret = new TaskCompletionSource<T2>();
            // Runs inline on the thread that completed the task. The first task's fault or
            // cancellation is passed on, and next is never called in those cases.
            first.ContinueWith(_ =>
                                   {
                                       if (first.IsFaulted)
                                           ret.TrySetException(first.Exception.InnerExceptions);
                                       else if (first.IsCanceled)
                                           ret.TrySetCanceled();
                                       else
                                           try
                                           {
                                               // A throw from next faults the result, and a null
                                               // task from next cancels it. Either way the caller's
                                               // task always finishes.
                                               var t = next(first.Result);
                                               if (t == null)
                                                   ret.TrySetCanceled();
                                               else
                                                   t.ContinueWith(param0 =>
                                                                      {
                                                                          // Passes on the inner exceptions rather than the
                                                                          // AggregateException that wraps them, so the result
                                                                          // does not nest two levels of wrapping.
                                                                          if (t.IsFaulted)
                                                                              ret.TrySetException(
                                                                                  t.Exception.InnerExceptions);
                                                                          else if (t.IsCanceled)
                                                                              ret.TrySetCanceled();
                                                                          else
                                                                              ret.TrySetResult(t.Result);
                                                                      }, TaskContinuationOptions.ExecuteSynchronously);
                                           }
                                           catch (Exception exc)
                                           {
                                               ret.TrySetException(exc);
                                           }
                                   }, TaskContinuationOptions.ExecuteSynchronously);

            return ret.Task;
        }
    }
}
