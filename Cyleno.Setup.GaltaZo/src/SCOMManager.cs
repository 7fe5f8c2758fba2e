using System;
using Microsoft.EnterpriseManagement;
using Microsoft.Win32;

namespace Cyleno.Setup.GaltaZo
{
    /// <summary>
    /// Detects a supported local management server and whether a management group can be opened on
    /// it.
    /// </summary>
    public class SCOMManager
    {
        static class Constants
        {
            /// <summary>
            /// SCOM registry key path
            /// </summary>
            internal const string SCOMRoot = @"SOFTWARE\Microsoft\Microsoft Operations Manager\3.0\Setup";

            /// <summary>
            /// SCOM registry key containing its' version
            /// </summary>
            internal const string SCOMVersionKey = "ServerVersion";

            /// <summary>
            /// Minimum SCOM version we support
            /// </summary>
            internal const string SCOMMinVersion = "7.2.11719.0";
            
            /// <summary>
            /// Name of the local SCOM host
            /// </summary>
            internal const string SCOMHost = "localhost";
        }

        /// <summary>
        /// Checks if SCOM is installed on this computer
        /// </summary>
        /// <returns>TRUE if SCOM is installed, FALSE otherwise</returns>
        public static bool IsManagementServerInstalled()
        {
            bool isInstalled = false;
            // A missing key means the server is not installed.
            RegistryKey scomRegKey = Registry.LocalMachine.OpenSubKey(Constants.SCOMRoot);
            if (scomRegKey != null)
            {
                // SCOM info can just be removed from registry so we have to 
                // use additional check
                string installedSCOMVersion = scomRegKey.GetValue(Constants.SCOMVersionKey) as string;
                if (installedSCOMVersion != null)
                {
                    // A value that is not a valid version string makes the Version constructor
                    // throw, and the caller gets the exception.
                    Version scomVersion = new Version(installedSCOMVersion);
                    // Versions equal to the minimum count as supported.
                    if (scomVersion.CompareTo(new Version(Constants.SCOMMinVersion)) >= 0)
                    {
                        isInstalled = true;
                    }
                }
                scomRegKey.Close();
            }

            return isInstalled;
        }

        /// <summary>
        /// Checks if SCOM management pack is accessible at localhost
        /// </summary>
        /// <returns>TRUE if SCOM is accessible, FALSE otherwise</returns>
        public static bool CheckSCOMAccessibility()
        {
            bool mpIsAccessible = true;
            ManagementGroup managementGroup = null;
            try
            {
                // Opening the management group is the accessibility test; any exception counts as
                // not accessible, and the group is disposed straight away.
                managementGroup = new ManagementGroup(Constants.SCOMHost);
            }
            catch(Exception)
            {
                mpIsAccessible = false;
            }
            finally
            {
                if (managementGroup != null)
                    managementGroup.Dispose();
            }

            return mpIsAccessible;
        }
    }
}
