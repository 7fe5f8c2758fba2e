using System;
using System.Management.Automation;

namespace Cyleno.Psves
{
    /// <summary>
    /// This class supports psves pipeline context chains which are created when psves cmdlet are used on
    /// remote cyleno server.
    /// </summary>
    internal sealed class PsvesPipelineContextVar : PSVariable, IDisposable
    {
        /// <summary>
        /// A fixed name makes this variable a single instance per session state. It holds the root
        /// pipeline context.
        /// </summary>
        internal const string VariableName = "__@psvespipelinecontextvar";
        private SessionState _sessionState;

        internal PsvesPipelineContextVar(PipelineExecutionContext processingContext, SessionState sessionState)
            :
            base(VariableName, processingContext, ScopedItemOptions.Private)
        {
            this._sessionState = sessionState;
            // The variable is created Private but is then made Public, so commands in the session
            // can still find it by name.
            this.Visibility = SessionStateEntryVisibility.Public;
        }

        internal PipelineExecutionContext ProcessingContext { get { return this.Value as PipelineExecutionContext; } }


        /// <summary>
        /// Defines if ProcessingContext variable exist
        /// </summary>
        /// <param name="sessionState">Current session state</param>
        /// <returns>If ProcessingContext variable exist. Otherwise - false.</returns>
        static internal bool Exist(SessionState sessionState)
        {
            return Get(sessionState) != null;
        }

        /// <summary>
        /// Gets ProcessingContext variable.
        /// </summary>
        /// <param name="sessionState">Current session state</param>
        /// <returns>Returns ProcessingContext variable from current session state.</returns>
        static internal PsvesPipelineContextVar Get(SessionState sessionState)
        {
            // The direct cast throws InvalidCastException if a different variable with this name
            // already exists.
            return (PsvesPipelineContextVar)sessionState.PSVariable.Get(VariableName);
        }

        /// <summary>
        /// Sets ProcessingContext variable.
        /// </summary>
        /// <param name="sessionState">Current session state.</param>
        /// <param name="contextVar">Variable that should be set.</param>
        /// <remarks>This method only sets ProcessingContext variable if it does not exist in sessionState</remarks>
        static internal bool Set(SessionState sessionState, PsvesPipelineContextVar contextVar)
        {
            if (!Exist(sessionState))
            {
                sessionState.PSVariable.Set(contextVar);
                return true;
            }
            return true;
        }

        /// <summary>
        /// Remove ProcessingContext variable.
        /// </summary>
        /// <param name="sessionState">Current session state.</param>
        static internal bool Remove(SessionState sessionState)
        {
            PsvesPipelineContextVar ExistingVar = Get(sessionState);
            PSVariable Var = ExistingVar;

            if (ExistingVar != null)
            {
                sessionState.PSVariable.Remove(Var);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Removes this variable from the session state it was created in. After that, the next
        /// cmdlet starts a new root context.
        /// </summary>
        public void Dispose()
        {
            this._sessionState.PSVariable.Remove(this);
        }
    }
}
