using System;
using System.Threading;

namespace Cyleno.EMS.Common.Threading
{
    /// <summary>
    /// Have a instance code section protected from overlapping.
    /// RunProtect - entering code section mutation with syncronization.
    ///     Caller if so described shouldn't care about race condition.
    ///     No prohibitions for making recursive call ( RunProtect from inside RunProtect )
    ///     
    /// EnterProtect/LaveProtect - protection construct intended to provide manual managment of the synchronization
    ///     permission to entering code block mutation. If this code block may have multiplle entry point.
    ///     EnterProtect - ensure exactly one caller will return TRUE, has right to be in critical section.
    ///         Can be prohibited to use (ensured by user) for recursion construct.
    ///     LeaveProtext - caller indicates that it's job is done and other threads
    ///         can get inside mutated section; Inside should be exactly one caller with TRUE state.
    /// </summary>
    public sealed class OverlapBarrier
    {
        public const int FALSE = 0;
        public const int TRUE = 1;

        /// <summary>
        /// Nonrecursively ensure that critical section represented by action will be protected against
        /// overlapping between other threads (through the same instance of a OverlapProtectionGuard)
        /// </summary>
        /// <param name="action"> Protected section of the code </param>
        /// <returns> True for case that action was called and Flase if this protection expired. </returns>
        public bool RunProtect( Action action )
        {
            bool result = false;
            // A second caller, or a recursive call from inside the action, gets false and its
            // action is not run.
            if( Interlocked.CompareExchange( ref _overlapFlag, TRUE, FALSE ) == FALSE )
            {
                try
                {
                    action();
                    // The flag is reset on both paths, so an exception inside the action leaves
                    // the barrier open for the next caller.
                    Interlocked.Exchange( ref _overlapFlag, FALSE );
                    result = true;
                }
                catch( Exception )
                {
                    Interlocked.Exchange( ref _overlapFlag, FALSE );
                    throw;
                }                
            }

            return result;
        }


        public bool EnterProtect()
        {
            return Interlocked.CompareExchange( ref _overlapFlag, TRUE, FALSE ) == FALSE;
        }

        /// <summary>
        /// On success, disposing the scope releases the barrier, which suits a using block.
        /// </summary>
        public bool EnterProtect( out ProtectedScope scope )
        {
            scope = null;

            bool result = ( Interlocked.CompareExchange( ref _overlapFlag, TRUE, FALSE ) == FALSE );
            if( result )
            {
                scope = new ProtectedScope( this );
            }

            return result;
        }


        public void LeaveProtect()
        {
            // The flag is reset whoever calls this, so only the holder of the barrier should call
            // it.
            Interlocked.CompareExchange( ref _overlapFlag, FALSE, TRUE );
        }


        private int _overlapFlag;
    }

    /// <summary>
    /// Releases the barrier once when disposed; disposing again after another thread enters would
    /// release that thread's hold.
    /// </summary>
    public class ProtectedScope : IDisposable
    {
        readonly OverlapBarrier m_overlapBarrier;

        internal ProtectedScope( OverlapBarrier b )
        {
            m_overlapBarrier = b;
        }

        public void Dispose()
        {
            m_overlapBarrier.LeaveProtect();
        }
    }
}
