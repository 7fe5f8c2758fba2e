/*
 * Looks up the assembly's localized strings by name from the embedded Resources resource set, with
 * one property per string. Each property fetches its string on every read, using the current
 * Culture. A null Culture makes ResourceManager use the thread's current UI culture.
 */
using System.Globalization;
using System.Resources;

namespace Cyleno.ZentaRia.VMware.CollectorManagement
{
	/// <summary>
	/// The strings of Resources.resx.
	/// </summary>
	internal static class Resources
	{
		/// <summary>
		/// The base name must match the embedded resource name, or each lookup throws
		/// MissingManifestResourceException.
		/// </summary>
		private static readonly ResourceManager ResourceManager = new ResourceManager("Cyleno.ZentaRia.VMware.CollectorManagement.Resources", typeof(Resources).Assembly);

		internal static CultureInfo Culture { get; set; }

		/// <summary>
		/// Returns null for a name that the resource set lacks, so a mistyped key yields null
		/// rather than an error.
		/// </summary>
		private static string Get(string name) { return ResourceManager.GetString(name, Culture); }

		internal static string FeatureNotLicensed { get { return Get("FeatureNotLicensed"); } }
		internal static string ErrorManagementServerConnectServerNotRunning { get { return Get("ErrorManagementServerConnectServerNotRunning"); } }
		internal static string ErrorManagementServerConnectUnauthorizedAccess { get { return Get("ErrorManagementServerConnectUnauthorizedAccess"); } }
		internal static string ErrorManagementServerConnectUnknownError { get { return Get("ErrorManagementServerConnectUnknownError"); } }
		/// <summary>
		/// The key literals, not the property names, decide the lookup. Changing a literal needs a
		/// matching entry in the resource file.
		/// </summary>
		internal static string ErrorSheduleInstallerTaskCannotModifyInstallerObject { get { return Get("ErrorSheduleInstallerTaskCannotModifyInstallerObject"); } }
		internal static string ErrorSheduleInstallerTaskInstallerObjectNotFound { get { return Get("ErrorSheduleInstallerTaskInstallerObjectNotFound"); } }
		internal static string ErrorStartInstallerTaskInstallerObjectNotFound { get { return Get("ErrorStartInstallerTaskInstallerObjectNotFound"); } }
		internal static string ErrorStartInstallerTaskCannotModifyInstallerObject { get { return Get("ErrorStartInstallerTaskCannotModifyInstallerObject"); } }
		internal static string ErrorStartInstallerTaskParam0Install { get { return Get("ErrorStartInstallerTaskParam0Install"); } }
		internal static string ErrorStartInstallerTaskParam0Uninstall { get { return Get("ErrorStartInstallerTaskParam0Uninstall"); } }
		internal static string ErrorStartInstallerTaskParam1Success { get { return Get("ErrorStartInstallerTaskParam1Success"); } }
		internal static string ErrorStartInstallerTaskParam1Error { get { return Get("ErrorStartInstallerTaskParam1Error"); } }
		internal static string ErrorDeployInstallerWorkflowZentaRiaServerObjectNotFound { get { return Get("ErrorDeployInstallerWorkflowZentaRiaServerObjectNotFound"); } }
		internal static string ErrorDeployInstallerWorkflowCommitDiscoveryFailed { get { return Get("ErrorDeployInstallerWorkflowCommitDiscoveryFailed"); } }
		internal static string InstallerExeNotZeroCode { get { return Get("InstallerExeNotZeroCode"); } }
		internal static string RunAsProfileNotValid { get { return Get("RunAsProfileNotValid"); } }
		internal static string ZentaRiaServerNotFound { get { return Get("ZentaRiaServerNotFound"); } }
	}
}
