/*
 * Base for data-query components that delays work with two one-shot timers, runs the delayed work
 * on the synchronization context captured at construction, and publishes busy, refresh and
 * dashboard state as change-notifying data objects. Subclasses call SheduleDataQuery or StartWork,
 * and each call restarts its timer. When a timer fires, its callback clears the timer field under
 * _lock and then runs TryBeginQueryData or DoWork. Refresh triggers OnRefreshAction only while
 * DashboardState is absent or open. The CompareExchange helpers assign a field only when
 * IsDataObjectEquals reports a change, and can also raise a property change.
 */
#nullable restore
#pragma warning disable

using Microsoft.EnterpriseManagement.CompositionEngine;
using Microsoft.EnterpriseManagement.Instrumentation.ErrorHandling;
using Microsoft.EnterpriseManagement.Presentation.DataAccess;
using Unity;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Threading;
using Cyleno.MP.Toolkit;
using Cyleno.ZentaRia.VMware.CollectorManagement;
using Cyleno.MP.Toolkit.Logging;
using Cyleno.Visualization.Library.Common.SCOM;

namespace Cyleno.Visualization.Library.DataQueries
{
    public abstract class DataQueryComponentBase<T> : AbstractComponent
    {
        /// <summary>
        /// Guards only the two timer fields; BusyState locks Sync instead.
        /// </summary>
        private readonly object _lock;
        private Timer _delayWorkTimer;
        private Timer _delayedQueryTimer;
        /// <summary>
        /// Volatile so the BusyState getter can read the flag without taking Sync.
        /// </summary>
        private volatile bool _busyState;
        private IDataObject _isBusy;
        private IDataObject _refresh;
        private IDataObject _dshboardState;

        public DataQueryComponentBase() : base(IdGen<T>.GetId())
        {
            this._lock = new object();
            // Captured so timer callbacks, which run on pool threads, can marshal back to the
            // creating thread. It is null when the component is built with no current context, and
            // then callbacks run inline on the timer thread.
            this.BaseSynchronizationContext = SynchronizationContext.Current;
        }

        [Dependency]
        public IDataGateway Gateway { get; set; }

        [Dependency]
        public IDisplayErrorService ErrorService { get; set; }

        public IDataObject IsBusy => this._isBusy;

        protected bool BusyState
        {
            get => this._busyState;
            set
            {
                lock (this.Sync)
                {
                    if (this._busyState != value)
                    {
                        this._busyState = value;
                        // IsBusy is rebuilt as a new data object on each real change, and
                        // listeners are told only when the flag actually flips.
                        this._isBusy = SCOMCommonXsdTypes.GetBusyDataObject(this._busyState);
                        this.OnPropertyChanged(nameof(this.IsBusy));
                    }
                }
            }
        }
        protected virtual void OnRefreshAction()
        {
        }
        protected SynchronizationContext BaseSynchronizationContext { get; private set; }

