using System.Security.Cryptography.X509Certificates;

namespace Cyleno.EMS.Core.Certificate
{
    /// <summary>
    /// This interface can be used to validate X509certificates
    /// </summary>
    public interface IChainChecker
    {
        /// <summary>
        /// Checks certificate and certificate authority revocation by request and policy. 
        /// </summary>
        /// <param name="cert">certificate to check revocation</param>
        /// <returns>
        /// StatusFlags which describes result of revocation check.
        /// </returns>
        X509ChainStatusFlags Verify(X509Certificate2 cert);
    }
}
