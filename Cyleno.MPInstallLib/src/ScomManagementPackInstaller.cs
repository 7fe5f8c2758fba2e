/*
 * Opens a connection to a management group through one management server, either with the current
 * identity or with a given user name and password, and creates installation scopes over that
 * connection. Every scope receives the same ManagementGroup instance, and Dispose releases it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security;
using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;

namespace Cyleno.MPInstallLib
{
    public class ScomManagementPackInstaller : IDisposable
    {
        Microsoft.EnterpriseManagement.ManagementGroup _managementGroup;

        public ScomManagementPackInstaller(string managementServerName)
        {
            // A null, empty or blank server name is rejected before any connection is attempted.
            if (string.IsNullOrWhiteSpace(managementServerName))
            {
                throw new ArgumentException("managementServerName");
            }

            var managementGroupConnection = new ManagementGroupConnectionSettings(managementServerName);
            _managementGroup = new ManagementGroup(managementGroupConnection);
        }

        public ScomManagementPackInstaller(string managementServerName, string username, SecureString password)
        {
            if (string.IsNullOrWhiteSpace(managementServerName))
            {
                throw new ArgumentException("managementServerName");
            }

            var managementGroupConnection = new ManagementGroupConnectionSettings(managementServerName)
            {
                UserName = username,
                Password = password
            };

            _managementGroup = new ManagementGroup(managementGroupConnection);

        }

        public ManagementPackInstallationScope CreateInstallScope(IList<string> filePathList)
        {
            if (filePathList == null)
            {
                throw new ArgumentNullException("filePathList");
            }
            // Paths are compared ignoring case, so "A.xml" and "a.XML" count as the same path and
            // the list is rejected.
            if (filePathList.Distinct(StringComparer.OrdinalIgnoreCase).Count() != filePathList.Count)
            {
                throw new ArgumentException("filePathList");
            }

            // Files are loaded in list order; the scope reorders them only during Verify.
            var mpInstallationScope = new ManagementPackInstallationScope(_managementGroup);

            try
            {
                for (int i = 0; i < filePathList.Count; ++i)
                {
                    mpInstallationScope.CreateMp(filePathList[i]);
                }
                return mpInstallationScope;
            }
            catch(Exception exc)
            {
                // If any file fails to load, the scope and the packs already loaded into it are
                // disposed before rethrowing, so the caller gets either a complete scope or none.
                Trace.WriteLine(exc);
                mpInstallationScope.Dispose();
                throw;
            }
        }

        #region IDisposable Members
        public void Dispose()
        {
            // The field is cleared before disposing, so a second call finds null and does nothing.
            var managementGroup = _managementGroup;
            _managementGroup = null;
            if (managementGroup != null)
            {
                managementGroup.Dispose();
            }
        }
        #endregion
    }    
}
