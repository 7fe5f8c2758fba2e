/*
 * Reads each licence property from the licence engine on first access and caches it in a backing
 * field, so later reads do not touch the engine. String properties treat a null field as not yet
 * read, and dates and counts use nullable fields. Every read goes through GetLicenseProperty with
 * Find as the lookup, and Find first calls CheckNotDisposed.
 */
using System;
using P = Cyleno.EMS.Core.Licensing.LicenseManager.Constants.LicenseProperties;

namespace Cyleno.EMS.Core.Licensing
{
    /// <summary>
    /// The licence's properties, each read once from the licence engine.
    /// </summary>
    public partial class License
    {
        public string Company { get { return Text(ref m_company, P.Company); } }
        public string ProductName { get { return Text(ref m_product, P.Product); } }
        public string Description { get { return Text(ref m_description, P.Description); } }
        public string Email { get { return Text(ref m_email, P.Email); } }
        public string FirstName { get { return Text(ref m_firstName, P.FirstName); } }
        public string LastName { get { return Text(ref m_lastName, P.LastName); } }
        public string Version { get { return Text(ref m_version, P.Version); } }
        public string LicenseTypeStr { get { return Text(ref m_licenseType, P.LicenseType); } }
        public string LicenseInfo { get { return Text(ref m_licenseInfo, P.LicenseInfo); } }
        public string SupportID { get { return Text(ref m_supportID, P.SupportID); } }
        public string Edition { get { return Text(ref m_edition, P.Edition); } }

        public DateTime ExpirationDate
        {
            // The engine is read only while m_expDate is null; the result is stored there, and the
            // cached value is then unwrapped.
            get { return (m_expDate ?? (m_expDate = GetLicenseProperty<DateTime>(P.ExpirationDate, Find))).Value; }
        }

        public DateTime SupportExpDate
        {
            get { return (m_suprtExpDate ?? (m_suprtExpDate = GetLicenseProperty<DateTime>(P.SupportExpDate, Find))).Value; }
        }

        public int vSphereCpuNumber
        {
            get { return (m_vSphereCpuNumber ?? (m_vSphereCpuNumber = GetLicenseProperty<int>(P.NumberOfvSphereCPUs, Find))).Value; }
        }

        public int HyperVCpuNumber
        {
            get { return (m_HyperVCpuNumber ?? (m_HyperVCpuNumber = GetLicenseProperty<int>(P.NumberOfHyperVCPUs, Find))).Value; }
        }

        private string Text(ref string field, string propertyName)
        {
            // A property whose read yields null is not cached, so it is looked up again on every
            // access.
            return field ?? (field = GetLicenseProperty<string>(propertyName, Find));
        }

        private bool Find<T>(string propertyName, out T value)
        {
            CheckNotDisposed();
            object raw;
            bool found = Lic.FindProperty(propertyName, out raw);
            // A missing property yields default(T), which is null for string and 0 for int. A
            // found value of a different type makes the cast throw.
            value = found ? (T)raw : default(T);
            return found;
        }
    }
}
