/*
 * Periodically collects topology from every registered target and reports each outcome to the app
 * view. A one-shot timer, armed when MonitoringEnabled turns on and rearmed at the end of each
 * callback, drives TopologyRefreshProcess as an iterator, and the callback stops iterating once
 * monitoring is disabled, which runs the iterator's cleanup. Each refresh works on a snapshot of
 * the target list taken under the list's lock, so Register and Unregister never wait on network
 * calls. A manual-reset event is cleared while a refresh runs and set afterwards, letting
 * TryForceTopologyRefreshAfter and Dispose wait for an idle moment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Cyleno.EMS.Common.Logging;
using Cyleno.EMS.Common.Utils;
using Cyleno.EMS.Core.Data.Model;
using Cyleno.EMS.Core.Helpers;

namespace Cyleno.EMS.Core
{
    public sealed class TargetManager
    {
        /// <summary>
        /// Both defaults are 300000 ms, five minutes; the connection timeout setter rejects values
        /// below 180000 ms, three minutes.
        /// </summary>
        public const int DEFAULT_MONITOR_FREQUENCY_TIMEOUT = 300000;
        public const int DEFAULT_TARGET_CONNETION_TIMEOUT = 300000;
        public const int TARGET_CONNETION_TIMEOUT_MINIMUMVAL = 180000;

        private static readonly Tid TID = new Tid(typeof(TargetManager), "TMNG");

        /// <summary>
        /// Set while no refresh callback runs and reset for the duration of one; it starts set.
        /// </summary>
        private System.Threading.ManualResetEventSlim _eventSlim;

        private readonly Timer _timer;

        private ITargetManagerAppView _targetManagerAppView;

        private List<Target> _targets = new List<Target>();

        private readonly InterlockedBoolean _enabled = new InterlockedBoolean(false);

        private volatile int _monitorFrequencyTimeout = DEFAULT_MONITOR_FREQUENCY_TIMEOUT;

        private volatile int _targetConnectionTimeout = DEFAULT_TARGET_CONNETION_TIMEOUT;

        private DateTime _lastRefreshEventTimeUtc = DateTime.MinValue;

        private readonly object _lock;

        public TargetManager(ITargetManagerAppView appview)
        {
            if (appview == null) { throw new ArgumentNullException(nameof(appview)); }

            _targetManagerAppView = appview;
            // The list's SyncRoot serves as the lock guarding _targets, and every read or change
            // of the list happens inside lock (_lock).
            this._lock = ((System.Collections.ICollection)this._targets).SyncRoot;

            // Created with both due time and period infinite, so no callback fires until
            // MonitoringEnabled is turned on; the state argument is not read by the callback.
            _timer = new Timer(TimerTopologyCollectionIntervalOccured, this, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
            this._eventSlim = new System.Threading.ManualResetEventSlim(true);
        }

        /// <summary>
        /// A new value is used the next time the timer is armed, not for a wait already pending;
        /// zero or negative values fail the assertion.
        /// </summary>
        public int IntervalFrequency
        {
            get => this._monitorFrequencyTimeout;
            set
            {
                Assert.ArgumentGreaterThanZero(value, "timeoutFrequencyMilliseconds");

                this._monitorFrequencyTimeout = value;

                NTrace.post(NTrace.level3, TID, "MonitorTimerInterval has been successfully applyed. Value: " + this._monitorFrequencyTimeout);
            }
        }

        /// <summary>
        /// Read on every 100 ms wait slice of a running refresh, so a change also applies to a
        /// refresh that is already waiting.
        /// </summary>
        public int TargetConnectionTimeoutMs
        {
            get => this._targetConnectionTimeout;
            set
            {
                if (value < TARGET_CONNETION_TIMEOUT_MINIMUMVAL) { throw new ArgumentException(nameof(this.TargetConnectionTimeoutMs)); }
                this._targetConnectionTimeout = value;

                NTrace.post(NTrace.level3, TID, "TargetConnectionTimeoutMs has been successfully applyed. New value: " + this._targetConnectionTimeout);
            }
        }

        public ITargetManagerAppView AppView => this._targetManagerAppView;

        /// <summary>
        /// Duplicates are found with Target.Equals and throw TagetAlreadyMonitoredException. A new
        /// target is first queried at the next refresh, since a refresh already running uses an
        /// earlier snapshot.
        /// </summary>
        public void Register(Target target)
        {
            Assert.ArgumentNotNull(target, nameof(target));

            NTrace.post(NTrace.level0, TID, "Register monitor. Target: " + target.ToString());
            lock (this._lock)
            {
                if (this._targets.Exists(targ => targ.Equals(target)))
                {
                    throw new TagetAlreadyMonitoredException(target);
                }

                this._targets.Add(target);
            }

            NTrace.post(NTrace.level0, TID, "Monitor created successfully.");
        }

        /// <summary>
        /// Every target is logged inside one trace scope before the list is cleared; the clear sits
        /// in finally so the list is emptied even if building the log fails.
        /// </summary>
        public void UnregisterAll()
        {
            lock (this._lock)
            {
                try
                {
                    using (NTraceScope scope = NTraceScope.Create(NTrace.level0, TID.SName, $"Unregister all monitors [{this._targets.Count}]"))
                    {
                        for (int i = 0; i < this._targets.Count; i++)
                        {
                            Target target = this._targets[i];

                            scope.AppendLine("Unregister monitor. Target: " + target.ToString());
                        }

                        scope.AppendLine($"... {this._targets.Count} monitors was realeased.");
                    }
                }
                finally
                {
                    this._targets.Clear();
                }
            }
        }

        /// <summary>
        /// Removes only the first entry equal to target and returns false when none matches; a
        /// refresh already running still processes the removed target from its snapshot.
        /// </summary>
        public bool Unregister(Target target)
        {
            lock (this._lock)
            {
                int index = this._targets.FindIndex(targ => targ.Equals(target));

                if (index >= 0)
                {
                    this._targets.RemoveAt(index);
                    return true;
                }
            }

            return false;
        }

        public bool MonitoringEnabled
        {
            get
            {
                return this._enabled.Value;
            }
            set
            {
                // Only a change of value acts. On enable the first refresh is due one
                // IntervalFrequency later, after 300000 ms by default; on disable the timer is
                // stopped, and a callback already running notices the cleared flag and stops
                // iterating.
                if (this._enabled.TrySet(value))
                {
                    NTrace.post(NTrace.level0, TID, value ? "TargetManager -> enable monitoring." : "TargetManager -> disable monitoring.");
                    this._timer.Change(value ? this._monitorFrequencyTimeout : -1 /*System.Threading.Timeout.Infinite*/, -1/* always once timer callback executed in "Stopping" state*/);
                    Thread.Sleep(1); // Give timer time on begin
                }
            }
        }

        /// <summary>
        /// DateTime.MinValue until the first callback finishes; afterwards it is set at the end of
        /// every callback, including ones that failed.
        /// </summary>
        public DateTime LastTopologyRefreshEventTimeUtc => this._lastRefreshEventTimeUtc;

        /// <summary>
        /// Succeeds only while monitoring is on and the event becomes set within 100 ms, meaning no
        /// refresh is running. The timer is then rescheduled to fire after dueTime milliseconds,
        /// replacing the pending due time, so zero fires as soon as possible.
        /// </summary>
        public bool TryForceTopologyRefreshAfter(int dueTime)
        {
            if (dueTime < 0) { throw new ArgumentOutOfRangeException(nameof(dueTime)); }

            if (this._enabled.Value && this._eventSlim.Wait(100))
            {
                NTrace.post(NTrace.level4, TID, "Force schedule update interval, " + dueTime);
                this._timer.Change(dueTime, -1);
                return true;
            }

            return false;
        }

        private void TimerTopologyCollectionIntervalOccured(object state)
        {
            // each other occurance of the timers event should wait while event handler will return position
            NTrace.post(NTrace.level0, TID, "TimerFetchData event.");

            // TopologyUpdated is yielded before each target's result is applied, whether that
            // result is a success or an error, so this turns true once any result is handled and
            // SaveChanges then persists the availability changes.
            bool stateUpdated = false;
            try
            {
                try
                {
                    this._eventSlim.Reset();

                    // Breaking out of foreach disposes the iterator, which runs
                    // TopologyRefreshProcess's finally block and skips results not yet applied.
                    foreach (var status in TopologyRefreshProcess())
                    {
                        if (!this._enabled.Value)
                        {
                            break;
                        }

                        if (status == TopologyRefreshProcessStatus.TopologyUpdated)
                        {
                            stateUpdated = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    NTrace.post(NTrace.level1, TID, ex.ToString());
                }
            }
            finally
            {
                try
                {
                    // A SaveChanges failure is only logged, so the timer is still rearmed and the
                    // event still set.
                    if (stateUpdated)
                    {
                        this.AppView.SaveChanges();
                    }
                }
                catch (Exception ex)
                {
                    NTrace.post(NTrace.level1, TID, ex.ToString());
                }

                this._lastRefreshEventTimeUtc = DateTime.UtcNow;

                // Rearming only while enabled means a disable that happened during the refresh
                // leaves the timer stopped.
                if (this._enabled.Value)
                {
                    int nextInterval = this._monitorFrequencyTimeout;

                    NTrace.post(NTrace.level4, TID, "Schedule next interval value, " + nextInterval);

                    try
                    {
                        this._timer.Change(nextInterval, -1 /*always once timer callback executed in "Stopping" state*/);
                    }
                    catch (Exception ex)
                    {
                        NTrace.post(NTrace.level1, TID, ex.ToString());
                    }
                }

                // Set last, so a waiter sees the manager idle only after the next interval has
                // been scheduled.
                this._eventSlim.Set();
            }
        }

        private IEnumerable<TopologyRefreshProcessStatus> TopologyRefreshProcess()
        {
            // Stays empty when no targets are registered or none was started, so the finally block
            // then has nothing to release.
            var targets = Cyleno.EMS.Common.Utils.EmptyArray<Task<ConnectorResult<Topology>>>.Instance;

            Target[] registeredNow = null;

            try
            {
                //
                // Collect Topology for all registered now.
                //

                {
                    //
                    // Return enumerator before heavy network call that may take a bunch of time.
                    //
                    yield return TopologyRefreshProcessStatus.Started;

                    // One token source is shared by every request of this refresh, so a timeout or
                    // a disable cancels them all together.
                    var cancellationSource = new CancellationTokenSource();

                    lock (this._lock)
                    {
                        registeredNow = this._targets.Count > 0 ? this._targets.ToArray() : Cyleno.EMS.Common.Utils.EmptyArray<Target>.Instance;
                    }

                    if (registeredNow.Length > 0)
                    {
                        //
                        // PRE-SCHEDULING
                        // need schedule all tasks first, because in the else case executing thread will spend too much time on SAVECHANGES function
                        //
                        targets = new Task<ConnectorResult<Topology>>[registeredNow.Length];

                        // All requests start before any is awaited. If monitoring is turned off
                        // mid-loop, the array is cut to the requests already started; with five
                        // targets and the flag cleared after the second start, i is 1 and two
                        // tasks remain, and index i still matches registeredNow[i].
                        for (int i = 0; i < registeredNow.Length; i++)
                        {
                            targets[i] = registeredNow[i].GetTopologyAsync(cancellationSource.Token);

                            if (!this._enabled.Value)
                            {
                                var tmp = new Task<ConnectorResult<Topology>>[i + 1];
                                Array.Copy(targets, 0, tmp, 0, i + 1);

                                targets = tmp;

                                break;
                            }
                        }

                        using (var scope = new AsyncScope<ConnectorResult<Topology>>(targets))
                        {
                            int totalTimeWaited = 0;
                            // Waits in 100 ms slices and counts only the slice lengths.
                            // Cancellation is requested on every slice once monitoring is off or
                            // the total reaches TargetConnectionTimeoutMs, for instance after 1800
                            // slices at the 180000 ms minimum, and the loop keeps waiting until
                            // WaitAll reports success.
                            while (!scope.WaitAll(100))
                            {
                                totalTimeWaited += 100;
                                if (!this._enabled.Value || totalTimeWaited >= this.TargetConnectionTimeoutMs)
                                {
                                    cancellationSource.Cancel();
                                }
                            }
                        }

                        yield return TopologyRefreshProcessStatus.TopologyCollected;

                        for (int i = 0; i < targets.Length; i++)
                        {
                            yield return TopologyRefreshProcessStatus.TopologyUpdated;

                            // apply each result that succeeded
                            var refException = targets[i].Exception;
                            var refCanceled = targets[i].IsCanceled;

                            // A faulted task is reported with the first inner exception of its
                            // flattened AggregateException, or the aggregate itself if there is
                            // none; a cancelled task is reported as a connection timeout carrying
                            // the configured timeout.
                            if (refException != null)
                            {
                                this.OnMonitorError(registeredNow[i], refException.Flatten().InnerExceptions.FirstOrDefault() ?? refException);
                            }
                            else if (refCanceled)
                            {
                                this.OnMonitorError(registeredNow[i], ThrowHelper.TargetConnectionTimeout(this.TargetConnectionTimeoutMs));
                            }
                            else
                            {
                                var result = targets[i].Result;
                                var target = registeredNow[i];

                                this.UpdateTopologyToActual(target, result);
                            }

                            // Disposing and nulling each handled task keeps the finally block from
                            // logging or disposing it a second time.
                            targets[i].Dispose();
                            targets[i] = null;
                        }
                    }

                    yield return TopologyRefreshProcessStatus.Finished;
                }
            }
            finally
            {
                // "BREAK" has executed in foreach... force executing finalising
                NTrace.post(NTrace.level0, TID, "TopologyRefreshProcess -> Finalising Begin");
                // Runs after normal completion, after the consumer breaks, or after an exception;
                // it disposes, and logs faults or cancellations for, only the tasks whose results
                // were not applied.
                for (int i = 0; i < targets.Length; i++)
                {
                    if (targets[i] != null)
                    {
                        var refException = targets[i].Exception;
                        if (refException != null)
                        {
                            NTrace.post(NTrace.level0, TID, "Unobserved error");
                            NTrace.post(NTrace.level1, TID, refException.ToString());

                        }
                        else if (targets[i].IsCanceled)
                        {
                            var id = registeredNow[i].ToString();
                            NTrace.post(NTrace.level0, TID, id + "The request failed because the remote server took too long to respond. (The operation has timed out, timeout:" + TargetConnectionTimeoutMs + " ms)");
                        }

                        targets[i].Dispose();
                    }
                }

                NTrace.post(NTrace.level0, TID, "TopologyRefreshProcess -> Finalising end");
            }
        }

        /// <summary>
        /// Logs the error and marks the target unavailable; an exception from the app view
        /// propagates out of the iterator into the timer callback's catch, ending that refresh.
        /// </summary>
        private void OnMonitorError(Target target, Exception ex)
        {
            NTrace.post(NTrace.level1, TID, StringExt.SaveConcat("Monitor error: ", ex.ToString()));
            this.AppView.SetTargetUnavailable(target, ex);
        }

        /// <summary>
        /// Stores the result on the target and marks it available; a failure in either step is
        /// logged and swallowed so the remaining targets are still processed.
        /// </summary>
        private void UpdateTopologyToActual(Target target, ConnectorResult<Topology> connectorResult)
        {
            try
            {
                target.SetConnectorResult(connectorResult);
                this.AppView.SetTargetAvailable(target);
            }
            catch (Exception ex)
            {
                NTrace.post(NTrace.level1, TID, StringExt.ConcatNewLine("Error while update topology. Details: ", ex));
            }
        }

        /// <summary>
        /// Turns monitoring off, clears the registrations and waits up to one second for a running
        /// refresh. The timer and event are disposed only if the refresh finished in that time,
        /// otherwise they are left in place; any exception is logged rather than thrown.
        /// </summary>
        public void Dispose()
        {
            try
            {
                NTrace.post(NTrace.level0, TID, "Stopping monitoring target upgate manager");

                this.MonitoringEnabled = false;
                UnregisterAll();

                NTrace.post(NTrace.level0, TID, "Wait all processing was finished.");

                if (this._eventSlim.Wait(1000))
                {
                    NTrace.post(NTrace.level0, TID, "Cleanup resources.");

                    this._timer.Dispose();
                    this._eventSlim.Dispose();
                }

                NTrace.post(NTrace.level0, TID, $"DONE. ");
            }
            catch (Exception ex)
            {
                NTrace.post(NTrace.level1, TID, ex.ToString());
            }
        }

        /// <summary>
        /// Marks the iterator's progress; the timer callback acts only on TopologyUpdated, and the
        /// other values just give it points at which to stop.
        /// </summary>
        private enum TopologyRefreshProcessStatus
        {
            Started = 1,
            TopologyCollected = 3,
            TopologyUpdated = 4,
            Finished = 5
        }
    }
}
