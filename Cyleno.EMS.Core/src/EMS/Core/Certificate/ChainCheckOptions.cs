using System;

namespace Cyleno.EMS.Core.Certificate
{
    /// <summary>
    /// Defines a set of options that control certificate validation rules.
    /// </summary>
    [Flags]
    public enum ChainCheckOptions
    {
        /// <summary>
        /// There are no additional validation rules.
        /// </summary>
        None = 0,

        /// <summary>
        /// The revocation of the chain is ignored.
        /// </summary>
        SkipRevocation = 0x01,

        /// <summary>
        /// Only the end certificate revocation is included in the revocation check.
        /// </summary>
        /// <remarks>
        /// CA revocation, and the rest of the chain, is ignored.
        /// </remarks>
        SkipPartialChain = 0x02,

        /// <summary>
        /// The revocation check uses only the cached revocation lists, and does not
        /// attempt to download a revocation list.
        /// </summary>
        SkipOfflineRevocation = 0x04,

        /// <summary>
        /// The <see cref="System.Security.Cryptography.X509Certificates.X509ChainStatusFlags.RevocationStatusUnknown"/> flag
        /// is ignored.
        /// </summary>
        /// <remarks>
        /// The chain can be reported as trusted even if some certificates in the chain could not be checked for revocation.
        /// </remarks>
        SkipRevocationStatusUnknown = 0x08,
        /// <summary>
        /// Offline revocation and unknown revocation status are both ignored.
        /// </summary>
        SkipAllErrors = SkipOfflineRevocation | SkipRevocationStatusUnknown,
    }
}
