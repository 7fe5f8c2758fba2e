using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;
using System.Threading;
using Cyleno.EMS.Common.Threading;
using Cyleno.EMS.Common.Utils;






namespace Cyleno.EMS.Common.Logging
{
    /// <summary>
    /// NTraceListener class is trace listener for NTrace Framework
    /// 
    /// Framework sends trace messages (including redirected debug messages) to this class
    /// This class should be thread safe for trace messages 
    /// Perfomaced should be prior than safety
    /// </summary>
    [SuppressMessage( "Microsoft.Usage", "CA2213:DisposableFieldsShouldBeDisposed", MessageId = "_logDaemon" )]
    internal sealed class NTraceListener : TextWriterTraceListener
    {
        /// <summary>
        /// Only consulted by the category-based Write/WriteLine overloads, which pass categories
        /// starting with "TL_1" only while this is set.
        /// </summary>
        private bool _debugTraceL1 = false;

        /// <summary>
        /// Category added before message in log file
        /// </summary>
        public static readonly string NTraceCat = "NTraceFormattedMessage";

        /// <summary>
        /// Taken from the buffer array's SyncRoot, so code outside this class can lock on the same
        /// object as the array.
        /// </summary>
        internal readonly object _lock = null;

        private Thread _logDaemon = null;
        private int _daemonEnebled = 0;
        private Severity _severity;
        private string _appname;

        private DateTime _creationTime = DateTime.Now;
        /// <summary>
        /// Double buffer: writers append to one list while the flush drains the other, so posting
        /// to disk never holds the spin lock.
        /// </summary>
        private readonly List<TraceMessage> _b1 = new List<TraceMessage>();
        private readonly List<TraceMessage> _b2 = new List<TraceMessage>();

        private readonly List<TraceMessage>[] _traceBufferArr = new List<TraceMessage>[2];
        /// <summary>
        /// Index 0 or 1 into _traceBufferArr; it is only read and toggled under _spinLock.
        /// </summary>
        private int _currentBuff = 0;


        /// <summary>
        /// Keeps FlushInternal single-entry, so the daemon and an explicit Flush never drain and
        /// clear the same list together.
        /// </summary>
        private readonly OverlapBarrier _flushBarrier = new OverlapBarrier();
        private SpinLock _spinLock = new SpinLock( false );
        /// <summary>
        /// 1 means buffered, and Flush then does nothing; StartListening clears it so the daemon's
        /// Flush calls take effect.
        /// </summary>
        private int _bufferedModeEnabled = 1;


        public NTraceListener( FileStream file, string appname )
            : base( file )
        {
            _appname = appname;

            _traceBufferArr[ 0 ] = _b1;
            _traceBufferArr[ 1 ] = _b2;

            // Set last so that both buffers exist before anyone can lock on it.
            _lock = _traceBufferArr.SyncRoot;
        }

        #region TraceListener implementation
        /// <summary>
        /// Reports false, so the trace framework serializes calls into this listener.
        /// </summary>
        public override bool IsThreadSafe => false;


        /// <summary>
        /// Support log file rotation
        /// Redirects trace listener to new file and returns current file
        /// New file is open only if _writer is [TextWriter] otherwise (in case _writer is [FileStream]) no action
        /// </summary>
        /// <param name="file">new log file</param>
        /// <returns> current log file </returns>
        public FileStream Redirect( FileStream file )
        {
            Assert.ArgumentNotNull( file, "file" );

            // The old writer is kept so its stream can be returned; it is not closed here, and the
            // caller owns the returned stream.
            TextWriter prev = Writer;
            Writer = new StreamWriter( file );
            // Joining the current thread acts as a 1 ms sleep.
            Thread.CurrentThread.Join( 1 ); // give a chance to post all buffered messages into FileStream

            return ( (prev as StreamWriter).BaseStream ) as FileStream;
        }

        /// <summary>
        /// Describes current buffering mode for TraceListener class
        ///     false - TraceListener immediately save the trace message passed to the listener with its Write() method
        ///     true  - TraceListener accumulates trace message before saving them on the disk (this mode provides good performance)
        /// </summary>
        public bool BufferedTrace
        {
            get => _bufferedModeEnabled == 1 ? true : false;
            set => Interlocked.Exchange( ref _bufferedModeEnabled, ( value == true ) ? 1 : 0 );
        }

