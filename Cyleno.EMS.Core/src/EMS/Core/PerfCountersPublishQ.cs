/*
 * Runs queued performance-counter publishing actions in batches on a thread-pool thread, handing
 * each action the read/write access provider given at construction. AddTask enqueues under a
 * shared lock and then asks ScheduleInterval to start a drain. A drain is queued only while
 * Enabled is true and no drain is running, and ProcessQueue guards its work with an in-process
 * flag set through TrySet. Actions added while disabled stay queued until Enabled is switched on.
 */
using Cyleno.EMS.Common.Logging;
using Cyleno.EMS.Common.Utils;
using System;
using System.Collections.Generic;
using System.Threading;
using Cyleno.EMS.Core.Helpers;

namespace Cyleno.EMS.Core
{
    internal class PerfCountersPublishQ
    {
        IReadWriteAccessProvider m_rwLock;

        public PerfCountersPublishQ(IReadWriteAccessProvider rwLock)
        {
            Assert.ArgumentNotNull(rwLock, nameof(rwLock));
            this.m_rwLock = rwLock;
        }

        /// <summary>
        /// Enqueues in argument order, so actions from one call run in that order; null entries are
        /// kept here and skipped when run. Scheduling happens outside the lock, and if a drain is
        /// already running, its loop or its final pending check picks the new actions up.
        /// </summary>
        public void AddTask(params Action<IReadWriteAccessProvider>[] actions)
        {
            lock (Lock)
            {
                for (int i = 0; i < actions.Length; i++)
                {
                    m_tastQ.Enqueue(actions[i]);
                }
            }

            ScheduleInterval();
        }

        public bool Enabled
        {
            get
            {
                return m_enabled.Value;
            }
            set
            {
                // Only a change of value does anything. Switching on starts a drain for actions
                // queued while off; switching off does not stop a drain already running, since
                // ProcessQueue never reads this flag.
                if (m_enabled.TrySet(value))
                {
                    if (value)
                    {
                        ScheduleInterval();
                    }
                }
            }
        }

        /// <summary>
        /// Returns whether a work item was queued, though callers ignore the result. Two concurrent
        /// callers can both pass the check and queue two items, which is why ProcessQueue checks
        /// again with TrySet.
        /// </summary>
        private bool ScheduleInterval()
        {
            if (m_enabled.Value && !m_QInProcess.Value)
            {
                NTrace.post(NTrace.level3, TID, "Queue performance counter publishing.");

                ThreadPoolHelper.QueueUserWorkItem(ProcessQueue);
                return true;
            }

            return false;
        }

        private void ProcessQueue()
        {
            // Only the caller that manages to set the flag drains the queue; any other work item
            // returns at once.
            if (m_QInProcess.TrySet(true))
            {
                try
                {
                    Action<IReadWriteAccessProvider>[] tasks;
                    NTrace.post(NTrace.level3, TID, "Performance counter publishing queue interval begin.");
                    tasks = null;

                    // Each pass takes a snapshot of the queue and clears it under the lock, then
                    // runs the actions outside the lock so AddTask is not blocked by a slow
                    // action. The loop ends after a pass that found nothing; batches of 3, then 1,
                    // then 0 make three passes.
                    do
                    {
                        tasks = Cyleno.EMS.Common.Utils.EmptyArray<Action<IReadWriteAccessProvider>>.Instance;
                        lock (Lock)
                        {
                            tasks = m_tastQ.Count > 0 ? m_tastQ.ToArray() : Cyleno.EMS.Common.Utils.EmptyArray<Action<IReadWriteAccessProvider>>.Instance;
                            m_tastQ.Clear();
                        }

                        NTrace.post(NTrace.level3, TID, "PerfCounterQueue length = " + tasks.Length);

                        for (int i = 0; i < tasks.Length; i++)
                        {
                            if (tasks[i] != null)
                            {
                                try
                                {
                                    // A failing action is logged and the rest of the batch still
                                    // runs.
                                    tasks[i](m_rwLock);
                                }
                                catch (Exception ex)
                                {
                                    NTrace.post(NTrace.level1, TID, "Performance counter publishing queue interval error: " + ex.ToString());
                                }
                            }
                        }

                        // Yields for about a millisecond before looking for actions added during
                        // the pass.
                        Thread.Sleep(1);
                    } while (tasks.Length > 0);

                    NTrace.post(NTrace.level3, TID, "Performance counter publishing queue interval end.");
                }
                catch (Exception ex)
                {
                    NTrace.post(NTrace.level1, TID, "Performance counter publishing queue interval error: " + ex.ToString());
                }
                finally
                {
                    // The flag is cleared before the pending check because an AddTask that ran
                    // after the last empty snapshot saw the flag still set and started no drain;
                    // this check starts one for it.
                    m_QInProcess.TrySet(false);

                    bool pending;
                    lock (Lock)
                    {
                        pending = m_tastQ.Count > 0;
                    }

                    if (pending)
                    {
                        ScheduleInterval();
                    }
                }
            }
        }

        private Queue<Action<IReadWriteAccessProvider>> m_tastQ = new Queue<Action<IReadWriteAccessProvider>>();

        private readonly InterlockedBoolean m_enabled = new InterlockedBoolean(false);

        private readonly InterlockedBoolean m_QInProcess = new InterlockedBoolean(false);

        private readonly object Lock = new object();

        private static readonly Tid TID = new Tid(typeof(PerfCountersPublishQ), "PCPQ");
    }
}
