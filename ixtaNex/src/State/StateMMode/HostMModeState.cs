/*
 * Sends a maintenance-mode event to a front end when invoked. HostsMModeContext builds the
 * argument list, decides when Invoke runs, and reads Periodically to allow or suppress repeats.
 */
using ixtaNex.State.StateAbstraction;
using System.Collections.Generic;
using ixtaNex.FrontEnds;

namespace ixtaNex.State.StateMMode
{
    public class HostMModeState : IState
    {
        public ContextState State { get; set; }
        public bool Periodically { get; set; }

        public HostMModeState(ContextState state)
        {
            Periodically = true;
            State = state;
        }

        public void Invoke(object obj)
        {
            // Expects the list built by HostsMModeContext, with the BaseFE at index 0 and the
            // TopologyNode at index 1; any other shape fails with a cast or index exception.
            var inputList = (List<object>) obj;
            var eventVc = new VirtualCenterEvent {
                hostName = ((TopologyNode)inputList[1]).Name,
                severity = "normal",
                group = "ESXHost"
                };
            
            switch (State)
            {
                case ContextState.InMMode:
                    // True lets the context re-send entry events every time; false after an exit
                    // makes a repeated OutMMode call be skipped.
                    Periodically = true;
                    eventVc.eventId = "SV130";
                    eventVc.eventMsg = "Host " + ((TopologyNode)inputList[1]).Name + " has entered vCenter maintenance mode";
                    break;
                case ContextState.OutMMode:
                    Periodically = false;
                    eventVc.eventId = "SV131";
                    eventVc.eventMsg = "Host " + ((TopologyNode)inputList[1]).Name + " has exited vCenter maintenance mode";
                    break;
            }

            ((BaseFE)inputList[0]).externalEventVC(eventVc);
        }
    }
}
