/*
 * A license state machine for the HV_LICENSE_STATE_* kinds. It starts in an initial state that has
 * no same-kind case, so whichever of NORMAL or SOCKETS_EXCEEDED arrives first always fires and
 * leaves it. No state here constructs the initial state again. After that, the normal and
 * sockets-exceeded states toggle: a change fires the alert and installs the other state, and a
 * repeat only replaces the stored alert. Any other kind throws ArgumentException.
 */
using System;

namespace Cyleno.EMS.Core.HealthManagement
{
	public class HyperVLicenseStateInitial : StateBase, IAutomatState
	{
		public HyperVLicenseStateInitial(IAutomat automat, Alert alert)
			: base(automat, alert)
		{ }

		#region IAutomatState implementation

		public void ProcessAlert(Alert alert)
		{
			switch (alert.Kind)
			{
				// Even the first report fires, so the starting license condition is always
				// announced once.
				case AlertKind.HV_LICENSE_STATE_SOCKETS_EXCEEDED:
					alert.FireEvent();
					this.Automat.SetState(new HyperVLicenseStateSocketsExceeded(this.Automat, alert));
					break;

				case AlertKind.HV_LICENSE_STATE_NORMAL:
					alert.FireEvent();
					this.Automat.SetState(new HyperVLicenseStateNormal(this.Automat, alert));
					break;

				default:
					throw new ArgumentException("alert");
			}
		}
		#endregion
	}


	public class HyperVLicenseStateNormal : StateBase, IAutomatState
	{
		public HyperVLicenseStateNormal(IAutomat automat, Alert alert)
			: base(automat, alert)
		{
		}

		public void ProcessAlert(Alert alert)
		{
			switch (alert.Kind)
			{
				case AlertKind.HV_LICENSE_STATE_SOCKETS_EXCEEDED:
					alert.FireEvent();
					this.Automat.SetState(new HyperVLicenseStateSocketsExceeded(this.Automat, alert));
					break;

				case AlertKind.HV_LICENSE_STATE_NORMAL:
					// A repeated normal report updates the stored alert without another event.
					this.Alert = alert;
					break;

				default:
					throw new ArgumentException("alert");
			}
		}
	}

	public class HyperVLicenseStateSocketsExceeded : StateBase, IAutomatState
	{
		public HyperVLicenseStateSocketsExceeded(IAutomat automat, Alert alert)
			: base(automat, alert)
		{
		}
		public void ProcessAlert(Alert alert)
		{
			switch (alert.Kind)
			{
				// Going back to normal fires once; for example EXCEEDED, EXCEEDED, NORMAL fires on
				// the first and third alerts.
				case AlertKind.HV_LICENSE_STATE_NORMAL:
					alert.FireEvent();
					this.Automat.SetState(new HyperVLicenseStateNormal(this.Automat, alert));
					break;

				case AlertKind.HV_LICENSE_STATE_SOCKETS_EXCEEDED:
					this.Alert = alert;
					break;

				default:
					throw new ArgumentException("alert");
			}
		}
	}
}
