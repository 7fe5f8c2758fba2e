// Stand-in for the licence engine, a native COM library (type library "EvreVel") that does not
// exist here: the interfaces that the enterprise manager (030) calls, and a licence manager that
// refuses every licence. Nothing can be opened, so no licence passes the product's checks.
using System.Runtime.InteropServices;

namespace EvreVel
{
    public enum CheckStatus
    {
        CS_OK = 0,
        CS_WARNING = 1,
        CS_EXPIRED = 2
    }

    public interface CheckResult
    {
        CheckStatus Status { get; }
        string Message { get; }
    }

    public interface CylenoLicense
    {
        bool FindProperty(string name, out object value);
        object GetProperty(string name);
        CheckResult CheckVersion(int major, int minor);
        CheckResult CheckExpDate();
        CheckResult CheckSuppExpDate();
    }

    public interface CylenoLicenseStore
    {
        CylenoLicense GetLicenseForProduct(string productName);
    }

    public interface ICylenoLicenseManager
    {
        CylenoLicenseStore OpenFromRegistry(bool forCurrentUser, string keyName, string valueName);
        CylenoLicenseStore OpenFromByteStream(byte[] licenseBytes);
        void SaveToRegistry(CylenoLicenseStore store, bool forCurrentUser, string keyName, string valueName);
    }

    /// <summary>
    /// Every call fails as an unregistered COM class does (REGDB_E_CLASSNOTREG).
    /// </summary>
    public class CylenoLicenseManagerClass : ICylenoLicenseManager
    {
        private const int REGDB_E_CLASSNOTREG = unchecked((int)0x80040154);

        public CylenoLicenseStore OpenFromRegistry(bool forCurrentUser, string keyName, string valueName)
        {
            throw Refused();
        }

        public CylenoLicenseStore OpenFromByteStream(byte[] licenseBytes)
        {
            throw Refused();
        }

        public void SaveToRegistry(CylenoLicenseStore store, bool forCurrentUser, string keyName, string valueName)
        {
            throw Refused();
        }

        private static COMException Refused()
        {
            return new COMException("The licence engine is not available.", REGDB_E_CLASSNOTREG);
        }
    }
}
