/*
 * Looks up the program by display name (ignoring case) in the uninstall lists under HKLM and runs
 * the uninstall command of the first entry that matches and has one. The command is split into a
 * program and arguments and run directly, and the call blocks until that process exits.
 */
using System;
using System.Diagnostics;
using Microsoft.Win32;

namespace Cyleno.Setup.Common.Util
{
    public static class UninstallHelper
    {
        /// <summary>
        /// The native list is searched first, then the list that 64-bit Windows keeps for 32-bit
        /// programs.
        /// </summary>
        private static readonly string[] UninstallKeys =
            { @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall" };

        /// <summary>
        /// Runs the uninstall command of the installed program with this display name and waits
        /// for it; false when no such program is installed.
        /// </summary>
        public static bool ExecuteCylenoUninstaller(string displayName)
        {
            foreach (string keyName in UninstallKeys)
            {
                using (RegistryKey uninstall = Registry.LocalMachine.OpenSubKey(keyName))
                {
                    if (uninstall == null)
                        continue;
                    foreach (string productKey in uninstall.GetSubKeyNames())
                    {
                        using (RegistryKey product = uninstall.OpenSubKey(productKey))
                        {
                            var command = product.GetValue("UninstallString") as string;
                            if (command == null || !displayName.Equals(product.GetValue("DisplayName") as string, StringComparison.OrdinalIgnoreCase))
                                continue;
                            command = command.Trim();
                            // For "a b.exe" in quotes followed by /x, the closing quote is at 8,
                            // so split is 9: the program is a b.exe and the argument /x. For
                            // un.exe /x, split is the space at 6.
                            int split = command.StartsWith("\"") ? command.IndexOf('"', 1) + 1 : command.IndexOf(' ');
                            // With no space, or a quote that never closes (-1 + 1 = 0), the whole
                            // command is the program and it gets no arguments.
                            if (split <= 0)
                                split = command.Length;
                            using (Process process = Process.Start(new ProcessStartInfo(command.Substring(0, split).Trim('"'), command.Substring(split).Trim()) { UseShellExecute = false }))
                                process.WaitForExit();
                            // True after the first match, whatever the exit code; later matching
                            // entries are not run.
                            return true;
                        }
                    }
                }
            }
            return false;
        }
    }
}
