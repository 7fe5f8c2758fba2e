/*
 * Accepts every server certificate. Both the legacy ICertificatePolicy check and the static
 * method, whose signature matches RemoteCertificateValidationCallback, return true without looking
 * at the certificate, the chain, the error code or the policy errors.
 */
using System.Net;

namespace ixtaNex.Collectors
{
    public class TrustAllCertificatePolicy : ICertificatePolicy
    {
        public TrustAllCertificatePolicy() { }

        public bool CheckValidationResult(ServicePoint sp, System.Security.Cryptography.X509Certificates.X509Certificate cert, WebRequest request, int problem)
        {
            return true;
        }

        public static bool ValidateServerCertificate(
              object sender,
              System.Security.Cryptography.X509Certificates.X509Certificate certificate,
              System.Security.Cryptography.X509Certificates.X509Chain chain,
              System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            return true;
        }
    }
}
