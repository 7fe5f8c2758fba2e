/*
 * A license state machine for the LICENSE_STATE_* kinds, with an initial state and normal,
 * sockets-exceeded and expired states. The initial state fires and moves on for each of its three
 * kinds, because it has no same-kind case. Every state here moves to LicenseStateExpired on
 * LICENSE_STATE_EXPIRE. The normal and sockets-exceeded states toggle on each other's kind, and a
 * repeat of the current kind only replaces the stored alert. Unlisted kinds throw
 * ArgumentException.
 */
using System;

namespace Cyleno.EMS.Core.HealthManagement
{
	public class LicenseStateInitial : StateBase, IAutomatState
	{
		public LicenseStateInitial(IAutomat automat, Alert alert)
			: base(automat, alert)
		{ }

		#region IAutomatState implementation

		public void ProcessAlert(Alert alert)
		{
			switch (alert.Kind)
			{
				// Each kind here fires before the first real state is set, so the initial license
				// condition always produces one event.
				case AlertKind.LICENSE_STATE_SOCKETS_EXCEEDED:
					alert.FireEvent();
					this.Automat.SetState(new LicenseStateSocketsExceeded(this.Automat, alert));
					break;

				case AlertKind.LICENSE_STATE_EXPIRE:
					alert.FireEvent();
					this.Automat.SetState(new LicenseStateExpired(this.Automat, alert));
					break;

				case AlertKind.LICENSE_STATE_NORMAL:
					alert.FireEvent();
					this.Automat.SetState(new LicenseStateNormal(this.Automat, alert));
					break;

				default:
					throw new ArgumentException("alert");
			}
		}
		#endregion
	}


	public class LicenseStateNormal : StateBase, IAutomatState
	{
		public LicenseStateNormal(IAutomat automat, Alert alert)
			: base(automat, alert)
		{
		}

		public void ProcessAlert(Alert alert)
		{
			switch (alert.Kind)
			{
				case AlertKind.LICENSE_STATE_SOCKETS_EXCEEDED:
					alert.FireEvent();
					this.Automat.SetState(new LicenseStateSocketsExceeded(this.Automat, alert));
					break;

				// Expiry is reachable from normal directly, firing the alert before the expired
				// state replaces this one.
				case AlertKind.LICENSE_STATE_EXPIRE:
					alert.FireEvent();
					this.Automat.SetState(new LicenseStateExpired(this.Automat, alert));
					break;

				case AlertKind.LICENSE_STATE_NORMAL:
					this.Alert = alert;
					break;

				default:
					throw new ArgumentException("alert");
			}
		}
	}

	public class LicenseStateSocketsExceeded : StateBase, IAutomatState
	{
		public LicenseStateSocketsExceeded(IAutomat automat, Alert alert)
			: base(automat, alert)
		{
		}
		public void ProcessAlert(Alert alert)
		{
			switch (alert.Kind)
			{
				// From the initial state, NORMAL, SOCKETS_EXCEEDED, SOCKETS_EXCEEDED, NORMAL fires
				// three events: the third alert only refreshes the stored alert here.
				case AlertKind.LICENSE_STATE_NORMAL:
					alert.FireEvent();
					this.Automat.SetState(new LicenseStateNormal(this.Automat, alert));
					break;

				case AlertKind.LICENSE_STATE_EXPIRE:
					alert.FireEvent();
					this.Automat.SetState(new LicenseStateExpired(this.Automat, alert));
					break;

				// A repeated exceeded report keeps the state and stores the newer alert.
				case AlertKind.LICENSE_STATE_SOCKETS_EXCEEDED:
					this.Alert = alert;
					break;

				default:
					throw new ArgumentException("alert");
			}
		}
	}
}
