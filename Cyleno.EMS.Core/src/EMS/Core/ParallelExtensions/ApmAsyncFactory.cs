/*
 * Turns Begin/End method pairs into tasks by polling rather than through APM callbacks. Each
 * FromAsync overload calls the Begin method with a null callback, pushes the IAsyncResult and a
 * completion delegate onto a shared static list, and makes sure one thread-pool worker is running.
 * That worker, ProcessAsyncCalls, repeatedly takes the pending entries and checks IsCompleted on
 * each; for each finished entry it calls the End method and completes the task from it. The list,
 * its version counter and the running flag are shared by all callers and are changed only under
 * Sync.
 */
using Cyleno.EMS.Common.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Cyleno.EMS.Core.ParallelExtensions
{
    /// <summary>
    /// Allows building APM-aware tasks and provides FromAsync() method that transforms Begin|End methods of APM to tasks.
    /// The only difference between native APM.TaskFactory.FromAsync is the fact, that the affordable amount of async operations isn't limited by magical number of 64.
    /// </summary>
    public sealed class ApmAsyncFactory
    {
        private static readonly Tid TID = new Tid(typeof(ApmAsyncFactory), "APMAF");

        /// <summary>
        /// A shared empty sentinel that lets ProcessAsyncCalls stop. Nothing is ever added to it,
        /// because the inner loop does not run when the list holds no entries.
        /// </summary>
        private static readonly List<IAsyncCallContext> EMPTY = new List<IAsyncCallContext>(0);
        private static List<IAsyncCallContext> AsyncCallList = new List<IAsyncCallContext>();
        /// <summary>
        /// Bumped under Sync on every push. Because it is volatile, the worker can compare it
        /// without taking the lock and locks only when it has changed.
        /// </summary>
        private static volatile int AsyncCallListVersion = 0;
        /// <summary>
        /// Set to 1 while a worker is queued or running, so at most one worker polls at a time; it
        /// is read and written only under Sync.
        /// </summary>
        private static int AsyncCallsProcessingActive = 0;
        private static readonly object Sync = ((System.Collections.ICollection)AsyncCallList).SyncRoot;

        #region FromAsync
        public static Task<TResult> FromAsync<TArg1, TResult>(Func<TArg1, AsyncCallback, object, IAsyncResult> beginMethod, Func<IAsyncResult, TResult> endMethod, TArg1 arg1, object state)
        {
            return FromAsyncImpl(beginMethod, endMethod, arg1, state, creationOptions: TaskCreationOptions.None);
        }
        public static Task<TResult> FromAsync<TArg1, TArg2, TResult>(Func<TArg1, TArg2, AsyncCallback, object, IAsyncResult> beginMethod, Func<IAsyncResult, TResult> endMethod, TArg1 arg1, TArg2 arg2, object state)
        {
            return FromAsyncImpl(beginMethod, endMethod, arg1, arg2, state, creationOptions: TaskCreationOptions.None);
        }
        public static Task<TResult> FromAsync<TResult>(Func<AsyncCallback, object, IAsyncResult> beginMethod, Func<IAsyncResult, TResult> endMethod, object state)
        {
            return FromAsyncImpl(beginMethod, endMethod, state, creationOptions: TaskCreationOptions.None);
        }

        private static Task<TResult> FromAsyncImpl<TArg1, TArg2, TResult>(Func<TArg1, TArg2, AsyncCallback, object, IAsyncResult> beginMethod,
                                                                          Func<IAsyncResult, TResult> endMethod,
                                                                          TArg1 arg1, TArg2 arg2, object state,
                                                                          TaskCreationOptions creationOptions)
        {
            // Validate arguments.
            if (beginMethod == null) throw new ArgumentNullException("beginMethod");
            if (endMethod == null) throw new ArgumentNullException("endMethod");

            // Create the task to be returned.
            var tcs = new TaskCompletionSource<TResult>(state, creationOptions);
            IAsyncResult localIAR;
            try
            {
                // The callback is null because completion is detected by polling IsCompleted.
                localIAR = beginMethod(arg1, arg2, null, state);
                PushAsyncCall(new AsyncCallContext<TResult>(localIAR, iar => FromAsyncCoreLogic(iar, endMethod, tcs)));
                ForceProcessingAsyncCalls();
            }
            catch
            {
                tcs.TrySetResult(default(TResult));
                throw;
            }
            return tcs.Task;
        }

        private static Task<TResult> FromAsyncImpl<TArg1, TResult>(Func<TArg1, AsyncCallback, object, IAsyncResult> beginMethod, Func<IAsyncResult, TResult> endMethod, TArg1 arg1, object state, TaskCreationOptions creationOptions)
        {
            // Validate arguments.
            if (beginMethod == null) throw new ArgumentNullException("beginMethod");
            if (endMethod == null) throw new ArgumentNullException("endMethod");

            // Create the task to be returned.
            var tcs = new TaskCompletionSource<TResult>(state, creationOptions);

            IAsyncResult localIAR;
            try
            {
                localIAR = beginMethod(arg1, null, state);
                PushAsyncCall(new AsyncCallContext<TResult>(localIAR, iar => FromAsyncCoreLogic(iar, endMethod, tcs)));
                ForceProcessingAsyncCalls();
            }
            catch
            {
                tcs.TrySetResult(default(TResult));
                throw;
            }
            return tcs.Task;
        }

        private static Task<TResult> FromAsyncImpl<TResult>(Func<AsyncCallback, object, IAsyncResult> beginMethod, Func<IAsyncResult, TResult> endMethod, object state, TaskCreationOptions creationOptions)
        {
            // Validate arguments.
            if (beginMethod == null) throw new ArgumentNullException("beginMethod");
            if (endMethod == null) throw new ArgumentNullException("endMethod");

            // Create the task to be returned.
            var tcs = new TaskCompletionSource<TResult>(state, creationOptions);

            IAsyncResult localIAR;
            try
            {
                localIAR = beginMethod(null, state);
                PushAsyncCall(new AsyncCallContext<TResult>(localIAR, iar => FromAsyncCoreLogic(iar, endMethod, tcs)));
                ForceProcessingAsyncCalls();
            }
            catch
            {
                tcs.TrySetResult(default(TResult));
                throw;
            }
            return tcs.Task;
        }

        private static void PushAsyncCall(IAsyncCallContext asyncCallContext)
        {
            lock (Sync)
            {
                AsyncCallList.Add(asyncCallContext);
                ++AsyncCallListVersion;
            }
        }

        private static void ForceProcessingAsyncCalls()
        {
            lock (Sync)
            {
                // A worker is queued only when there is work and none is active. Otherwise the
                // running worker picks up the new entry through the version check.
                if (AsyncCallList.Count > 0 && AsyncCallsProcessingActive == 0)
                {
                    AsyncCallsProcessingActive = 1;
                    System.Threading.ThreadPool.QueueUserWorkItem(delegate
                    {
                        try
                        {
                            ProcessAsyncCalls();
                        }
                        catch (Exception ex)
                        {
                            NTrace.post(1, TID, ex.ToString());
                        }
                        finally
                        {
                            // Cleared under the lock, then pending calls are checked again so a call
                            // pushed just before this runs still gets a worker.
                            lock (Sync)
                            {
                                AsyncCallsProcessingActive = 0;
                            }
                            ForceProcessingAsyncCalls();
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Runs on the worker thread once the IAsyncResult reports completion. A normal return sets
        /// the task's result, an OperationCanceledException cancels the task, and any other
        /// exception faults it.
        /// </summary>
        private static void FromAsyncCoreLogic<TResult>(IAsyncResult iar, Func<IAsyncResult, TResult> endMethod, TaskCompletionSource<TResult> tcs)
        {
            var result = default(TResult);
            try
            {
                result = endMethod(iar);
                tcs.TrySetResult(result);
            }
            catch (OperationCanceledException)
            {
                tcs.TrySetCanceled();
            }
            catch (Exception exc)
            {
                tcs.TrySetException(exc);
            }
        }
        #endregion

        #region ProcessAsyncCalls
        [MethodImpl(MethodImplOptions.NoOptimization)]
        private static void ProcessAsyncCalls()
        {
            // Each pass of the outer loop snapshots the pending list and clears it. The loop ends
            // only after a pass finds nothing pending, so the worker exits only when no call is
            // waiting.
            var currentAsyncCallList = EMPTY;
            int currentVersion = 0;
            do
            {
                lock (Sync)
                {
                    currentVersion = AsyncCallListVersion;
                    currentAsyncCallList = AsyncCallList.Count > 0 ? AsyncCallList.ToList() : EMPTY;
                    AsyncCallList.Clear();
                }

                var i = 0;
                var completedCount = 0;
                // Finished entries are nulled in place rather than removed, which keeps indexes
                // valid while new entries are appended. For example, with three calls where the
                // second finishes first, that entry is nulled and counted as 1, and the sweep
                // keeps cycling over all three until the count reaches 3.
                while (currentAsyncCallList.Count > completedCount)
                {
                    // Calls pushed while this pass is polling are appended to its list and cleared
                    // from the shared one, so they are polled in the same pass.
                    if (currentVersion != AsyncCallListVersion)
                    {
                        lock (Sync)
                        {
                            currentVersion = AsyncCallListVersion;
                            currentAsyncCallList.AddRange(AsyncCallList);
                            AsyncCallList.Clear();
                        }
                    }
                    if (currentAsyncCallList[i] != null)
                    {
                        var iar = currentAsyncCallList[i].AsyncResult;

                        if (iar.IsCompleted)
                        {
                            ++completedCount;
                            var asyncCallCtxt = currentAsyncCallList[i];
                            currentAsyncCallList[i] = null;
                            asyncCallCtxt.EndAsyncCall();
                        }
                    }
                    ++i;
                    // After each full sweep the index wraps to 0 and the worker sleeps 1 ms, so it
                    // does not spin a core while calls are still running.
                    if (i >= currentAsyncCallList.Count)
                    {
                        i = 0;
                        System.Threading.Thread.Sleep(1);
                    }
                }
            } while (currentAsyncCallList.Count > 0);
        }
        #endregion

        internal interface IAsyncCallContext
        {
            IAsyncResult AsyncResult { get; }
            void EndAsyncCall();
        }

        /// <summary>
        /// Pairs one IAsyncResult with the delegate that calls its End method and completes its
        /// task.
        /// </summary>
        private sealed class AsyncCallContext<TResult> : IAsyncCallContext
        {
            Action<IAsyncResult> m_completeMethod;
            IAsyncResult m_asyncResult;

            /// <summary>
            /// Both arguments are required because the worker polls the result and invokes the
            /// delegate without null checks.
            /// </summary>
            public AsyncCallContext(IAsyncResult iar, Action<IAsyncResult> completeMethod)
            {
                if (iar == null)
                    throw new ArgumentNullException("iar");
                if (completeMethod == null)
                    throw new ArgumentNullException("completeMethod");

                m_asyncResult = iar;

                m_completeMethod = completeMethod;
            }
            public void EndAsyncCall()
            {
                try
                {
                    m_completeMethod(m_asyncResult);
                }
                catch (Exception ex) when (!(ex is ThreadAbortException))
                {
                    // An exception here would leave the worker in an unknown state, so the process
                    // is terminated rather than letting it continue. The abort of a domain that
                    // unloads is no such state and goes on to the worker's own handler.
                    Environment.FailFast("IAsyncCallContext.EndAsyncCall throws an exception.", ex);
                }
            }

            public IAsyncResult AsyncResult { get { return m_asyncResult; } }
        }
    }
}
