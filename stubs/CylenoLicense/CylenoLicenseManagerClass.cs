// Stand-in for the licence engine's COM class (native CylenoLicense.dll, type library EvreVel).
// COM and the native engine do not exist here, so this class always refuses: every open of a
// licence, from a file, a byte stream or the registry, and every save fails with the COM error "class not registered".
// No licence passes it.
using System.Runtime.InteropServices;

namespace EvreVel
{
    [Guid("aa198767-9f5f-4fd1-993c-c4fc098ba1a9")]
    public class CylenoLicenseManagerClass : ICylenoLicenseManager
    {
        const int REGDB_E_CLASSNOTREG = unchecked((int)0x80040154);

        public CylenoLicenseStore OpenFromRegistry(bool i_ForCurrentUser, string i_KeyName, string i_ValueName)
        {
            throw Refused();
        }

        public CylenoLicenseStore OpenFromFile(string i_FileName)
        {
            throw Refused();
        }

        public CylenoLicenseStore OpenFromByteStream(byte[] i_Bytes)
        {
            throw Refused();
        }

        public void SaveToRegistry(CylenoLicenseStore i_Store, bool i_ForCurrentUser, string i_KeyName, string i_ValueName)
        {
            throw Refused();
        }

        static COMException Refused()
        {
            return new COMException("The licence engine is not available.", REGDB_E_CLASSNOTREG);
        }
    }
}
