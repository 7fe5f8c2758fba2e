/*
 * Carries the outcome of one remote certificate check as plain settable values: identity fields,
 * validity period and algorithm as text, plus trust and revocation flags.
 * CertificateValidator.Validate creates one per call and fills it from
 * CertificateValidatorCallback after the TLS handshake, or sets only IsTrusted when checking is
 * switched off.
 */
using Cyleno.EMS.ClientAPI;

namespace Cyleno.EMS.Core.Certificate
{
    [DataContractProvider(typeof(TargetCertificateContract))]
    public class CertificateDataContract : TargetCertificateContract, IContract
    {
        string m_thumbprint;
        string m_serialNumber;
        string m_version;
        string m_subject;
        string m_issuer;
        /// <summary>
        /// Validity dates are held as text made by DateTime.ToString in
        /// CertificateValidatorCallback, so their format follows the current culture of the process
        /// that ran the check; keep that in mind before parsing them.
        /// </summary>
        string m_notBefore;
        string m_notAfter;
        string m_algorithm;
        /// <summary>
        /// Stays false unless set; when the DisableCertificateCheck registry value is 1, this is
        /// the only field the validator sets, and every string field remains null.
        /// </summary>
        bool m_isTrusted;
        bool m_isRevoked;

        public string Thumbprint
        {
            get
            {
                return m_thumbprint;
            }
            set
            {
                m_thumbprint = value;
            }
        }

        public string SerialNumber
        {
            get
            {
                return m_serialNumber;
            }
            set
            {
                m_serialNumber = value;
            }
        }

        public string Version
        {
            get
            {
                return m_version;
            }
            set
            {
                m_version = value;
            }
        }

        public string Subject
        {
            get
            {
                return m_subject;
            }
            set
            {
                m_subject = value;
            }
        }

        public string Issuer
        {
            get
            {
                return m_issuer;
            }
            set
            {
                m_issuer = value;
            }
        }

        public string NotBefore
        {
            get
            {
                return m_notBefore;
            }
            set
            {
                m_notBefore = value;
            }
        }

        public string NotAfter
        {
            get
            {
                return m_notAfter;
            }
            set
            {
                m_notAfter = value;
            }
        }

        public string Algorithm
        {
            get
            {
                return m_algorithm;
            }
            set
            {
                m_algorithm = value;
            }
        }

        public bool IsTrusted
        {
            get
            {
                return m_isTrusted;
            }
            set
            {
                m_isTrusted = value;
            }
        }

        public bool IsRevoked
        {
            get
            {
                return m_isRevoked;
            }
            set
            {
                m_isRevoked = value;
            }
        }
    }
}
