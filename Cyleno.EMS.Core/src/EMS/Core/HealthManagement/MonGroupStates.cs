/*
 * Tracks whether a monitoring group has collectors, using two states that toggle on
 * MONGROUP_NO_COLLECTORS and MONGROUP_HEALTHY. A switch fires the incoming alert and sets the
 * opposite state, built around that alert. A repeat of the current kind silently replaces the
 * stored alert. Any other kind throws ArgumentException.
 */
using System;

namespace Cyleno.EMS.Core.HealthManagement
{
    public class MonGroupHealthyState : StateBase, IAutomatState
    {
        public MonGroupHealthyState(IAutomat automat, Alert alert)
            : base(automat, alert)
        {
        }

        #region IAutomatState implementation

        public void ProcessAlert(Alert alert)
        {
            switch(alert.Kind)
            {
                // Losing all collectors is reported once, and then the no-collector state takes
                // over holding this alert.
                case AlertKind.MONGROUP_NO_COLLECTORS:
                    alert.FireEvent();
                    this.Automat.SetState(new MonGroupNoCollectorState(this.Automat, alert));
                    break;

                // An already healthy group only records the latest healthy alert.
                case AlertKind.MONGROUP_HEALTHY:
                    this.Alert = alert;
                    break;

                default:
                    throw new ArgumentException("alert");
            }
        }
        #endregion
    }

    public class MonGroupNoCollectorState : StateBase, IAutomatState
    {
        public MonGroupNoCollectorState(IAutomat automat, Alert alert)
            : base(automat, alert)
        {
        }

        #region IAutomatState implementation

        public void ProcessAlert(Alert alert)
        {
            switch(alert.Kind)
            {
                // Recovery fires the healthy alert exactly once per transition out of this state.
                case AlertKind.MONGROUP_HEALTHY:
                    alert.FireEvent();
                    this.Automat.SetState(new MonGroupHealthyState(this.Automat, alert));
                    break;

                case AlertKind.MONGROUP_NO_COLLECTORS:
                    this.Alert = alert;
                    break;

                // Foreign alert kinds are an error in either state.
                default:
                    throw new ArgumentException("alert");
            }
        }
        #endregion
    }
}