        public Severity Severity
        {
            get => _severity; 
            set => _severity = value; 
        }

        public override void Flush()
        {
            // Spins for at most 50 ms while another thread holds the barrier; if the barrier stays
            // busy, this call writes nothing.
            if( _bufferedModeEnabled == 0 ) // Flush method can work only if BufferedMode is not used
            {
                // Run protected code to collaborate with DeamonThread
                SpinWait.SpinUntil( () => _flushBarrier.RunProtect( FlushInternal ), 50 ); // try 50 msec
            }
        }

        /// <summary>
        /// There can only one thread inside (ensured by protecting barrier _flushBarrier)
        /// 
        /// </summary>
        private void FlushInternal()
        {
            List<TraceMessage> curBuffForFlush = null;

            bool lock_taken = false;
            try
            {
                _spinLock.Enter( ref lock_taken );

                // Swap under the lock: new messages go to the other list from here on, so the
                // detached list can be written without locking.
                curBuffForFlush = _traceBufferArr[ _currentBuff ];
                _currentBuff = 1 ^ _currentBuff;
            }
            finally
            {
                if( lock_taken ) _spinLock.Exit( true );
            }
            
            if( curBuffForFlush != null && curBuffForFlush.Count > 0 )
            {
                try
                {
                    foreach( var item in curBuffForFlush )
                        WriteLineInternal( item );
                }
                finally
                {
                    // Cleared in finally, so a failing write drops the batch instead of writing it
                    // again on the next flush.
                    curBuffForFlush.Clear();
                    base.Flush();
                }
            }
        }

        internal int BufferSize
        {
            get
            {
                int size = 0;
                bool lock_taken = false;
                try
                {
                    _spinLock.Enter( ref lock_taken );

                    // Counts only the list now taking writes, not one being drained.
                    size = _traceBufferArr[ _currentBuff ].Count;
                }
                finally
                {
                    if( lock_taken ) _spinLock.Exit( true );
                }

                return size;
            }
        }

        public void StartListening()
        {
            // Only the first of several concurrent calls creates the daemon; later calls do
            // nothing until StopListening resets the flag.
            if( Interlocked.CompareExchange( ref _daemonEnebled, 1, 0 ) == 0 )
            {
                _logDaemon = new Thread( new ThreadStart( PostTraceMessages ) );
                _logDaemon.IsBackground = true;
                _logDaemon.Name = "NTraceLogDaemon";
                // Cleared before the daemon starts so its first Flush runs.
                Interlocked.Exchange( ref _bufferedModeEnabled, 0 );

                // Written on the caller's thread before the daemon starts, so the header comes
                // before any flushed message.
                WriteHeader();

                _logDaemon.Start();
            }
        }

        public void StopListening()
        {
            // Only the caller that moves the flag from 1 to 0 stops the daemon, so a second Stop
            // or a Close after Stop does nothing.
            if( Interlocked.CompareExchange( ref _daemonEnebled, 0, 1 ) == 1 )
            {
                try
                {
                    Thread daemon = _logDaemon;
                    _logDaemon = null;
                    
                    // Wakes the daemon out of its 1 second Join, so it can see that the flag is
                    // cleared and exit.
                    daemon.Interrupt();
                    // daemon can wails (in code) no more that a second, because methon Flush() can not act more that a second (see Flush() for details)
                    if( !daemon.Join( 100 ) ) // try to wait 100 msec
                    {
                        // in worst case, if in thread looks stucked we waiting that it complite its job (or despair) rudely
                        daemon.Interrupt();
                        if( !daemon.Join( 100 ) ) // try to wait 100 msec
                            daemon.Abort(); // wow 
                    }

                    // Final drain after the daemon is gone, so messages queued since its last pass
                    // reach the file.
                    Flush();
                }
                catch( Exception ) { }
            }
        }

        public bool IncludeDebugTraceL1
        {
            get => _debugTraceL1; 
            set => _debugTraceL1 = value;
        }

        public override void Write( string message )
        {
            base.Write( message );
        }

        public override void WriteLine( string message )
        {
            base.WriteLine( message );
        }

        public override void Write( string message, string category )
        {
            Debug.Assert( category != null, "Category" );
            // Compared by reference: only the NTraceCat field itself counts, not an equal string
            // built elsewhere.
            if( object.ReferenceEquals( category, NTraceCat ) )
            {
                // Category is passed to the base unchanged here, unlike the WriteLine overload,
                // which drops it.
                base.Write( message, category );
            }
            else if( this.IncludeDebugTraceL1 && !string.IsNullOrEmpty( category ) && category.StartsWith( "TL_1" ) )
            {
                base.Write( message, FormatCategory( category ) );
            }
        }

