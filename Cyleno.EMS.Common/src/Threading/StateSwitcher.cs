using System;
using System.Threading;


namespace Cyleno.EMS.Common.Threading
{
    /// <summary>
    /// Guards a state change with a "pending" marker, so only one caller runs the transition action
    /// at a time.
    /// </summary>
    public sealed class StateSwitcher
    {
        /// <summary>
        /// The caller should choose a value that is never a real state; otherwise the pending
        /// marker can't be told apart from a real state.
        /// </summary>
        public int STATE_SWITCH_PENDING = -1;

        public StateSwitcher( int initilaState, int switchPendingFlag )
        {
            _stateFlag = initilaState;
            STATE_SWITCH_PENDING = switchPendingFlag;
        }

        public int Switch( Action action, int newState, int prevState )
        {
            int result = 0;     
            int state = 0;

            // Succeeds only if the state is still prevState; the pending marker blocks other
            // switchers until the action ends.
            if( ( state = Interlocked.CompareExchange( ref _stateFlag, STATE_SWITCH_PENDING, prevState ) ) == prevState )
            {
                try
                {
                    action();
                    result = newState;
                    Interlocked.Exchange( ref _stateFlag, newState );
                }
                catch( Exception )
                {
                    // On failure the previous state is restored and the exception is rethrown.
                    Interlocked.Exchange( ref _stateFlag, prevState );
                    throw;
                }
            }
            else // somebody else is making switch right now, or something was going wrong and state corrupted
            {
                // The returned current state may be STATE_SWITCH_PENDING, meaning another switch
                // is still in progress.
                result = state;
            }

            return result;
        }

        /// <summary>
        /// Inernaly within switcher exception make restore state (in contrast with previous Switch)
        /// By name of state represents that current state (prevState) has some delay restriction. 
        /// If update is succesefull (disabled delay) [newState] is set. If update was failed - [ifErrorWhat].
        /// </summary>
        public int Switch( Action action, int newState, int prevState, int ifErrorWhatState )
        {
            int result = 0;
            int state = 0;

            if( ( state = Interlocked.CompareExchange( ref _stateFlag, STATE_SWITCH_PENDING, prevState ) ) == prevState )
            {
                try
                {
                    action();
                    result = newState;
                    Interlocked.Exchange( ref _stateFlag, newState );
                }
                catch( Exception )
                {
                    // On failure the state becomes ifErrorWhatState rather than prevState.
                    Interlocked.Exchange( ref _stateFlag, ifErrorWhatState );
                    throw;
                }
            }
            else // somebody else is making switch right now, or something was going wrong and state corrupted
            {
                result = state;
            }

            return result;
        }


        public int CurrentState { get => _stateFlag; }

        private int _stateFlag;
    }
}
