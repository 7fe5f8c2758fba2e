/*
 * Chains tasks: each helper builds its result from a TaskCompletionSource or ContinueWith and
 * completes it from the previous task's outcome. ContinueWithSC moves work onto a synchronization
 * context. Then starts the next task only after success, so a fault or cancellation anywhere in a
 * chain reaches the final task.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Cyleno.MP.Toolkit
{
    /// <summary>Task chaining of the dashboard queries.</summary>
    public static class TaskRocks
    {
        /// <summary>A task completed with the value.</summary>
        public static Task<T> GetDummyTask<T>(T value)
        {
            return Task.FromResult(value);
        }

        /// <summary>
        /// Runs the continuation when the task ends, however it ends, on the synchronization
        /// context where one is given (else on the thread that ends the task).
        /// </summary>
        public static Task<TResult> ContinueWithSC<T, TResult>(this Task<T> task, Func<Task<T>, TResult> continuation, SynchronizationContext synchronizationContext = null)
        {
            // Without a context, the continuation runs inline on the completing thread, and
            // ContinueWith's own task is returned.
            if (synchronizationContext == null)
                return task.ContinueWith(continuation, TaskContinuationOptions.ExecuteSynchronously);
            var result = new TaskCompletionSource<TResult>();
            // The continuation is posted to the context, so the returned task completes only when
            // the context runs the posted delegate; an exception from the continuation faults that
            // task instead of escaping on the context's thread.
            task.ContinueWith(t => synchronizationContext.Post(_ =>
            {
                try
                {
                    result.SetResult(continuation(t));
                }
                catch (Exception ex)
                {
                    result.SetException(ex);
                }
            }, null), TaskContinuationOptions.ExecuteSynchronously);
            return result.Task;
        }

        public static Task ContinueWithSC<T>(this Task<T> task, Action<Task<T>> continuation, SynchronizationContext synchronizationContext = null)
        {
            return task.ContinueWithSC(t =>
            {
                continuation(t);
                // A dummy result lets the action reuse the function overload.
                return true;
            }, synchronizationContext);
        }

        /// <summary>The next task, started when the task has succeeded; a fault or cancellation passes on to the result.</summary>
        public static Task<TResult> Then<T, TResult>(this Task<T> task, Func<Task<T>, Task<TResult>> next)
        {
            return ((Task)task).Then(() => next(task));
        }

        public static Task<TResult> Then<TResult>(this Task task, Func<Task<TResult>> next)
        {
            var result = new TaskCompletionSource<TResult>();
            task.ContinueWith(t =>
            {
                // Passing InnerExceptions rather than the AggregateException itself keeps the
                // result from wrapping the faults twice.
                if (t.IsFaulted)
                    result.SetException(t.Exception.InnerExceptions);
                else if (t.IsCanceled)
                    result.SetCanceled();
                else
                {
                    try
                    {
                        // next() may throw before it returns a task; the catch below turns that
                        // throw into a fault of the result.
                        next().ContinueWith(n =>
                        {
                            if (n.IsFaulted)
                                result.SetException(n.Exception.InnerExceptions);
                            else if (n.IsCanceled)
                                result.SetCanceled();
                            else
                                result.SetResult(n.Result);
                        }, TaskContinuationOptions.ExecuteSynchronously);
                    }
                    catch (Exception ex)
                    {
                        result.SetException(ex);
                    }
                }
            }, TaskContinuationOptions.ExecuteSynchronously);
            return result.Task;
        }
    }
}
