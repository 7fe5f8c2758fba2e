/*
 * Builds an X.509 chain for a certificate and reduces the chain's status list to a single flag,
 * letting ChainCheckOptions waive selected revocation and partial-chain problems.
 * EndpointSslHandshakeValidator calls Verify once per handshake.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace Cyleno.EMS.Core.Certificate
{
    public class DefaultCertificateChainChecker : IChainChecker
    {
        private readonly ChainCheckOptions _chainOption;

        public DefaultCertificateChainChecker(ChainCheckOptions chainOption)
        {
            _chainOption = chainOption;
        }

        public X509ChainStatusFlags Verify(X509Certificate2 cert)
        {
            // Uses the machine store context and checks revocation online for every certificate in
            // the chain, with a ten-second URL retrieval timeout.
            X509Chain chain = new X509Chain(true)
            {
                ChainPolicy =
                {
                    RevocationFlag = X509RevocationFlag.EntireChain,
                    RevocationMode = X509RevocationMode.Online,
                    UrlRetrievalTimeout = TimeSpan.FromSeconds(10)
                }
            };
            // The boolean returned by Build is ignored; only the statuses below decide the
            // outcome.
            chain.Build(cert);

            foreach (var chainStatus in chain.ChainStatus)
            {
                // Only four statuses are judged here; any other, such as an untrusted root, yields
                // NoError and is left to the SSL policy errors. The first unwaived one wins: for
                // PartialChain then Revoked with SkipPartialChain set, the result is Revoked.
                switch (chainStatus.Status)
                {
                    case X509ChainStatusFlags.Revoked:
                        if (!_chainOption.HasFlag(ChainCheckOptions.SkipRevocation))
                        {
                            return chainStatus.Status;
                        }
                        break;

                    case X509ChainStatusFlags.PartialChain:
                        if (!_chainOption.HasFlag(ChainCheckOptions.SkipPartialChain))
                        {
                            return chainStatus.Status;
                        }
                        break;

                    case X509ChainStatusFlags.OfflineRevocation:
                        if (!_chainOption.HasFlag(ChainCheckOptions.SkipOfflineRevocation))
                        {
                            return chainStatus.Status;
                        }
                        break;

                    case X509ChainStatusFlags.RevocationStatusUnknown:
                        if (!_chainOption.HasFlag(ChainCheckOptions.SkipRevocationStatusUnknown))
                        {
                            return chainStatus.Status;
                        }
                        break;
                }
            }
            return X509ChainStatusFlags.NoError;
        }
    }
}
