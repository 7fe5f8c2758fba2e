/*
 * Runs the System.Configuration.Install installers in the assembly that holds
 * ProductEventLogInstaller to install, uninstall, repair or upgrade the product. Each operation
 * gets an InstallContext that logs to its own file under the install path and carries every
 * parameter stored earlier through AddParameter. Install and Upgrade follow the same path: write
 * the state database location to the registry, install and commit, then migrate the XML state
 * database in place. Uninstall never throws to its caller, while Repair rolls back only after its
 * uninstall step has succeeded.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Configuration.Install;
using System.Reflection;
using System.Xml.Linq;
using System.Text;
using Microsoft.Win32;
using System.Xml.XPath;
using System.Xml;
using System.Linq;
using System.Globalization;
using Cyleno.EMS.Core.Helpers;
using Cyleno.EMS.Core;
using Cyleno.EMS.Core.EventLogProcessing;

namespace Cyleno.EMS.InstallExtension
{
    public sealed class VesInstaller
    {

        const string TID = "INSTL";
        const string NTRACE_APP_NAME = "VEM Installer";
        /// <summary>
        /// Operations manager server whose stub objects are removed during Uninstall.
        /// </summary>
        const string OM_SERVER_NAME = "localhost";

        /// <summary>
        /// Directory of this assembly, used whenever a caller passes a null or empty install path;
        /// empty when no location can be found.
        /// </summary>
        string m_installPath;

        /// <summary>
        /// Keys are upper-cased by AddParameter, so "logName" and "LOGNAME" share one entry and the
        /// last value wins.
        /// </summary>
        Dictionary<string, string> m_setupParameters = new Dictionary<string, string>();

        /// <summary>
        /// The assembly is found through a type, so the installers come from whichever assembly
        /// defines ProductEventLogInstaller.
        /// </summary>
        private readonly Assembly InstallAssembly;

        public VesInstaller()
        {
            InstallAssembly = typeof(ProductEventLogInstaller).Assembly;

            string path = GetType().Assembly.Location;
            // Location can be empty for an assembly loaded without a file, so the CodeBase URI is
            // used instead.
            if (string.IsNullOrEmpty(path))
            {
                string fullAbsoluteUriString = GetType().Assembly.CodeBase;
                if (!string.IsNullOrEmpty(fullAbsoluteUriString))
                {
                    path = new System.Uri(fullAbsoluteUriString).LocalPath;
                }
            }

            m_installPath = string.IsNullOrEmpty(path) ? string.Empty : Path.GetDirectoryName(path);
        }

        public void AddParameter(string name, string value)
        {
            // A null name throws here, and upper-casing follows the current culture.
            m_setupParameters[name.ToUpper()] = value;
        }

        public void Install(string installPath)
        {
            var context = MakeContext(@"Log/install.log", string.IsNullOrEmpty(installPath) ? m_installPath : installPath);

            try
            {
                InstallInternal(context);
                // Migration runs only after the installers have committed; any exception from
                // InstallInternal skips it.
                UpdateDBV7toV8(context, ZentariaDbFileFullPath);
            }
            catch (Exception ex)
            {
                context.LogMessage("Error occurs when install was performed. Details: " + ex.ToString());
                throw;
            }
        }

        public void Uninstall(string installPath)
        {
            try
            {
                using (var installer = CreateAssemblyInstaller(
                           MakeContext(@"Log/uninstall.log", string.IsNullOrEmpty(installPath) ? m_installPath : installPath)))
                {
                    // Starts from an empty state, so nothing saved by an earlier install is handed
                    // to Uninstall.
                    IDictionary savedState = new Hashtable();
                    try
                    {
                        installer.Uninstall(savedState);
                    }
                    catch (Exception ex)
                    {
                        // An ApplicationException skips the stub removal and goes to the outer
                        // catch; any other error is logged and stub removal is still tried.
                        if (ex is ApplicationException)
                        {
                            throw;
                        }

                        installer.Context.LogMessage("Error occurs when Uninstall was performed. Details: " + ex.ToString());
                    }

                    try
                    {
                        OMUtils.RemoveHvStubs(OM_SERVER_NAME);
                    }
                    catch (Exception ex)
                    {
                        installer.Context.LogMessage("Operations manager undiscovery stub objects error. Details: " + ex.ToString());
                    }
                }
            }
            catch (Exception)
            {
                // Every failure ends here, including errors while building the context or
                // disposing the installer, so the caller never sees Uninstall fail.
                return;
            }
        }

        public void Repair(string installPath)
        {
            using (var installer = CreateAssemblyInstaller(
                       MakeContext(@"Log/repair.log", string.IsNullOrEmpty(installPath) ? m_installPath : installPath)))
            {
                IDictionary savedState = new Hashtable();

                // Marks that uninstall finished, so Rollback is called only for a failure in
                // Install or Commit, never for a failure in Uninstall itself.
                bool uninstalled = false;

                try
                {
                    installer.Uninstall(savedState);
                    uninstalled = true;
                    installer.Install(savedState);
                    installer.Commit(savedState);
                }
                catch (Exception ex)
                {
                    if (uninstalled == true)
                    {
                        installer.Rollback(savedState);
                    }

                    installer.Context.LogMessage("Error occurs when Repair was performed. Details: " + ex.ToString());
                    throw;
                }
            }
        }

        public void Upgrading(string installPath)
        {
        }

        /// <summary>
        /// Same as Install apart from the log file name.
        /// </summary>
        public void Upgrade(string installPath)
        {
            var actualInstallPath = string.IsNullOrEmpty(installPath) ? m_installPath : installPath;
            var context = MakeContext(@"Log/upgrade.log", actualInstallPath);

            try
            {
                InstallInternal(context);
                UpdateDBV7toV8(context, ZentariaDbFileFullPath);
            }
            catch (Exception ex)
            {
                context.LogMessage("Error occurs when upgrade was performed. Details: " + ex.ToString());
                throw;
            }
        }

        void InstallInternal(InstallContext context)
        {
            using (var installer = CreateAssemblyInstaller(context))
            {
                System.Collections.IDictionary savedState = new System.Collections.Hashtable();

                try
                {
                    // Runs inside the try, so a registry failure is also logged and followed by
                    // Rollback with an empty state.
                    WriteDbSettingsToRegistry();

                    installer.Install(savedState);
                    installer.Commit(savedState);
                }
                catch (Exception ex)
                {
                    installer.Context.LogMessage("Error occurs when Install was performed. Details: " + ex.ToString());
                    installer.Rollback(savedState);
                    throw;
                }
            }
        }

        AssemblyInstaller CreateAssemblyInstaller(InstallContext context)
        {
            AssemblyInstaller installer = new AssemblyInstaller();
            installer.Assembly = InstallAssembly;
            // With UseNewContext false the installer keeps the context from MakeContext, with its
            // log file and custom parameters.
            installer.UseNewContext = false;
            installer.Context = context;

            return installer;
        }

        InstallContext MakeContext(string logPath, string installPath)
        {
            // For installPath C:\Prod this gives C:\Prod\Log\install.log; a relative install path
            // is resolved against the current directory.
            var fullLogPath = Path.GetFullPath(Path.Combine(installPath, logPath));
            var installProperties = new string[]
            {
                string.Format("/LogFile={0}", fullLogPath),
                string.Format("/InstallPath={0}", installPath),
                string.Format("/LogName={0}", "Cyleno Virtualization Extensions"),
                string.Format("/LogSource={0}", "Cyleno Virtualization Extensions"),
                "/LogToConsole=false"
            };

            // The null first argument means no saved state file; the parameters are parsed from
            // the "/Key=Value" strings above.
            var context = new InstallContext(null, installProperties);

            foreach (var item in m_setupParameters)
            {
                context.LogMessage("Add custom parameter to install context");
                context.LogMessage("Name:" + item.Key);
                context.LogMessage("Value:" + item.Value);
                // Parameters is a case-insensitive StringDictionary, so a custom name such as
                // LOGFILE that matches one of the five keys above makes Add throw.
                context.Parameters.Add(item.Key, item.Value);
            }

            return context;
        }

        /// <summary>The state database the EM reads (Branding), the one the registry is given.</summary>
        private static string ZentariaDbFileFullPath
        {
            get
            {
                return Branding.Instance.GetDefaultDbFileFullPath();
            }
        }
        /// <summary>
        /// Does nothing if the file is missing. Otherwise it parses the database, counts each
        /// change in s_dbTransformations, and rewrites the file only when that count is above zero.
        /// The namespace is taken from the root, so XPath and element lookups match whatever
        /// namespace the file declares.
        /// </summary>
        private static void UpdateDBV7toV8(InstallContext context, string dbFullPath)
        {
            if (!File.Exists(dbFullPath))
            {
                return;
            }

            string dbContent = File.ReadAllText(dbFullPath);

            XDocument xDocument = XDocument.Parse(dbContent);
            XNamespace ns = xDocument.Root.Name.Namespace;
            int s_dbTransformations = 0;
            context.LogMessage("Updating db.");
            XmlNamespaceManager xmlNamespaceManager = new XmlNamespaceManager(new NameTable());
            xmlNamespaceManager.AddNamespace("ns", ns.NamespaceName);
            {
                XElement versionNode = xDocument.XPathSelectElement("//ns:DbSettings/ns:Version", xmlNamespaceManager);
                if (versionNode != null)
                {
                    context.LogMessage("DB found. Version " + versionNode.Value);
                    Version v = new Version(Branding.Instance.ProductVersion.Major, Branding.Instance.ProductVersion.Minor);
                    versionNode.Value = v.ToString();
                    context.LogMessage("New version " + versionNode.Value);
                    s_dbTransformations++;
                }
            }

            // The list is a snapshot because nodes are removed inside the loop, which would
            // otherwise disturb the live Descendants enumeration.
            var collectorSettingNodes = xDocument.Descendants(ns + "CollectorSetting").ToList();
            foreach (var node in collectorSettingNodes)
            {                
                var nameNode = node.Element(ns + "Name");
                var valueNode = node.Element(ns + "Value");                

                // The setting is renamed to HardwareSensors, and a value of "True" in any casing
                // becomes "false"; other values are kept.
                if (nameNode != null && nameNode.Value == "EnableCIMXML")
                {
                    nameNode.Value = "HardwareSensors";
                    if (string.Equals(valueNode.Value, "true", StringComparison.OrdinalIgnoreCase))
                        valueNode.Value = "false";

                    s_dbTransformations++;
                }
                else if (nameNode != null && nameNode.Value == "EnableVMDiscovery" && node.Element(ns + "Level").Value == "Collector")
                {
                    node.Remove();
                    s_dbTransformations++;
                }
                else if ((nameNode != null) && (
                    nameNode.Value == "MonitorCIMforDirectHost" ||
                    nameNode.Value == "VdfCmd" ||
                    nameNode.Value == "VdfInterval" ||
                    nameNode.Value == "PlinkThreads" ||
                    nameNode.Value == "IntervalCount"))
                {
                    node.Remove();
                    s_dbTransformations++;
                }
                else
                {
                    int result;
                    // A CollectionInterval below 900 is raised to 900, so 300 becomes 900, while
                    // 900 and above or a non-numeric value stay as they are.
                    if ((nameNode.Value == "CollectionInterval") && int.TryParse(valueNode.Value, out result))
                    {
                        if (result < 900)
                        {
                            context.LogMessage("UpgradeCollectorCollectionIntervalValue:" + node.ToString());
                            valueNode.Value = (900).ToString(CultureInfo.InvariantCulture);
                            s_dbTransformations++;
                        }
                    }
                }
            }

            //delete host ssh configuration from vemState.db
            var topologyNodeAttributeNodes = xDocument.Descendants(ns + "TopologyNodeAttribute").ToList();
            // Only the three SSH attributes are removed; every other topology attribute is kept.
            foreach (var node in topologyNodeAttributeNodes)
            {
                var nameNode = node.Element(ns + "Name");
                if (nameNode != null)
                {
                    if (nameNode.Value == "SshUser" || nameNode.Value == "SshPasw" || nameNode.Value == "SshPort")
                    {
                        node.Remove();
                        s_dbTransformations++;
                    }
                }
            }

            //save db
            if (s_dbTransformations > 0)
            {
                // Writes indented UTF-8 with a byte order mark; a database that needed no change
                // keeps its original bytes.
                File.WriteAllText(dbFullPath, xDocument.ToString(SaveOptions.None), Encoding.UTF8);
            }
        }

        /// <summary>
        /// Opens the branding registry key for writing and stores the same path that
        /// ZentariaDbFileFullPath returns.
        /// </summary>
        private static void WriteDbSettingsToRegistry()
        {
            var instance = Branding.Instance;
            using (var regKey = Registry.LocalMachine.OpenSubKey(instance.RegPath, true))
            {
                regKey.SetValue("dbFilePath", instance.GetDefaultDbFileFullPath(), RegistryValueKind.String);
            }
        }
    }

}
