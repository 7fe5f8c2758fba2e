using System;
using System.IO;
using Microsoft.Win32;

namespace Cyleno.Setup.Common.Util
{
    public static class GeneralUtilProvider
    {
        static GeneralUtilProvider()
        {
            RootPath = AppDomain.CurrentDomain.BaseDirectory;
        }

        /// <summary>
        /// The root folder of the setup media; the host's folder unless the host sets another.
        /// </summary>
        public static string RootPath { get; set; }

        /// <summary>
        /// The folder of the setup's assemblies.
        /// </summary>
        public static string AssemblyPath
        {
            get { return Path.GetDirectoryName(typeof(GeneralUtilProvider).Assembly.Location); }
        }

        public static bool IsOS64Bit()
        {
            return Environment.Is64BitOperatingSystem;
        }

        /// <summary>
        /// The major version of Internet Explorer; 0 when it is not installed.
        /// </summary>
        public static uint GetIEVersion()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Internet Explorer"))
            {
                var version = key == null ? null : (key.GetValue("svcVersion") ?? key.GetValue("Version")) as string;
                uint major;
                return version != null && uint.TryParse(version.Split('.')[0], out major) ? major : 0;
            }
        }
    }
}
