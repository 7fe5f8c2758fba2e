using System;
using System.Threading;
using System.Threading.Tasks;

namespace Cyleno.EMS.Core
{
    /// <summary>
    /// Represents an asynchronous scope with awaiting support.
    /// </summary>
    /// <typeparam name="T">Type of resuls (task ret value) object that are expected from async operations associated wirth the scope.</typeparam>
    internal sealed class AsyncScope<T> : IDisposable
    {
        /// <summary>
        /// Synchronization primitive as base of awaiting logic.
        /// </summary>
        private CountdownEvent _countdownEvent;

        /// <summary>
        /// Tasks associated with scope.
        /// </summary>
        private Task<T>[] _tasks;

        /// <summary>
        /// Indicates whether the scope disposes its tasks or not.
        /// </summary>
        /// <remarks>
        /// If set to false, the scope is silent about tasks and don't dispode it. 
        /// If true, the tasks are disposed together with the scope.
        /// </remarks>
        private bool _callDispose;

        /// <summary>
        /// Indicates whether the scope is disposed or not.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Initializes a new instance of the AsyncScope class.
        /// </summary>
        /// <param name="tasks">Tasks associated with the scope.</param>
        /// <remarks>Associated tasks are not disposed by the scope. You need to Dispose them if you don't need them anymore.</remarks>
        internal AsyncScope(params Task<T>[] tasks) : this(false, tasks) { }

        /// <summary>
        /// Initializes a new instance of the AsyncScope class.
        /// </summary>
        /// <param name="callDispose">True - tasks get under scope dispototion, otherwise - is not allowed to call ther Dispose() methods.</param>
        /// <param name="tasks">Tasks associated with the scope.</param>
        internal AsyncScope(bool callDispose, params Task<T>[] tasks)
        {
            // An empty scope is rejected, because a CountdownEvent with a count of zero could
            // never be waited on meaningfully.
            if (tasks == null || tasks.Length <= 0)
                throw new ArgumentException("tasks");

            _callDispose = callDispose;
            _tasks = tasks;
            _countdownEvent = new CountdownEvent(tasks.Length);
            for (var i = 0; i < _tasks.Length; ++i)
            {
                // Each task signals the event once when it finishes, so WaitAll returns when all
                // of them are done, faulted or cancelled.
                _tasks[i].ContinueWith(SignalTaskDone, TaskContinuationOptions.ExecuteSynchronously);
            }
        }

        /// <summary>
        /// Gets tasks associated with the scope.
        /// </summary>
        public Task<T>[] Tasks
        {
            get
            {
                return _tasks;
            }
        }

        /// <summary>
        /// Waits until all tasks associated with the Scope are finished.
        /// </summary>
        /// <param name="millisecondsTimeout">The number of milliseconds to wait, or Timeout.Infinite (-1) to wait indefinitely.</param>
        /// <returns>true if the CountdownEvent was set; otherwise, false.</returns>
        public bool WaitAll(int millisecondsTimeout = -1)
        {
            // Throws if called after Dispose, because the event field is null by then.
            return _countdownEvent.Wait(millisecondsTimeout);
        }

        /// <summary>
        /// Signals countdown event that a task is completed.
        /// </summary>
        /// <param name="task">A task that is completed.</param>
        internal void SignalTaskDone(Task<T> task)
        {
            // A task that completes after Dispose finds the event null and signals nothing.
            if (_countdownEvent != null)
                _countdownEvent.Signal();
        }

        public void Dispose()
        {
            if (!_disposed)
            {
                _disposed = true;
                var cde = _countdownEvent;
                _countdownEvent = null;
                if (cde != null)
                    cde.Dispose();
                // Starting at Length skips the loop, so tasks are disposed only when callDispose
                // was set.
                for (int i = ((!_callDispose) ? _tasks.Length : 0); i < _tasks.Length; ++i)
                {
                    _tasks[i].Dispose();
                    _tasks[i] = null;
                }
            }
        }
    }
}
