using System;
using Microsoft.Win32;

namespace Cyleno.Virt.Extensions.HyperV.Modules
{
    /// <summary>
    /// Singleton class that reads module registry settings.
    /// </summary>
    internal sealed class Settings
    {
        /// <summary>
        /// Lazy creation reads the registry once per process. Later registry changes take effect
        /// only after a restart.
        /// </summary>
        private static readonly Lazy<Settings> m_lazy = new Lazy<Settings>(() => new Settings());
        private int m_cpuSchedulingSampleInterval;
        private int m_csvSampleInterval;
        private int m_vmCpuSampleInterval;
        private int m_vmNetSampleInterval;
        private int m_vmStorSampleInterval;

        public static Settings Instance { get { return m_lazy.Value; } }

        /// <summary>
        /// Gets CPU sampling rate in milliseconds
        /// </summary>
        public int CPUSchedulingSampleInterval { get { return m_cpuSchedulingSampleInterval; } }

        /// <summary>
        /// Gets Cluster Shared Volume performance sampling rate in milliseconds
        /// </summary>
        public int CSVSampleInterval { get { return m_csvSampleInterval; } }

        /// <summary>
        /// Gets Virtual Machine CPU performance sampling rate in milliseconds
        /// </summary>
        public int VMCPUSampleInterval { get { return m_vmCpuSampleInterval; } }

        /// <summary>
        /// Gets Virtual Machine network performance sampling rate in milliseconds
        /// </summary>
        public int VMNetSampleInterval { get { return m_vmNetSampleInterval; } }

        /// <summary>
        /// Gets Virtual Machine storage performance sampling rate in milliseconds
        /// </summary>
        public int VMStorageSampleInterval { get { return m_vmStorSampleInterval; } }

        private Settings()
        {
            m_cpuSchedulingSampleInterval = initSettings("CPUDispatchSampleRate", 50000);
            m_csvSampleInterval = initSettings("CSVSampleRate", 60000);
            m_vmCpuSampleInterval = initSettings("VMCPUSampleRate", 70000);
            m_vmNetSampleInterval = initSettings("VMNetSampleRate", 75000);
            m_vmStorSampleInterval = initSettings("VMDiskSampleRate", 83000);
        }

        private int initSettings(string regValue, int defaultValue)
        {
            // The 90000 starting value is always replaced, either by a valid registry value or by
            // the default.
            int retInterval = 90000;
            object val = null;

            try
            {
                val = Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Cyleno\\Management Pack",
                    regValue, null);
            }
            catch 
            {
            }

            if (val == null)
            {
                retInterval = defaultValue;
            }
            else
            {
                int newInt = 0;

                try
                {
                    // Only a DWORD value unboxes to int. Other registry types fail the cast, leave
                    // newInt at 0, and fall back to the default.
                    newInt = ((int)val) ;
                }
                catch
                {
                }

                // Valid values are whole seconds from 5 to 299. For example, 45 becomes 45000 ms.
                if ((newInt >= 5) && (newInt < 300))
                {
                    retInterval = newInt * 1000;
                }
                else
                {
                    retInterval = defaultValue;
                }
            }

            return retInterval;
        }
    }
}
