/*
 * Describes a license record as an abstract class rather than an interface: it derives from
 * DataContract, each property is abstract and mapped by attribute to a remote property of the same
 * name, and setters are protected so only the implementing class can fill values. Id alone has no
 * setter. The CPU limits come in two pairs, a licensed count and a used count, one plain and one
 * with the Hyperv prefix.
 */
using System;
using Cyleno.EMS.ClientAPI;

namespace Cyleno.EMS.ClientAPI
{
    [DataContractClass("RALVOVEL_License")]
    public abstract class LicenseDataContract : DataContract, IContract
    {
        [Id("Id")]
        public abstract String Id { get; }

        [Property("Company")]
        public abstract String Company { get; protected set; }

        [Property("Product")]
        public abstract String Product { get; protected set; }

        [Property("Description")]
        public abstract String Description { get; protected set; }

        [Property("Email")]
        public abstract String Email { get; protected set; }

        [Property("ExpirationDate")]
        public abstract DateTime ExpirationDate { get; protected set; }

        [Property("SupExprDate")]
        public abstract DateTime SupExprDate { get; protected set; }

        [Property("FirstName")]
        public abstract String FirstName { get; protected set; }

        [Property("LastName")]
        public abstract String LastName { get; protected set; }

        [Property("Version")]
        public abstract String Version { get; protected set; }

        [Property("LicenseType")]
        public abstract String LicenseType { get; protected set; }

        /// <summary>
        /// Expired, Expiring and SupportExpired are read as stored values; nothing here computes
        /// them from ExpirationDate or SupExprDate.
        /// </summary>
        [Property("Expired")]
        public abstract Boolean Expired { get; protected set; }

        [Property("Expiring")]
        public abstract Boolean Expiring { get; protected set; }

        [Property("SupportExpired")]
        public abstract Boolean SupportExpired { get; protected set; }

        [Property("CpuNumber")]
        public abstract Int32 CpuNumber { get; protected set; }

        [Property("UsedCPUs")]
        public abstract Int32 UsedCPUs { get; protected set; }

        [Property("HypervCpuNumber")]
        public abstract Int32 HypervCpuNumber { get; protected set; }

        [Property("HypervUsedCPUs")]
        public abstract Int32 HypervUsedCPUs { get; protected set; }

        [Property("SupportID")]
        public abstract String SupportID { get; protected set; }

        [Property("Edition")]
        public abstract String Edition { get; protected set; }
    }
}
