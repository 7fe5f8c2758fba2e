/*
 * Serves as the RemoteCertificateValidationCallback for one host and records what it saw. The
 * constructor seeds every text field with an empty string and loads chain-check options from the
 * registry; IsValid, called by SslStream during the handshake, hands the decision to a fresh
 * EndpointSslHandshakeValidator and stores the verdict and certificate details in fields. Readers
 * such as CertificateValidator take the read-only properties after the handshake, so the values
 * mean something only once IsValid has run, which Checked reports.
 */
using System;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Cyleno.EMS.Common.Logging;
using Cyleno.EMS.Common.Utils;
using Microsoft.Win32;

namespace Cyleno.EMS.Core.Certificate
{
    public sealed class CertificateValidatorCallback
    {
        public static readonly Tid TID =
            new Tid(typeof(CertificateValidatorCallback), "CERT");

        const string CertificateChainCheckOptions = "CertificateChainCheckOptions";

        /// <summary>
        /// Keeps the enum's zero value when no registry setting is found; passed to
        /// DefaultCertificateChainChecker to choose which chain problems to tolerate.
        /// </summary>
        private ChainCheckOptions m_chainCheckOptions;
        private string m_trustedThumbprint;

        private string m_hostName;
        private int m_port;

        private string m_thumbprint;
        private bool m_trusted;
        private bool m_revoked;
        private bool m_checked;

        private string m_version;
        private string m_subject;
        private string m_issuer;
        private string m_serialNum;
        private string m_validFrom;
        private string m_validTo;
        private string m_algorithm;


        public string HostName
        {
            get { return m_hostName; }
        }

        public int Port
        {
            get { return m_port; }
        }

        public string Thumbprint
        {
            get { return m_thumbprint; }
        }

        public bool Trusted
        {
            get { return m_trusted; }
        }

        public bool Revoked
        {
            get { return m_revoked; }
        }

        public bool Checked
        {
            get { return m_checked; }
        }

        public string Version
        {
            get { return m_version; }
        }

        public string Subject
        {
            get { return m_subject; }
        }
        
        public string Issuer
        {
            get { return m_issuer; }
        }

        public string SerialNumber
        {
            get { return m_serialNum; }
        }

        public string ValidFrom
        {
            get { return m_validFrom; }
        }

        public string ValidTo
        {
            get { return m_validTo; }
        }

        public string Algorithm
        {
            get { return m_algorithm; }
        }


        public CertificateValidatorCallback(string hostName, int port, string trustedThumbprint)
        {
            m_hostName = hostName;
            m_port = port;
            m_trustedThumbprint = trustedThumbprint;
            m_trusted = false;
            m_revoked = false;
            m_checked = false;

            m_version = string.Empty;
            m_subject = string.Empty;
            m_issuer = string.Empty;
            m_serialNum = string.Empty;
            m_validFrom = string.Empty;
            m_validTo = string.Empty;
            m_algorithm = string.Empty;
            m_thumbprint = string.Empty;

            try
            {
                var regPath = Branding.Instance.RegPath;
                RegistryKey key = Registry.LocalMachine.OpenSubKey(regPath);
                if (key != null)
                {
                    object optionsValue = key.GetValue(CertificateChainCheckOptions);
                    if (optionsValue is int)
                    {
                        int numOptionsValue = (int)optionsValue;
                        // The stored DWORD is cast straight to the flags enum with no range check,
                        // so any bit combination is taken as is; non-integer values are ignored.
                        m_chainCheckOptions = (ChainCheckOptions)numOptionsValue;
                        NTrace.post(NTrace.SEVERITY_RELEASE, TID,
                            "Setting certificate chain check options value to " + numOptionsValue);
                    }
                }
            }
            catch (Exception ex)
            {
                NTrace.Error(TID,
                    StringExt.ConcatNewLine("Unexpected error occurs while read configuration. Error details:", ex));
            }
        }

        public bool IsValid(object sender, X509Certificate certificate, X509Chain chain,
            SslPolicyErrors sslPolicyErrors)
        {
            // A new validator per call means ChainStatus from an earlier handshake cannot carry
            // over.
            var validator = new EndpointSslHandshakeValidator(m_chainCheckOptions, m_trustedThumbprint);
            var isValid = validator.CertificateValidationCallback(sender, certificate,
                                                                  chain, sslPolicyErrors);
            // Revoked comes from the chain checker's status, not from sslPolicyErrors, so it is
            // true only when the chain check reported Revoked and the options did not waive it.
            var revoked = validator.ChainStatus.HasFlag(X509ChainStatusFlags.Revoked);
            // GetCertHashString yields the SHA-1 hash as uppercase hex;
            // EndpointSslHandshakeValidator compares thumbprints ignoring case.
            var thumbprint = certificate.GetCertHashString();
            var x509cert2 = new X509Certificate2(certificate);

            m_thumbprint = thumbprint;
            m_trusted = isValid;
            m_revoked = revoked;
            m_checked = true;

            m_version = x509cert2.Version.ToString();
            m_subject = x509cert2.Subject;
            m_issuer = x509cert2.Issuer;
            m_serialNum = x509cert2.SerialNumber;
            // Dates are converted with DateTime.ToString, so the text depends on the current
            // culture and shows the local time that X509Certificate2 reports.
            m_validFrom = x509cert2.NotBefore.ToString();
            m_validTo = x509cert2.NotAfter.ToString();
            m_algorithm = x509cert2.SignatureAlgorithm.FriendlyName;

            // The same value goes back to SslStream and into Trusted, so a false result both fails
            // the handshake and marks the certificate untrusted.
            return isValid;
        }
    }
}
