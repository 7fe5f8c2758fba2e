/*
 * Runs a ThreadStart delegate on a new background thread at the given priority and raises
 * OnThreadTerminated on that thread afterwards. The handler receives the exception caught from the
 * delegate, or null when it returned normally. Ordinary exceptions are caught inside the worker,
 * so they do not escape it.
 */
using System;
using System.Threading;

namespace Cyleno.EMS.Common.Threading
{
    public delegate void ThreadStartWrapperTerminated( ThreadStartWrapper sender, Exception exception );

    public class ThreadStartWrapper
    {
        public ThreadStartWrapper( ThreadStart worker )
        {
            _delegate = worker;
        }


        public Thread Thread
        {
            get { return _thread; }

            private set { _thread = value; }
        }

        public Thread LaunchWorkAsync( ThreadPriority priority = ThreadPriority.Normal )
        {
            ThreadStart thr = new ThreadStart( DoWork );
            Thread thrStart = new Thread( thr );
            thrStart.IsBackground = true;
            thrStart.Priority = priority;
            thrStart.Start();

            // Thread is set only after Start, so it can still read null while the worker is
            // already running.
            Thread = thrStart; // bind

            return thrStart;
        }


        public event ThreadStartWrapperTerminated OnThreadTerminated;


        private void DoWork()
        {
            try
            {
                _delegate();
            }
            catch( ThreadAbortException tae )
            {
                _ex = tae;
            }
            catch( Exception e )
            {
                _ex = e;
            }

            // The event is raised on the worker thread, and handlers added after the work ends are
            // not called.
            if( OnThreadTerminated != null )
            {
                OnThreadTerminated( this, _ex );
            }
        }


        private Thread _thread = null;
        private readonly ThreadStart _delegate;
        private Exception _ex = null;
    }
}
