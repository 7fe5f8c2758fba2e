/*
 * Reads a product license through a COM license component that is loaded from a DLL placed next to
 * the setup assembly. The constructor activates that component, creates its manager object and
 * opens a license store, either from a file or from a registry key. Each query method then fetches
 * the license for the configured section from the store, checks or reads it, and releases it in a
 * finally block. The activator, the manager and the store stay alive across queries and are
 * released only in Dispose, so every query has to happen before Dispose is called.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

using Cyleno.Setup.Common.Util;

using EvreVel;

namespace Cyleno.Setup.GaltaZo
{
    internal class LicenseManager : IDisposable
    {
        #region Data

        /// <summary>
        /// The two GUID strings are the COM class id and interface id that are passed to the
        /// activator to create the license manager.
        /// </summary>
        private static class Constatns
        {
            internal const string CylenoLicenseAssembly = "CylenoLicense.dll";

            internal const string Clsid = "aa198767-9f5f-4fd1-993c-c4fc098ba1a9";
            internal const string Iid = "9637024e-5028-4a41-8c14-e95b372ca51d";

            internal const string EditionProperty = "Edition";
        }

        private readonly COMComponentActivator m_comActivator;

        private readonly ICylenoLicenseManager m_licenseManager;
        private readonly ICylenoLicenseStore m_licenseStore;
        private readonly string m_licenseSection;

        #endregion

        #region Constructor

        /// <summary>
        /// A null or empty licenseKey selects the file store, and licensePath is then the file
        /// path. Otherwise licensePath and licenseKey locate the license in the registry.
        /// </summary>
        public LicenseManager(string licensePath, string licenseKey, string licenseSection)
        {
            string dllFileName = Path.Combine(GeneralUtilProvider.AssemblyPath, Constatns.CylenoLicenseAssembly);

            m_comActivator = new COMComponentActivator(dllFileName);

            // Because of the 'as' cast, m_licenseManager is null if the created object does not
            // expose ICylenoLicenseManager.
            m_licenseManager = m_comActivator.CreateInstance(new Guid(Constatns.Clsid), new Guid(Constatns.Iid))
                               as ICylenoLicenseManager;

            if (String.IsNullOrEmpty(licenseKey))
            {
                // Open license file.
                m_licenseStore = m_licenseManager.OpenFromFile(licensePath);
            }
            else
            {
                // Open license from registry key.
                m_licenseStore = m_licenseManager.OpenFromRegistry(false, licensePath, licenseKey);
            }

            m_licenseSection = licenseSection;
        }

        #endregion

        #region Checking license

        /// <summary>
        /// The version check runs before the expiry check, so a license that fails both is reported
        /// as Invalid. A COMException also gives Invalid, while any other exception propagates to
        /// the caller.
        /// </summary>
        public LicenseCheckStatus CheckLicense(int majorVersion, int minorVersion)
        {
            LicenseCheckStatus status = LicenseCheckStatus.NoError;

            ICylenoLicense cylenoLicense = null;
            ICheckResult checkResult = null;

            try
            {
                cylenoLicense = m_licenseStore.GetLicenseForProduct(m_licenseSection);

                checkResult = cylenoLicense.CheckVersion(majorVersion, minorVersion);
                if (checkResult.Status != CheckStatus.csSuccess)
                {
                    status = LicenseCheckStatus.Invalid;
                    // Returning here still runs the finally block, which releases both the check
                    // result and the license.
                    return status;
                }

                // The version result must be released now, because checkResult is reassigned next
                // and the finally block only sees the last object.
                ReleaseLicenseObject(checkResult);

                checkResult = cylenoLicense.CheckExpDate();
                if (checkResult.Status != CheckStatus.csSuccess)
                {
                    status = LicenseCheckStatus.Expired;
                    return status;
                }
            }
            catch (COMException)
            {
                status = LicenseCheckStatus.Invalid;
            }
            finally
            {
                ReleaseLicenseObject(checkResult);
                ReleaseLicenseObject(cylenoLicense);
            }

            return status;
        }

        /// <summary>
        /// Returns null when the Edition property is absent or when any exception occurs.
        /// </summary>
        public string GetEdition()
        {
            string edition = null;

            ICylenoLicense cylenoLicense = null;

            try
            {
                object value = 0;

                cylenoLicense = m_licenseStore.GetLicenseForProduct(m_licenseSection);
                if (cylenoLicense.FindProperty(Constatns.EditionProperty, out value))
                {
                    edition = value.ToString();
                }
            }
            catch (Exception)
            {
                //we don't escelate detection problems
            }
            finally
            {
                ReleaseLicenseObject(cylenoLicense);
            }

            return edition;
        }

        /// <summary>
        /// A missing property counts as allowed and returns true. A value of 0 or less, or any
        /// failure such as a value that can't be converted to an int, returns false. For example, 4
        /// gives true and 0 gives false.
        /// </summary>
        public bool CheckSockets(string propertyName)
        {
            bool status = true;

            ICylenoLicense cylenoLicense = null;

            try
            {
                object value = 0;

                cylenoLicense = m_licenseStore.GetLicenseForProduct(m_licenseSection);
                if (cylenoLicense.FindProperty(propertyName, out value))
                {
                    var intValue = Convert.ToInt32(value);
                    if (intValue <= 0)
                    {
                        status = false;
                    }
                }
            }
            catch (Exception)
            {
                status = false;
            }
            finally
            {
                ReleaseLicenseObject(cylenoLicense);
            }

            return status;
        }

        /// <summary>
        /// Returns true with value 0 when the property is absent, so a true result does not mean
        /// the property was found. Returns false only when an exception occurs, and value then
        /// stays 0.
        /// </summary>
        public bool TryGetIntProperty(string propertyName, out int value)
        {
            bool status = true;

            value = 0;

            ICylenoLicense cylenoLicense = null;

            try
            {
                object tempObj = 0;

                cylenoLicense = m_licenseStore.GetLicenseForProduct(m_licenseSection);
                if (cylenoLicense.FindProperty(propertyName, out tempObj))
                {

                    value = Convert.ToInt32(tempObj);
                }
            }
            catch (Exception)
            {
                status = false;
            }
            finally
            {
                ReleaseLicenseObject(cylenoLicense);
            }

            return status;
        }


        #endregion

        #region Helpers

        /// <summary>
        /// Null is skipped so that finally blocks can release objects that were never assigned.
        /// </summary>
        private void ReleaseLicenseObject(object licenseObject)
        {
            if (licenseObject == null)
                return;

            Marshal.ReleaseComObject(licenseObject);
        }

        #endregion

        #region IDisposable implementation

        /// <summary>
        /// The activator is disposed first, then the store and the manager are released. None of
        /// the query methods can be used after this.
        /// </summary>
        public void Dispose()
        {
            if (m_comActivator != null)
                m_comActivator.Dispose();

            ReleaseLicenseObject(m_licenseStore);
            ReleaseLicenseObject(m_licenseManager);
        }

        #endregion
    }
}
