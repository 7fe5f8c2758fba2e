namespace Cyleno.Psves
{
    /// <summary>
    /// The results of an operation.
    /// </summary>
    public enum VMwareServerConnectionStatus : uint
    {
        /// <summary>
        ///     The operation completed successfully.
        /// </summary>
        OperationSuccess = 0,

        /// <summary>
        ///     Communication to the VMware server failed because of an unknown fault.
        /// </summary>
        ErrorUnknownFault = 1,

        /// <summary>
        ///     This version of the VMware server is not supported.  Cyleno requires a newer version be available.
        /// </summary>
        ErrorUnsupportedVersion = 2,

        /// <summary>
        ///     Communication to the VMware server failed because of an operation timeout.
        /// </summary>
        ErrorOperationTimeout = 3,

        /// <summary>
        ///     Communication to the VMware server failed because of a communication error.
        /// </summary>
        ErrorCommunicationFaultMask = 0x1000000,

        /// <summary>
        ///     The VMware server rejected the login because the credential is invalid.
        /// </summary>
        ErrorVIserverInvalidLogin = 0x2000002,

        /// <summary>
        ///     The VMware server rejected the login because the credential does not have complete or necessary permissions.
        /// </summary>
        ErrorVIserverNoPermission = 0x2000003,

        /// <summary>
        ///     A fault occurred in the VMware server.  Check the VMware server's logs for diagnostic information.
        /// </summary>
        ErrorVIserverRuntimeFault = 0x2000004,
    }
}
