using Cyleno.EMS.Common.Utils;
using VimApi50;

namespace Cyleno.EMS.VMwareMonitor.VMware
{
	/// <summary>
	/// UnknownFault is 0, so an unset value counts as unknown.
	/// </summary>
	internal enum VIServerFault
	{
		UnknownFault = 0,
		InvalidLocale,///  InvalidLocaleFault: when the locale is invalid.
		InvalidLogin, ///  InvalidLoginFault: when any piece of the login credentials is invalid.
		NoPermission, /// NoPermissionFault: when any piece of the login credentials are valid, but the user has no permissions to the requested entity.
		RuntimeFault, /// RuntimeFault: when the operation fails partially.
	};

	/// <summary>
	/// Defines the Common enumeration used for internal system processing.
	/// </summary>
	internal enum ApiVersionLabel
	{
		/// <summary>
		/// OTHER means unsupported. Implicit values make V_25=1, V_4=2, V_5=3 and V_6=4, while V_7
		/// and V_8 equal their major version.
		/// </summary>
		OTHER = 0,
		V_25,
		V_4,
		V_5,
		V_6,
		V_7 = 7,
		V_8 = 8,
	}
}
