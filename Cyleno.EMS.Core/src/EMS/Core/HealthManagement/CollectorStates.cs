/*
 * A two-state machine that tracks whether a collector can be reached. Each state handles an
 * incoming Alert by its kind. An alert of the opposite kind calls FireEvent and gives the automat
 * the other state, built around that same alert. An alert of the current kind only replaces the
 * stored alert, so repeats raise nothing: STILLALIVE, STILLALIVE, UNREACHABLE seen in the healthy
 * state fires once, on the third alert. Any other kind throws ArgumentException.
 */
using System;

namespace Cyleno.EMS.Core.HealthManagement
{
    public sealed class CollectorHealthyState : StateBase, IAutomatState
    {
        public CollectorHealthyState(IAutomat automat, Alert alert)
            : base(automat, alert)
        {
        }

        #region IAutomatState implementation

        public void ProcessAlert(Alert alert)
        {
            switch(alert.Kind)
            {
                #region COLLECTOR_UNREACHABLE
                // FireEvent runs before SetState, and the new unreachable state takes this alert
                // as its stored one.
                case AlertKind.COLLECTOR_UNREACHABLE:
                    alert.FireEvent();
                    this.Automat.SetState(new CollectorUnreachableState(this.Automat, alert));
                    break;
                #endregion

                #region COLLECTOR_STILLALIVE
                case AlertKind.COLLECTOR_STILLALIVE:
                    // The collector is still reachable, so the newer alert is kept and no event is
                    // raised.
                    this.Alert = alert;
                    break;
                #endregion

                #region default
                // Alerts from any other domain are rejected, so the automat must route only
                // collector kinds to these states.
                default:
                    throw new ArgumentException("alert");
                #endregion
            }
        }
        #endregion
    }

    public sealed class CollectorUnreachableState : StateBase, IAutomatState
    {
        public CollectorUnreachableState(IAutomat automat, Alert alert)
            : base(automat, alert)
        {
        }

        #region IAutomatState implementation

        public void ProcessAlert(Alert alert)
        {
            switch(alert.Kind)
            {
                #region COLLECTOR_STILLALIVE
                case AlertKind.COLLECTOR_STILLALIVE:
                    alert.FireEvent();
                    this.Automat.SetState(new CollectorHealthyState(this.Automat, alert));
                    break;
                #endregion

                #region COLLECTOR_UNREACHABLE
                case AlertKind.COLLECTOR_UNREACHABLE:
                    this.Alert = alert;
                    break;
                #endregion

                #region default
                default:
                    throw new ArgumentException("alert");
                #endregion
            }
        }
        #endregion
    }
}
