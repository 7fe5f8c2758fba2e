/*
 * State contracts: each IState carries a ContextState value and a Periodically flag and runs
 * through Invoke. IInvokeContext invokes a given state with an object.
 */
using System;


using ixtaNex.State.StateMMode;

namespace ixtaNex.State.StateAbstraction
{
    public interface IInvokeContext
    {
        void ContextInvoke(IState state, Object contextObject);
    }
    public interface IState
    {
        ContextState State
        {
            get;
            set;
        }

        bool Periodically
        {
            get;
            set;
        }
        void Invoke(Object obj);
    }
}
