/*
 * Keeps a "Modules" folder beside the installer assembly listed in the machine-level PSModulePath
 * variable. Install appends the folder when it is absent, and Uninstall and Rollback both remove
 * it, so a failed install undoes the same edit. Both edits read the variable, split it on
 * semicolons, change the list and write it back. Both find the folder through the lazily cached
 * PsvesModulesPath and InstallationPath properties.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Reflection;

namespace Cyleno.Psves.InstallExt
{
    /// <summary>
    /// RunInstaller(true) marks this class so installer tooling finds and runs it.
    /// </summary>
    [RunInstaller(true)]
    public sealed class PsvesInstaller : Installer
    {
        private const string PSModulePathVarName = "PSModulePath";
        /// <summary>
        /// This is an array because the Split overload with StringSplitOptions takes one; element 0
        /// also serves as the join separator.
        /// </summary>
        private static readonly string[] Semicolon = new[] {";"};
        private string m_installPath;
        private string m_psModulePathPath;

        public PsvesInstaller()
        {
        }

        public override void Install(IDictionary stateSaver)
        {
            Log("PsvesModulesPath =" + PsvesModulesPath);
            AddEnvironmentVariable();
            base.Install(stateSaver);
        }

        public override void Uninstall(IDictionary savedState)
        {
            Log("PsvesModulesPath =" + PsvesModulesPath);
            RemoveEnvironmentVariable();
            base.Uninstall(savedState);
        }

        public override void Rollback(IDictionary savedState)
        {
            Log("PsvesModulesPath =" + PsvesModulesPath);
            RemoveEnvironmentVariable();
            base.Rollback(savedState);
        }

        private void AddEnvironmentVariable()
        {
            var psModulePath = Environment.GetEnvironmentVariable(PSModulePathVarName, EnvironmentVariableTarget.Machine);
            // RemoveEmptyEntries drops empty segments, so any rewrite loses them: "C:\A;;C:\B"
            // comes back as "C:\A;C:\B".
            var pathParts = new List<string>(psModulePath.Split(Semicolon, StringSplitOptions.RemoveEmptyEntries));

            Log("Process environment variable PSModulePath");
            Log("PSModulePath:" + psModulePath);

            // Matching ignores case but not trailing separators, so "C:\Psves\Modules\" does not
            // count as present. With install folder C:\Psves, "C:\A;C:\B" becomes
            // "C:\A;C:\B;C:\Psves\Modules".
            if (!pathParts.Exists(p => PsvesModulesPath.Equals(p, StringComparison.OrdinalIgnoreCase)))
            {
                pathParts.Add(PsvesModulesPath);
                psModulePath = string.Join(Semicolon[0], pathParts.ToArray());
                // The write happens only inside this branch, so the machine value stays untouched
                // when the entry already exists.
                Environment.SetEnvironmentVariable(PSModulePathVarName, psModulePath, EnvironmentVariableTarget.Machine);

                Log("PSModulePath:" + psModulePath);
            }
        }

        private void RemoveEnvironmentVariable()
        {
            var psModulePath = Environment.GetEnvironmentVariable(PSModulePathVarName, EnvironmentVariableTarget.Machine);
            var pathParts = new List<string>(psModulePath.Split(Semicolon, StringSplitOptions.RemoveEmptyEntries));

            Log("Process environment variable PSModulePath");
            Log("PSModulePath:" + psModulePath);

            // FindIndex returns only the first match, so an entry listed twice keeps its later
            // copy.
            var index = pathParts.FindIndex(p => PsvesModulesPath.Equals(p, StringComparison.OrdinalIgnoreCase));

            if (index >= 0)
            {
                pathParts.RemoveAt(index);
                psModulePath = string.Join(Semicolon[0], pathParts.ToArray());
                Environment.SetEnvironmentVariable(PSModulePathVarName, psModulePath, EnvironmentVariableTarget.Machine);

                Log("PSModulePath:" + psModulePath);
            }
        }

        private void Log(string message)
        {
            // The null-conditional skips logging when no Context is set.
            Context?.LogMessage(message);
        }

        private string PsvesModulesPath
        {
            get
            {
                if (this.m_psModulePathPath == null)
                {
                    // The result is cached after the first call, so every later install action
                    // reuses the same folder.
                    this.m_psModulePathPath = Path.Combine(InstallationPath, "Modules");
                }

                return this.m_psModulePathPath;
            }
        }

        private string InstallationPath
        {
            get
            {
                if (this.m_installPath == null)
                {
                    // Location is empty for an assembly loaded from a byte array, which leads to
                    // the exception below.
                    var installerAssembly = typeof(PsvesInstaller).Assembly.Location;
                    if (string.IsNullOrEmpty(installerAssembly))
                    {
                        throw new Exception("Cannot determinate installation path.");
                    }

                    // This is the directory holding the installer assembly, e.g. C:\Psves for
                    // C:\Psves\Installer.dll.
                    this.m_installPath = Path.GetDirectoryName(installerAssembly);
                }

                return m_installPath;
            }
        }
    }
}
