/*
 * Keeps the last state for each host id and invokes a new state only when its State differs from
 * the stored one or the stored one is periodic, passing it the front end and the host.
 */
using System.Collections.Generic;
using ixtaNex.FrontEnds;
using ixtaNex.State.StateAbstraction;

namespace ixtaNex.State.StateMMode
{
    public class HostsMModeContext : IInvokeContext
    {
        const string TID = "HCT";
        private Dictionary<string, IState> _state = new Dictionary<string, IState>();
        private BaseFE _fe;

        public HostsMModeContext(BaseFE fe)
        {
            _fe = fe;
        }

        public void ContextInvoke(IState state, object contextObject)
        {
            if (state == null)
            {
                NTrace.post(NTrace.Level.High, TID, "StateProcess: State is null.");
                return;
            }

            IState tempState;

            //EsxServer
            var key = (contextObject != null)
                          ? ((TopologyNode)contextObject).Id
                          : "";

            // Example: OutMMode twice for one host sends one exit event, since the first Invoke
            // left Periodically false; InMMode twice sends two. A null node or an empty id is
            // skipped.
            if (string.IsNullOrEmpty(key)
                || (_state.TryGetValue(key, out tempState)
                    && tempState != null
                    && tempState.State == state.State
                    && !tempState.Periodically))
            {
                NTrace.post(NTrace.Level.High, TID, "StateProcess: State not changed.");
                return;
            }

            _state[key] = state;
            _state[key].Invoke(new List<object> { _fe, contextObject });
        }
    }
}
