/*
 * Two states that track whether a target connection is lost or restored. The lost state moves only
 * on TARGET_CONNECTION_RESTORED and the restored state moves only on TARGET_CONNECTION_LOST. Each
 * move fires the alert once and hands the automat the other state, holding that alert. A repeated
 * report of the current condition overwrites the stored alert silently, and any other kind throws
 * ArgumentException. The lost state is sealed, but the restored state is not.
 */
using System;

namespace Cyleno.EMS.Core.HealthManagement
{
    public sealed class TargetConnectionLostState : StateBase, IAutomatState
    {
        public TargetConnectionLostState(IAutomat automat, Alert alert)
            : base(automat, alert)
        {
        }

        #region IAutomatState implementation

        public void ProcessAlert(Alert alert)
        {
            switch(alert.Kind)
            {
                #region TARGET_CONNECTION_RESTORED
                // This is the only way out of the lost state; the event fires before the restored
                // state replaces this one.
                case AlertKind.TARGET_CONNECTION_RESTORED:
                    alert.FireEvent();
                    this.Automat.SetState(new TargetConnectionRestoredState(this.Automat, alert));
                    break;
                #endregion

                #region TARGET_CONNECTION_LOST
                // Further loss reports while already lost only refresh the stored alert, so
                // flapping duplicates raise no extra events.
                case AlertKind.TARGET_CONNECTION_LOST:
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

    public class TargetConnectionRestoredState : StateBase, IAutomatState
    {
        #region IAutomatState implementation
        public TargetConnectionRestoredState(IAutomat automat, Alert alert)
            : base(automat, alert)
        {
        }


        public void ProcessAlert(Alert alert)
        {
            switch (alert.Kind)
            {
                #region TARGET_CONNECTION_LOST
                // Starting here, the sequence LOST, LOST, RESTORED fires twice: once on the first
                // LOST (into the lost state) and once on RESTORED (back here).
                case AlertKind.TARGET_CONNECTION_LOST:
                    alert.FireEvent();
                    this.Automat.SetState(new TargetConnectionLostState(this.Automat, alert));
                    break;
                #endregion

                #region TARGET_CONNECTION_RESTORED
                case AlertKind.TARGET_CONNECTION_RESTORED:
                    this.Alert = alert;
                    break;
                #endregion

                #region default
                // Unrelated kinds throw instead of being ignored.
                default:
                    throw new ArgumentException("alert");
                    #endregion
            }
        }
        #endregion
    }
}
