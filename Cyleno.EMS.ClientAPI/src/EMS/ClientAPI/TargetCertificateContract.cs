/*
 * Certificate details for a target keyed by SerialNumber; the validity dates NotBefore and
 * NotAfter are strings, not DateTime, and every member has a setter, including the key and the
 * IsTrusted and IsRevoked flags.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace Cyleno.EMS.ClientAPI
{
    [DataContractClass("RALVOVEL_TargetCertificate")]
    public interface TargetCertificateContract : IContract
    {
        [Id("SerialNumber")]
        string SerialNumber { get; set; }
        [Property("Version")]
        string Version { get; set; }
        [Property("Subject")]
        string Subject { get; set; }
        [Property("Issuer")]
        string Issuer { get; set; }
        [Property("NotBefore")]
        string NotBefore { get; set; }
        [Property("NotAfter")]
        string NotAfter { get; set; }
        [Property("Thumbprint")]
        string Thumbprint { get; set; }
        [Property("Algorithm")]
        string Algorithm { get; set; }
        [Property("IsTrusted")]
        bool IsTrusted { get; set; }
        [Property("IsRevoked")]
        bool IsRevoked { get; set; }
    }
}
