using System;
using Cyleno.EMS.ClientAPI;

namespace Cyleno.EMS.ClientAPI
{
    /// <summary>
    /// A licence record keyed by Id; every property is read-only.
    /// </summary>
    [DataContractClass("RALVOVEL_License")]
    public interface LicenseDataContract : IContract
    {
        [Id("Id")]
        String Id { get; }

        [Property("Company")]
        String Company { get; }

        [Property("Product")]
        String Product { get; }

        [Property("Description")]
        String Description { get; }

        [Property("Email")]
        String Email { get; }

        /// <summary>
        /// ExpirationDate is the licence end, while SupExprDate is the end of support, which
        /// SupportExpired reflects.
        /// </summary>
        [Property("ExpirationDate")]
        DateTime ExpirationDate { get; }

        [Property("SupExprDate")]
        DateTime SupExprDate { get; }

        [Property("FirstName")]
        String FirstName { get; }

        [Property("LastName")]
        String LastName { get; }

        [Property("Version")]
        String Version { get; }

        [Property("LicenseType")]
        String LicenseType { get; }

        [Property("Expired")]
        Boolean Expired { get; }

        [Property("Expiring")]
        Boolean Expiring { get; }

        [Property("SupportExpired")]
        Boolean SupportExpired { get; }

        /// <summary>
        /// The CPU fields come in count and used pairs, one pair for physical hosts and one for
        /// Hyper-V.
        /// </summary>
        [Property("CpuNumber")]
        Int32 CpuNumber { get; }

        [Property("UsedCPUs")]
        Int32 UsedCPUs { get; }

        [Property("HypervCpuNumber")]
        Int32 HypervCpuNumber { get; }

        [Property("HypervUsedCPUs")]
        Int32 HypervUsedCPUs { get; }

        [Property("SupportID")]
        String SupportID { get; }

        [Property("Edition")]
        String Edition { get; }
    }
}
