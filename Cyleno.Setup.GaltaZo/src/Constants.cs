/*
 * Holds the names and numbers the setup shares: service, group, action and property names for the
 * installer, licence edition names, and the keys used by the wizard. Values kept under the
 * Properties keys go through the wizard's property handler, and values under the Settings keys go
 * through its settings handler. For example, the dialog engine reads VicServiceUser from the
 * property handler, and it writes CollectorState to the settings handler and tests SameVicAccount
 * there. LicenseCheckStatus gives integer codes for the outcome of a licence check.
 */
namespace Cyleno.Setup.GaltaZo
{
    #region Public enumerations

    /// <summary>
    /// Backed by int, so each member casts to and from the number shown, with 0 meaning no error.
    /// </summary>
    public enum LicenseCheckStatus
        : int
    {
        NoError = 0,
        Expired = 1,
        Invalid = 2
    }

    #endregion

    public static class GaltaZoConstants
    {
        #region Constants

        internal const string VeServiceName = "CylenoVE";
        internal const string CollectorService = "LandaRia";
        /// <summary>
        /// The dialog engine passes this same text as a literal when it adds the collector account
        /// to a group, so the two must be changed together.
        /// </summary>
        internal const string VeGroupName = "Cyleno Virtualization Extensions Users";
        internal const string AccountEnumerationAction = "VmAEnumUserAccounts";
        internal const string AccountEnumerationProperty = "VES_SERVICE_USER";
        internal const string LicenseSection = "Cyleno Management Pack";

        /// <summary>
        /// This is an installer action together with the property it sets. The dialog engine runs
        /// the action in the Hyper-V package handle, reads the property back, and treats "1" as
        /// enabled targets found.
        /// </summary>
        internal const string COSMonitoringCheckAction = "VmACheckTargetsWithCOSEnabled64";
        internal const string COSMonitoringCheckResultProperty = "VM_COS_ENABLED_TARGETS_FOUND";

        internal const int MajorVersion = 9;
        internal const int MinorVersion = 1;

        #endregion

        internal static class LicEdition
        {
            internal const string Enterprise = "Enterprise";
            internal const string EnterprisePlus = "Enterprise Plus";
        }

        internal static class Properties
        {
            internal const string EmServiceUser = "EmServiceUser";
            internal const string EmServicePwd = "EmServicePwd";

            internal const string VicServiceUser = "VicServiceUser";
            internal const string VicServicePassword = "VicServicePassword";

            internal const string EmLicFile = "EmLicFile";
            internal const string EmLicFileTested = "EmLicFileTested";
            internal const string EmServerPort = "EmServerPort";
            internal const string UiWebSitePort = "UiWebSitePort";

            internal const string UiServer = "UiServer";
            internal const string UiServerPort = "UiServerPort";

            internal const string VicServer = "VicServer";
            internal const string VicServerPort = "VicServerPort";

            internal const string VesResPool = "VesResPool";
        }

        /// <summary>
        /// These keys go into the settings handler, not the property handler. The dialog engine
        /// adds CollectorState as a bool and tests SameVicAccount with CheckBoolObject.
        /// </summary>
        internal static class Settings
        {
            internal const string SameVicAccount = "SameVicAccount";

            internal const string LicInRegistry = "LicInRegistry";

            internal const string LicEdition = "LicEdition";
            internal const string VmWareSockets = "VmWareSockets";
            internal const string HvSockets = "HvSockets";
            internal const string VICAutodeploy = "VICAutodeploy";

            internal const string CollectorState = "CollectorState";
        }
    }
}
