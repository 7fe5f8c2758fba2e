
/*
 * Two context states, InMMode and OutMMode, held by IState.State.
 */
using ixtaNex.State.StateAbstraction;

namespace ixtaNex.State.StateMMode
{
    public enum ContextState
    {
        InMMode,
        OutMMode,
    }
}
