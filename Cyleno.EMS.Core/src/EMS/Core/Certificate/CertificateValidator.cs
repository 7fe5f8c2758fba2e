/*
 * Checks the TLS certificate of a remote host by opening a TCP connection and running a client
 * handshake, then copies what the handshake callback recorded into a CertificateDataContract. The
 * constructor builds one CertificateValidatorCallback and reads a machine-wide registry switch;
 * Validate reuses that callback, so its values reflect the latest handshake. A failed connection
 * surfaces as an exception, while a rejected certificate only yields a contract with IsTrusted
 * false.
 */
using System;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using Cyleno.EMS.Common.Logging;
using Cyleno.EMS.Common.Utils;
using Microsoft.Win32;

namespace Cyleno.EMS.Core.Certificate
{
    internal class CertificateValidator
    {
        public static readonly Tid TID =
            new Tid(typeof(CertificateValidator), "CERT");

        const string CertificateCheckOption = "DisableCertificateCheck";

        string m_hostName;
        int m_port;
        string m_trustedThumbprint;

        CertificateValidatorCallback m_validationCallback;

        bool m_checkEnabled;

        internal CertificateValidator(string hostName, int port, string trustedThumbprint)
        {
            m_hostName = hostName;
            m_port = port;
            m_trustedThumbprint = trustedThumbprint;

            m_validationCallback = new CertificateValidatorCallback(m_hostName, m_port,
                m_trustedThumbprint);

            // Checking stays on unless the DisableCertificateCheck value under the product's HKLM
            // key is a DWORD equal to 1; a missing key, a missing value, a non-integer value or
            // any other number leave it enabled, and read errors are only logged.
            m_checkEnabled = true;
            try
            {
                var regPath = Branding.Instance.RegPath;
                RegistryKey key = Registry.LocalMachine.OpenSubKey(regPath);
                if (key != null)
                {
                    object optionsValue = key.GetValue(CertificateCheckOption);
                    if (optionsValue is int)
                    {
                        int numOptionsValue = (int)optionsValue;
                        if (numOptionsValue == 1)
                        {
                            m_checkEnabled = false;
                        }

                        NTrace.post(NTrace.SEVERITY_RELEASE, TID,
                            "Setting certificate check options value to " + numOptionsValue);
                    }
                }
            }
            catch (Exception ex)
            {
                NTrace.Error(TID,
                    StringExt.ConcatNewLine("Unexpected error occurs while read configuration. Error details:", ex));
            }
        }

        internal CertificateDataContract Validate()
        {
            CertificateDataContract certDataContract = new CertificateDataContract();
            // With checking disabled no connection is made and the certificate is reported as
            // trusted with no details.
            if (!m_checkEnabled)
            {
                certDataContract.IsTrusted = true;
                return certDataContract;
            }

            try
            {
                NTrace.post(NTrace.SEVERITY_RELEASE, TID,
                    "Connecting to the host [" + m_hostName + "] on port [" + m_port + "]");
                // The TcpClient constructor connects synchronously; its SocketException is turned
                // into a plain Exception naming host and port.
                using (var tcpClient = new TcpClient(m_hostName, m_port))
                {
                    NTrace.post(NTrace.SEVERITY_RELEASE, TID,
                        "Connected to the host [" + m_hostName + "] on port [" + m_port + "]");

                    var sslStream = new SslStream(tcpClient.GetStream(), false,
                        new RemoteCertificateValidationCallback(m_validationCallback.IsValid),
                        null);

                    // The handshake invokes m_validationCallback.IsValid, which records the
                    // certificate details; when it returns false the handshake throws
                    // AuthenticationException.
                    sslStream.AuthenticateAsClient(m_hostName);
                }
            }
            catch (SocketException e)
            {
                NTrace.post(NTrace.SEVERITY_RELEASE, TID, e.Message);
                throw new Exception("Cannot connect to \"" + m_hostName + " on port " + m_port + "\"");
            }
            catch (AuthenticationException e)
            {
                // The authentication failure is not rethrown, so the method still returns the
                // recorded details with IsTrusted false; if the handshake failed before any
                // certificate was seen, the fields keep the callback's empty-string defaults.
                NTrace.post(NTrace.SEVERITY_RELEASE, TID, e.Message);
            }

            certDataContract.Thumbprint = m_validationCallback.Thumbprint;
            certDataContract.IsRevoked = m_validationCallback.Revoked;
            certDataContract.IsTrusted = m_validationCallback.Trusted;
            certDataContract.Version = m_validationCallback.Version;
            certDataContract.Subject = m_validationCallback.Subject;
            certDataContract.Issuer = m_validationCallback.Issuer;
            certDataContract.SerialNumber = m_validationCallback.SerialNumber;

            certDataContract.NotBefore = m_validationCallback.ValidFrom;
            certDataContract.NotAfter = m_validationCallback.ValidTo;
            certDataContract.Algorithm = m_validationCallback.Algorithm;

            return certDataContract;
        }
    }
}
