using Cyleno.EMS.Core.Licensing;

namespace Cyleno.EMS.Core
{
    /// <summary>
    /// This interface abstracts license server. Allows to request clients and track usage.
    /// </summary>
    public interface ILicenseMap
    {
        /// <returns>false if the license limit is exceeded</returns>
        bool CreateEntry(ISocketBasedLicensedObject host);
        /// <returns>wether the host exists in our licensing map</returns>
        bool RemoveEntry(ISocketBasedLicensedObject host);
        /// <returns>true if host exist and has current license</returns>
        bool CheckLicenseGranted(ISocketBasedLicensedObject host);
        /// <summary>
        /// Checks whether the installed license has expired.
        /// </summary>
        bool CheckLicenseExpiration();
        /// <summary>
        /// Updates LicenseMap with actual values for socket
        /// </summary>
        /// <param name="host">socket-based object with actual number of sockets</param>
        void UpdateStatus(ISocketBasedLicensedObject host);
        /// <summary>
        /// Marks host license as expired
        /// </summary>
        void RevokeLicense(ISocketBasedLicensedObject host);
    }
}