        /// <summary>
        /// Debounces queries. A period of -1 makes the timer fire once, and a call made before it
        /// fires only moves the deadline. With a delay of 500, calls at 0 ms and 300 ms give one
        /// query at about 800 ms.
        /// </summary>
        protected void SheduleDataQuery(int timeoutMilliseconds)
        {
            lock (this._lock)
            {
                if (null == this._delayedQueryTimer)
                {
                    this.TraceWriteLine("SheduleDataQuery, " + timeoutMilliseconds);
                    this._delayedQueryTimer = new Timer(this.DelayedQueryCallBack, null, timeoutMilliseconds, -1);
                }
                else
                {
                    this.TraceWriteLine("Change sheduled data query, " + timeoutMilliseconds);
                    _ = this._delayedQueryTimer.Change(timeoutMilliseconds, -1);
                }
            }
        }
        private void TryBeginQueryDataSafe()
        {
            this.TraceWriteLine("Excecute sheduled data query");
            // Exceptions are traced and dropped so they do not escape onto the timer thread or the
            // context thread.
            try
            {
                _ = this.TryBeginQueryData();
            }
            catch (Exception ex)
            {
                this.TraceWriteLine(ex);
            }
        }
        private void DelayedQueryCallBack(object obj)
        {
            lock (this._lock)
            {
                // The field is cleared before the query runs, so a SheduleDataQuery call made
                // during or after the query creates a new timer instead of changing this disposed
                // one.
                Timer timer = this._delayedQueryTimer;
                this._delayedQueryTimer = null;
                timer?.Dispose();
            }
            if (null != this.BaseSynchronizationContext)
            {
                // Send blocks this pool thread until the query has run on the captured context.
                this.BaseSynchronizationContext.Send(_ =>
                {
                    this.TryBeginQueryDataSafe();
                }, null);
            }
            else
            {
                this.TryBeginQueryDataSafe();
            }
        }
        protected virtual bool TryBeginQueryData()
        {
            return false;
        }
        /// <summary>
        /// Same debounce as SheduleDataQuery with a fixed 200 ms delay, so a burst of calls
        /// collapses into one DoWork.
        /// </summary>
        protected void StartWork()
        {
            this.ResetTimer();
        }
        private void ResetTimer()
        {
            lock (this._lock)
            {
                if (null == this._delayWorkTimer)
                {
                    this._delayWorkTimer = new Timer(this.DelayTimerCallBack, null, 200, -1);
                }
                else
                {
                    _ = this._delayWorkTimer.Change(200, -1);
                }
            }
        }
        private void DelayTimerCallBack(object obj)
        {
            lock (this._lock)
            {
                Timer timer = this._delayWorkTimer;
                this._delayWorkTimer = null;
                timer?.Dispose();
            }
            if (null != this.BaseSynchronizationContext)
            {
                this.BaseSynchronizationContext.Send(_ =>
                {
                    this.DoWork();
                }, null);
            }
            else
            {
                this.DoWork();
            }
        }
        protected virtual void DoWork()
        {
        }
        public IDataObject Refresh
        {
            get => this._refresh;
            set
            {
                this.TraceWriteLine("Refresh action occur <- ", value);
                // Null and the same reference are ignored, so each refresh needs a new data
                // object.
                if ((null != value) && (this._refresh != value))
                {
                    this._refresh = value;
                    // With no dashboard state yet, the refresh always runs; otherwise it runs only
                    // when the State entry is "Open". The new value is stored and announced even
                    // when the action is skipped.
                    if ((null == this._dshboardState) || ((string)this._dshboardState["State"] == "Open"))
                    {
                        this.TraceWriteLine("Perform refresh action");
                        this.OnRefreshAction();
                    }
                    this.OnPropertyChanged(nameof(this.Refresh));
                }
            }
        }
        public IDataObject DashboardState
        {
            get => this._dshboardState;
            set
            {
                // Compared with the toolkit comparer, not by reference, so an equal replacement
                // object neither replaces the field nor raises a notification.
                if (!GenericEqualityComparer<IDataObject, Cyleno.MP.Toolkit.DataObjectEqualityComparer>.Instance.Equals(this._dshboardState, value))
                {
                    this._dshboardState = value;
                    this.OnPropertyChanged(nameof(this.DashboardState));
                }
            }
        }
        protected virtual void HandleError(Exception ex, string failureMessage)
        {
            // Posted asynchronously to the dispatcher of the calling thread, wrapped in a
            // CompositionException that keeps the original as its inner exception.
            _ = Dispatcher.CurrentDispatcher.BeginInvoke((Action)(() => this.ErrorService.Handle(new CompositionException(ex.Message, ex), failureMessage, ErrorCategory.Message)));
        }
        /// <summary>
        /// Returns true when the completed command carried an error, after reporting it, so callers
        /// can skip reading the result.
        /// </summary>
        protected virtual bool HandleError(AsyncDataCommandCompletedEventArgs arg, string failureMessage)
        {
            bool hasError = arg.Error != null;
            if (hasError)
            {
                HandleError(arg.Error, failureMessage);
            }

            return hasError;
        }

        /// <summary>
        /// Silent variant: updates the field without raising a property change.
        /// </summary>
        protected bool CompareExchangeValue(ref IDataObject field, IDataObject value)
        {
            return CompareExchangeValueAndNotify(
                ref field, value, string.Empty, IsDataObjectEquals, false);
        }
        protected bool CompareExchangeValue(ref IEnumerable<IDataObject> field, IEnumerable<IDataObject> value)
        {
            return CompareExchangeValueAndNotify(
                ref field, value, string.Empty, IsDataObjectEquals, false);
        }
        protected bool CompareExchangeValueAndNotify(
            ref IDataObject field, IDataObject value, string propertyName)
        {
            return CompareExchangeValueAndNotify(
                ref field, value, propertyName, IsDataObjectEquals, true);
        }
        protected bool CompareExchangeValueAndNotify(
            ref IEnumerable<IDataObject> field, IEnumerable<IDataObject> value, string propertyName)
        {
            return CompareExchangeValueAndNotify(
                ref field, value, propertyName, IsDataObjectEquals, true);
        }
        /// <summary>
        /// Core of the helpers. It assigns and returns true only when equals reports a difference,
        /// and any requested notification goes out after the field already holds the new value.
        /// </summary>
        private bool CompareExchangeValueAndNotify<TParam>(
            ref TParam field, TParam value, string propertyName, Func<TParam, TParam, bool> equals, bool notifyChanged = true)
        {
            this.TraceWriteLine(string.Format("SetPropertyValue value Enter, propertyName={0};notifyChanged={1}", propertyName, notifyChanged), field, value);
            bool hasChanged = false;
            if (!equals(field, value))
            {
                field = value;
                hasChanged = true;

                if (notifyChanged)
                    this.OnPropertyChanged(propertyName);
            }
            this.TraceWriteLine("SetPropertyValue value Leave, " + hasChanged);

            return hasChanged;
        }
    }
}
