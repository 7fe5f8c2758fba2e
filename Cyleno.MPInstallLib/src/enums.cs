using System;

namespace Cyleno.MPInstallLib
{
    // Categories of error, severity of error.
    public enum VerificationResultCategory
    {
        /// <summary>
        /// Values are fixed: lower number means more severe.
        /// </summary>
        Error = 0,  // error
        Warning = 1, // warning
        Info = 2    // information
    }

    /// <summary>
    /// Управляющий коэффициент для сценария установки последовательности ManagementPack
    /// </summary>
    public enum ManagementPackInstallStep
    {
        BeginInstall = 0,
        EndInstall = 1,
        MPImportCompleted = EndInstall
    };

    // description:
    // NONE - checking failed in Exception
    // NOT_INSTALLED - the specified packekage is not installed
    // SAME_VERSION_INSTALED - the specified package is already installed, with the same version
    // GREATER_VERSION_INSTALLED - the specified package with greater version is already installed on the server
    // LESS_VERSION_INSTALLED - the specified package with less version is already installed on server
    public enum InstallMPStatus
    {
        /// <summary>
        /// NONE means the check itself threw, not that nothing was found.
        /// </summary>
        NONE = 0,
        NOT_INSTALLED = 1,
        /// <summary>
        /// Member names keep their existing spelling; renaming them breaks callers that use the
        /// names.
        /// </summary>
        SAME_VERSION_INSTALED = 2,
        GREATER_VERSION_INSTALLED = 3,
        LESS_VERSION_INSTALLED = 4,
    }
}
