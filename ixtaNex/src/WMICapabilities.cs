using Microsoft.Win32;

namespace ixtaNex
{
    internal static class WMICapabilities
    {
        private const string CIMOM_KEY = @"SOFTWARE\Microsoft\WBEM\CIMOM";

        /// <summary>
        /// The WMI service's (CIMOM) settings key; null when WMI is not installed.
        /// </summary>
        public static RegistryKey OpenWmiCIMOMRegKey(bool writable)
        {
            return Registry.LocalMachine.OpenSubKey(CIMOM_KEY, writable);
        }
    }
}