        public override void WriteLine( string message, string category )
        {
            Debug.Assert( category != null, "Category" );
            if( object.ReferenceEquals( category, NTraceCat ) )
            {
                base.WriteLine( message );
            }
            else if( this.IncludeDebugTraceL1 && !string.IsNullOrEmpty( category ) && category.StartsWith( "TL_1" ) )
            {
                // FormatCategory removes the first 5 characters: "TL_1:Net" becomes "... [0042]
                // Net".
                base.WriteLine( message, FormatCategory( category ) );
            }
        }

        public override void Close()
        {
            StopListening();
            base.Close();
        }
        #endregion

        private void WriteHeader()
        {
            string header = string.Format( "Starting log. Severity threshold: {0}, Application: {1} {2}, NET Version: {3}",
                                           _severity.ToString(),
                                           _appname,
                                           Assembly.GetExecutingAssembly().GetName().Version.ToString(),
                                           Environment.Version.ToString() );

            // Thread id modulo 10000, left-padded to 4 digits: 42 gives "0042", 123456 gives
            // "3456".
            string tid = Convert.ToString( Thread.CurrentThread.ManagedThreadId % 10000 );
            while( tid.Length < 4 ) tid = "0" + tid;


            WriteLine( "" );
            WriteLine( "--------------------" );
            WriteLine( _creationTime.ToString( "yyyy-MM-dd HH:mm:ss.fff" ) + " [" + tid + "] " + header, NTraceCat );
        }

        private string FormatCategory( string cat )
        {
            string tid = Convert.ToString( Thread.CurrentThread.ManagedThreadId % 10000 );
            while( tid.Length < 4 ) tid = "0" + tid;

            // The category must be at least 5 characters long or Substring throws; callers check
            // for the "TL_1" prefix first.
            return ( DateTime.Now.ToString( "yyyy-MM-dd HH:mm:ss.fff" ) +
                     " [" +
                     tid +
                     "] " +
                     cat.Substring( 5 ) );
        }

        
        #region Implement trace message posting to destination
        private void PostTraceMessages()
        {
            try
            {
                // Loops until StopListening clears the flag; each pass flushes and then waits up
                // to 1 second.
                while( _daemonEnebled != 0 )
                {
                    try
                    {
                        Flush(); // post all accumulated trace message
                    }
                    catch( Exception ) { continue; } // cannot do anything at this point

                    // check that loop can be finished?
                    if( _daemonEnebled == 0 )
                        break; // cannot use return inside block with try statement

                    // Interruptible wait; StopListening's Interrupt ends it with
                    // ThreadInterruptedException, which ends the loop.
                    Thread.CurrentThread.Join( 1000 ); // wait not more that a second
                }
            }
            catch( ThreadInterruptedException ) { } 
            catch( ThreadAbortException ) { } // nothing to do - exit
        }

        /// <summary>
        /// Only queues the message; nothing reaches the file until a Flush swaps buffers.
        /// </summary>
        internal void Write( TraceMessage msg )
        {
            bool lock_taken = false;
            try
            {
                _spinLock.Enter( ref lock_taken );

                _traceBufferArr[ _currentBuff ].Add( msg );
            }
            finally
            {
                if( lock_taken ) _spinLock.Exit( true );
            }
        }

        private void WriteLineInternal( TraceMessage msg )
        {
            // Lower severity numbers rank higher: a message is written when its value does not
            // exceed the threshold.
            if( _severity.AsInt() >= msg.Severity.AsInt() )
            {
                WriteLine( msg.FormatTrace(), NTraceCat );
            }
        }
        #endregion
    }

    internal static class SeverityExt
    {
        internal static int AsInt( this Severity self )
        {
            return (int)self;
        }
    }

    internal static class IntSeverityExt
    {
        internal static bool IsValidSeverity( this int self )
        {
            // Valid values lie in the range Always..Verbose inclusive, which assumes those two are
            // the lowest and highest members.
            return ( self >= SeverityExt.AsInt( Severity.Always ) &&
                     self <= SeverityExt.AsInt( Severity.Verbose ) );
        }
    }
}
