/*
 * Decides whether a server certificate presented during a TLS handshake is accepted. It passes
 * when the platform reports no SSL policy errors and the IChainChecker returns NoError; otherwise,
 * unless the chain check reported revocation, it can still pass by matching a configured
 * thumbprint. ChainStatus keeps the last chain verdict for callers to read after the callback, and
 * the two virtual methods let subclasses change either rule.
 */
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Cyleno.EMS.Common.Logging;

namespace Cyleno.EMS.Core.Certificate
{
    public class EndpointSslHandshakeValidator
    {
        public static readonly Tid TID =
            new Tid(typeof(CertificateValidatorCallback), "CERT");

        protected readonly string Thumbprint;
        protected IChainChecker ChainChecker;

        public X509ChainStatusFlags ChainStatus { get; protected set; }

        public EndpointSslHandshakeValidator(IChainChecker chainChecker, string thumbprint)
        {
            ChainChecker = chainChecker;
            Thumbprint = thumbprint;
            ChainStatus = X509ChainStatusFlags.NoError;
        }

        public EndpointSslHandshakeValidator(ChainCheckOptions chainOption, string thumbprint) :
            this(new DefaultCertificateChainChecker(chainOption), thumbprint)
        { }

        public bool CertificateValidationCallback(object sender, X509Certificate certificate,
            X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            NTrace.post(NTrace.SEVERITY_RELEASE, TID, "Validating remote endpoint ssl certificate.");
            NTrace.post(NTrace.SEVERITY_RELEASE, TID, GetCertificateSummaryInfo(chain, sslPolicyErrors));
            if (sslPolicyErrors.HasFlag(SslPolicyErrors.RemoteCertificateNotAvailable))
            {
                NTrace.post(NTrace.SEVERITY_RELEASE, TID, "Remote certificate is not available.");
            }

            var remoteCertificate = new X509Certificate2(certificate);

            NTrace.post(NTrace.SEVERITY_RELEASE, TID, "Certificate thumbprint:" + remoteCertificate.Thumbprint);

            // ChainStatus is set before the decision so callers can read it even when the
            // certificate is rejected.
            ChainStatus = ChainChecker.Verify(remoteCertificate);

            var validCertificate = IsValidCertificate(certificate, chain, sslPolicyErrors, ChainStatus);

            // A revoked certificate is never accepted through the thumbprint. Example:
            // RemoteCertificateChainErrors with chain status NoError and a matching expected
            // thumbprint is accepted; the same case with status Revoked is rejected.
            var acceptWithThumbprint = !validCertificate &&
                                        !ChainStatus.HasFlag(X509ChainStatusFlags.Revoked);
            if (acceptWithThumbprint)
            {
                validCertificate = MatchThumbprint(remoteCertificate.Thumbprint);
            }

            var issuer = remoteCertificate.IssuerName.Name;
            if (validCertificate)
            {
                NTrace.post(NTrace.SEVERITY_RELEASE, TID, acceptWithThumbprint
                    ? $"Remote certificate {issuer} validation completed successfully using thumbprint."
                    : $"Remote certificate {issuer} validation completed successfully.");
            }
            else
            {
                NTrace.post(NTrace.SEVERITY_RELEASE, TID, $"Remote certificate {issuer} did not pass validation.");
            }

            return validCertificate;
        }

        /// <summary>
        /// The base rule ignores the certificate and chain and requires sslPolicyErrors to be None
        /// and chainStatus to be NoError.
        /// </summary>
        protected virtual bool IsValidCertificate(X509Certificate certificate, X509Chain chain,
            SslPolicyErrors sslPolicyErrors, X509ChainStatusFlags chainStatus)
        {
            return sslPolicyErrors == SslPolicyErrors.None && chainStatus == X509ChainStatusFlags.NoError;
        }

        protected virtual bool MatchThumbprint(string thumbprint)
        {
            // With no expected thumbprint configured the fallback always fails.
            if (string.IsNullOrWhiteSpace(Thumbprint))
            {
                return false;
            }
            NTrace.post(NTrace.SEVERITY_RELEASE, TID, "Expected thumbprint:" + Thumbprint);
            // Ordinal, case-insensitive comparison, so lowercase and uppercase hex match; spaces
            // or separators are not stripped.
            return Thumbprint.Equals(thumbprint, System.StringComparison.OrdinalIgnoreCase);
        }

        private string GetCertificateSummaryInfo(X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            var builder = new StringBuilder();
            builder.AppendLine("Certificate summary information:");
            builder.Append("  Certificate errors      :").AppendLine(sslPolicyErrors.ToString());
            builder.AppendLine("  Certificate chain errors:");
            // Entries whose StatusInformation is null are left out; the rest are appended with no
            // line breaks between them.
            foreach (var chainStatus in chain.ChainStatus)
            {
                if (chainStatus.StatusInformation != null)
                {
                    builder.AppendFormat("    {0} ({1})", chainStatus.Status, chainStatus.StatusInformation.Trim());
                }
            }
            return builder.ToString();
        }
    }
}
