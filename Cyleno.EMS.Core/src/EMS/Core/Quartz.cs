/*
 * Runs a background thread that waits an interval, increments a tick counter and calls each
 * Heartbeat handler with the tick, swallowing any exception a handler throws. Consumers join
 * through SubscribeConsumer, which records them in a list and hooks them to the event. Stop
 * unhooks and forgets every subscriber. Start and Stop both pass through an OverlapBarrier, and an
 * Interlocked flag ensures only an off-to-on change starts a thread and only an on-to-off change
 * stops it. The interval starts at one minute and is shortened after a beat by the time its
 * handlers took.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cyleno.EMS.Common.Logging;
using static Cyleno.EMS.Common.Logging.NTrace;
using Cyleno.EMS.Common.Threading;
using Cyleno.EMS.Common.Utils;

namespace Cyleno.EMS.Core
{
    /// <summary>
    /// Quartz рассчитывает пульс сердца.
    /// Используй методы Start и Stop для управления сердцебиением. 
    /// Чтобы подсоединиться к сердцу используй метод SubscribeConsumer.
    /// </summary>
    public sealed class Quartz
    {
        //Quartz Heartbeat ventricle
        private System.Threading.Thread m_workingThread;

        /// <summary>
        /// Kept as an int so Interlocked.CompareExchange can swap it atomically between FALSE and
        /// TRUE.
        /// </summary>
        private int m_isEnabled = FALSE;
        private const int FALSE = 0;
        private const int TRUE = 1;

        //Heartbeat
        public event QuartzHeartbeat Heartbeat;

        //Sync	                                   
        Cyleno.EMS.Common.Threading.OverlapBarrier m_overlap = new Cyleno.EMS.Common.Threading.OverlapBarrier();
        /// <summary>
        /// Used for the duplicate check on subscribe and as the list of handlers to unhook on Stop.
        /// </summary>
        List<IQuartzSubscriber> m_subscribers = new List<IQuartzSubscriber>();

        private System.TimeSpan m_frequency; //interval between each tick of the heartbeat

        /// <summary>
        /// The base one-minute interval that each adjusted interval is computed from.
        /// </summary>
        readonly System.TimeSpan m_defaultDrequency;

        /// <summary>
        /// Starts at 0, so the first beat passes 1 to the handlers.
        /// </summary>
        private long m_tick; //constant increasing heartbeat counter
        #region Nested

        static readonly Tid TID = new Tid(typeof(Quartz), "QUARZ");

        #endregion

        public Quartz()
        {
            m_defaultDrequency = TimeSpan.FromMinutes(1);
            m_frequency = m_defaultDrequency;
        }

        /// <summary>
        /// Throws on a null subscriber. It also throws ArgumentException if the list already
        /// contains an equal subscriber, so no handler is hooked twice.
        /// </summary>
        public void SubscribeConsumer(IQuartzSubscriber subscriber)
        {
            Assert.ArgumentNotNull(subscriber, nameof(subscriber));

            if (m_subscribers.Contains(subscriber))
                throw new ArgumentException();

            m_subscribers.Add(subscriber);
            Heartbeat += subscriber.QuartzHeartbeat;
        }

        public bool Pulsating
        {
            get { return m_isEnabled == TRUE; }
        }

        /// <summary>
        /// If EnterProtect grants no scope, Start does nothing. The flag is set to TRUE before the
        /// new thread starts, so the worker's first check does not exit straight away.
        /// </summary>
        public void Start()
        {
            ProtectedScope startScope;
            if (m_overlap.EnterProtect(out startScope))
            {
                using (startScope)
                {
                    if (System.Threading.Interlocked.CompareExchange(ref m_isEnabled, TRUE, FALSE) == FALSE)
                    {
                        InitQuartzThread();
                        m_workingThread.Start();
                        NTrace.post(Level.Info, TID, "Quartz started.");
                    }
                }
            }
        }

        /// <summary>
        /// The thread reference is captured before the flag is cleared. Clearing the flag makes the
        /// worker exit at its next check, and Interrupt wakes it from its timed wait. If the thread
        /// has not ended within 100 ms, it is aborted.
        /// </summary>
        public void Stop()
        {
            ProtectedScope stopScope;
            if (m_overlap.EnterProtect(out stopScope))
            {
                using (stopScope)
                {
                    System.Threading.Thread lw = m_workingThread;

                    if (System.Threading.Interlocked.CompareExchange(ref m_isEnabled, FALSE, TRUE) == TRUE)
                    {
                        m_workingThread = null;
                        try
                        {
                            lw.Interrupt();
                            if (lw.Join(100) == false)
                            {
                                lw.Abort();
                            }
                        }
                        finally
                        {
                            // A snapshot is taken before Clear so the loop still has every handler
                            // to unhook. Running this in finally unhooks them even if Interrupt,
                            // Join or Abort throws.
                            IQuartzSubscriber[] consumers = m_subscribers.ToArray();
                            m_subscribers.Clear();

                            for (int i = 0; i < consumers.Length; i++)
                            {
                                Heartbeat -= consumers[i].QuartzHeartbeat;
                            }

                            NTrace.post(Level.Info, TID, "Quartz stoped.");
                        }
                    }
                }
            }
        }

        #region Quartz Routines

        /// <summary>
        /// Creates a fresh thread on each Start. As a background thread it does not keep the
        /// process alive.
        /// </summary>
        private void InitQuartzThread()
        {
            var startProc = new System.Threading.ParameterizedThreadStart(this.QuartzWorkerProc);
            m_workingThread = new System.Threading.Thread(startProc);
            m_workingThread.Name = "QuartzThread";
            m_workingThread.Priority = System.Threading.ThreadPriority.AboveNormal;
            m_workingThread.IsBackground = true;

        }

        /// <summary>
        /// The flag is checked both before and after the wait, so a Stop during the wait skips the
        /// beat.
        /// </summary>
        private void QuartzWorkerProc(object arg)
        {
            System.Threading.Thread thisThread = System.Threading.Thread.CurrentThread;

            while (true)
            {
                try
                {
                    if (this.m_isEnabled == FALSE)
                        break;

                    // A thread joining itself never completes, so this call always waits the full
                    // interval unless Interrupt cuts it short.
                    thisThread.Join(m_frequency);

                    if (this.m_isEnabled == FALSE)
                        break;

                    m_tick = ++m_tick;

                    NTrace.post(Level.Info, TID, "Quartz heartbeat.");

                    System.DateTime hearBeatStarted = System.DateTime.UtcNow;

                    // Each handler is invoked on its own so one that throws does not block the
                    // rest. With no subscribers, Heartbeat is null, the call throws, and the
                    // general catch logs it.
                    foreach (var invokeTarget in this.Heartbeat.GetInvocationList())
                    {
                        Cyleno.EMS.Core.QuartzHeartbeat handler = invokeTarget as Cyleno.EMS.Core.QuartzHeartbeat;
                        try
                        {
                            handler.Invoke(m_tick);
                        }
                        catch
                        { }
                    }
                    System.DateTime hearBeatFinished = System.DateTime.UtcNow;

                    System.TimeSpan duration = (hearBeatFinished - hearBeatStarted);
                    // For example, if handlers take 200 ms against a 60 s interval, the next wait
                    // becomes 59.8 s. The logged value is only the milliseconds component of the
                    // duration, from 0 to 999.
                    if (duration < m_frequency)
                    {
                        NTrace.post(Level.Info, TID, "Heartbeat duration: " + duration.Milliseconds);
                        //Adjust next heartbeat using duration from this heartbeat
                        m_frequency = m_defaultDrequency - duration;
                    }

                }
                catch (ThreadAbortException ex)
                {
                    // An abort or interrupt ends the loop and the thread. Any other exception is
                    // logged, and the loop carries on to the next beat.
                    NTrace.post(Level.Info, "QRTZ", "QuartzWorkerProc Abort.");
                    break;
                }
                catch (ThreadInterruptedException ex)
                {
                    NTrace.post(Level.Info, "QRTZ", "QuartzWorkerProc Interrupted.");
                    break;
                }
                catch (Exception ex)
                {
                    NTrace.Error("QRTZ", ex.ToString());
                }
            }
        }

        #endregion
    }
}
