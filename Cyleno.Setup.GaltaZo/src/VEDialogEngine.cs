/*
 * Implements the wizard dialog engine for the virtualization extensions. Initialize builds the
 * dialog processor from eight custom dialogs and a table of predefined pages, and later page and
 * property calls go to that processor and to one shared property handler. The Welcome and
 * PreUpgrade pages get check delegates that require a local SCOM management server to be installed
 * and reachable, and the upgrade check adds warnings. Extension indexes 0, 1 and 2 select the
 * Hyper-V, Backup and VMware pack folders. For VMware, InstallExtension holds back the collector
 * pack and sets a flag so that PostInstallAction imports it afterwards. Initialize must run before
 * any member that uses the parameter or the processor.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Cyleno.Setup.Common.Controls;
using Cyleno.Setup.Common.Foundation;
using Cyleno.Setup.Common.Util;
using Cyleno.Setup.GaltaZo.Dialogs;
using Cyleno.Setup.GaltaZo.Data;
using Cyleno.Setup.GaltaZo.Manager;
using Cyleno.Setup.GaltaZo.Properties;
using Cyleno.Setup.GaltaZo.Sources;
using Path = System.IO.Path;

namespace Cyleno.Setup.GaltaZo
{
    public class VEDialogEngine : IDialogEngine
    {
        /// <summary>
        /// Maps an extension index to its pack subfolder under the SCOM MPs root, and the keys
        /// match the three index constants below. InstallExtension looks up the index it is given,
        /// so an index outside 0 to 2 throws KeyNotFoundException.
        /// </summary>
        private static readonly Dictionary<int, string> MpFolders = new Dictionary<int, string>
                                                        { { 0, "Hyper-V MP" }, { 1, "Backup MP" }, { 2, "VMware MP" } };

        private const int HyperVMpExtensionIndex = 0;
        private const int BackupMpExtensionIndex = 1;
        private const int VmWareMpExtensionIndex = 2;

        // names of several of the imported packages 
        // should be skipped and imported separately later
        // at this time only the collector package should stay out of the general list
        private const string CollectorManagementPackFileName = "Cyleno.Virt.Extensions.VMware.CollectorManagement.mpb";
        /// <summary>
        /// This folder sits under GeneralUtilProvider.RootPath and holds one subfolder for each
        /// MpFolders entry. For example, index 2 resolves to RootPath\SCOM MPs\VMware MP.
        /// </summary>
        private const string MpRootDirectoryName = "SCOM MPs";

        /// <summary>
        /// Created in Initialize and null until then, so GetWizardPagesList and GetDialogList need
        /// Initialize to have run first.
        /// </summary>
        private VmDialogProcessor m_dialogProcessor;
        /// <summary>
        /// One handler is shared by every custom dialog, by GetPropertyValue, by the summary and by
        /// ProcessCollectorAccount. Because of that, values the dialogs store are the ones read
        /// back later.
        /// </summary>
        private readonly VmPropertyHandler m_propertyHandler;
        /// <summary>
        /// Stored by Initialize and read by every check and install step. The bool indexer of
        /// SetupConfiguration, keyed by extension index, decides which checks and imports apply.
        /// </summary>
        private VmDialogEngineParameter m_dialogEngineParam;
        /// <summary>
        /// Set only when InstallExtension handles the VMware index, and never cleared.
        /// PostInstallAction reads it, so that call must come after InstallExtension on the same
        /// instance.
        /// </summary>
        private bool _isVmWareMpGroupImportSelected;

        public VEDialogEngine()
        {
            m_propertyHandler = new VmPropertyHandler();
        }

        public void Initialize(VmDialogEngineParameter dialogEngineParam, int nProductCount)
        {
            // Each custom dialog receives the same parameter and the same handler, so all of them
            // read and write one property store.
            m_dialogEngineParam = dialogEngineParam;
            var customDialogs = new List<ICustomDialog>
                {
                    new LicPathDialog(dialogEngineParam, m_propertyHandler),
                    new MpSelectionDialog(dialogEngineParam, m_propertyHandler),
                    new VICDeployTypeDialog(dialogEngineParam, m_propertyHandler),
                    new ResourcePoolDialog(dialogEngineParam, m_propertyHandler),
                    new PortConfigDialog(dialogEngineParam, m_propertyHandler),
                    new CredDialog(dialogEngineParam, m_propertyHandler),
                    new VICCredDialog(dialogEngineParam, m_propertyHandler),
                    new VESInfoDialog(dialogEngineParam, m_propertyHandler)
                };

            // Pairs integer keys with predefined pages. The map goes unchanged to
            // VmDialogProcessor along with the custom dialog list and the product count.
            var externalDialogs = new Dictionary<int, VmPredefinedDialog>
                                                        { { 0, VmPredefinedDialog.MaintenancePage },
                                                          { 1, VmPredefinedDialog.PreInstallationPage },
                                                          { 2, VmPredefinedDialog.PreUpgradePage },
                                                          { 5, VmPredefinedDialog.WelcomePage },
                                                          { 8,  VmPredefinedDialog.ExitPage },
                                                          { 13, VmPredefinedDialog.ProgressPage },
                                                          { 14, VmPredefinedDialog.CompletePage },
                                                          { 15, VmPredefinedDialog.MaintenanceForwardPage } };

            m_dialogProcessor = new VmDialogProcessor(customDialogs, 16, nProductCount, externalDialogs);
            // Adds CustomSetupEnabled as true to the shared settings each time Initialize runs.
            dialogEngineParam.SettingsHandler.Add("CustomSetupEnabled", true);
        }

        public List<VmWizardPageInfo> GetWizardPagesList()
        {
            return m_dialogProcessor.GetWizardPagesList();
        }

        public List<VmDialog> GetDialogList()
        {
            return m_dialogProcessor.GetDialogList();
        }

        public string GetPropertyValue(string strPropertyAlias)
        {
            return m_propertyHandler.Get(strPropertyAlias);
        }

        public List<object> GetInstallStagePrereqParameter(string strParamName)
        {
            return null;
        }

        public string GetDefaultPath()
        {
            return @"Cyleno\Cyleno Virtualization Extensions for System Center\";
        }

        public bool LaunchCondition()
        {
            return true;
        }

        /// <summary>
        /// Only the Welcome and PreUpgrade pages get a check delegate; every other page gets null.
        /// </summary>
        public ExternalDialogCheckDelegate GetExternalCheckAction(VmPredefinedDialog predefinedDialogID)
        {
            ExternalDialogCheckDelegate result = null;

            switch(predefinedDialogID)
            {
                case VmPredefinedDialog.WelcomePage:
                    result = CheckInstallRequirements;
                    break;
                case VmPredefinedDialog.PreUpgradePage:
                    result = CheckUpgradeRequirements;
                    break;
            }

            return result;
        }

        /// <summary>
        /// Warns only when extension 0 is set and its related product has major version 6. For
        /// example, a related 6.2 warns and a 7.0 does not. The box has only an OK button, so it
        /// informs but never stops the upgrade.
        /// </summary>
        private void CheckMpUpgradeFor6X()
        {
            // the upgrade warning is only needed if hyperv mp's are to be upgraded
            if (m_dialogEngineParam.SetupConfiguration[HyperVMpExtensionIndex])
            {
                var relatedProduct = m_dialogEngineParam.SetupConfiguration.GetRelatedProductVersion(HyperVMpExtensionIndex);
                if (relatedProduct.Major == 6)
                {
                    MessageBox.Show(m_dialogEngineParam.WizardController.MainFormHandle, Resources.IDS_MP_UPGRADE_WARNING,
                                Resources.IDS_MB_CAPTION, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                }
            }
        }

        private void CheckTargetsWithCOSMonitoringEnabled()
        {
            // Skips the check when extension 0 is not set, so no install handle is opened for it.
            if (!m_dialogEngineParam.SetupConfiguration[HyperVMpExtensionIndex]) return;
            const string actionCheck = "VmACheckTargetsWithCOSEnabled64";

            // The using block disposes the Hyper-V install handle even if DoAction or GetProperty
            // throws.
            using (var ves6XSetupHandle = m_dialogEngineParam.PackageHandleProvider.GetInstallHandle(HyperVMpExtensionIndex))
            {
                ves6XSetupHandle.DoAction(actionCheck);
                string checkResult = ves6XSetupHandle.GetProperty(GaltaZoConstants.COSMonitoringCheckResultProperty);
                // A case-insensitive compare with "1" decides the warning. An empty or missing
                // property value gives no warning, and a null value compares as less than "1".
                if (string.Compare(checkResult, "1", System.StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    MessageBox.Show(m_dialogEngineParam.WizardController.MainFormHandle, Resources.COSMonitoringWarning,
                        Resources.IDS_MB_CAPTION, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                }
            }
        }

        /// <summary>
        /// Delegate for the PreUpgrade page. Its result is exactly CheckLocalScom's, and the two
        /// warnings run only after that check passes without ever changing the result.
        /// </summary>
        private bool CheckUpgradeRequirements()
        {
            // 1) check that local scom is present
            // 2) warn on upgrading hyperv mp
            if (CheckLocalScom())
            {
                CheckMpUpgradeFor6X();
                CheckTargetsWithCOSMonitoringEnabled();
                return true;
            }
            return false;
        }

        /// <summary>
        /// During an upgrade only extension 0 decides. Otherwise extension 0, or any extension
        /// whose GetExtensionState reports IsSelected, requires SCOM. For example, a fresh install
        /// with the index-0 flag false but one extension selected still needs the check.
        /// </summary>
        private bool IsSCOMCheckRequired()
        {
            // scom is required if hyper-v or backup mp extension is installed
            // if upgrade happens paying attention on state of rpovided services
            return m_dialogEngineParam.SetupConfiguration.Upgrade
                       ? m_dialogEngineParam.SetupConfiguration[0]
                       : m_dialogEngineParam.SetupConfiguration[0] || IsAnyExtensionSelected();
        }

        /// <summary>
        /// Delegate for the Welcome page. Only on success does it record the index-2 configuration
        /// flag under CollectorState before returning true.
        /// </summary>
        private bool CheckInstallRequirements()
        {
            // just check that local scom is present
            // do not warn on upgrading hyperv mp since the result will be skipping mp installation
            if (CheckLocalScom())
            {
                m_dialogEngineParam.SettingsHandler.Add(GaltaZoConstants.Settings.CollectorState,
                                                        m_dialogEngineParam.SetupConfiguration[2]);
                return true;
            }
            return false;
        }

        private void ShowIEWarning()
        {
            // only show warning if backup mp's are to be installed
            bool isBackupMpInstallation = m_dialogEngineParam.SetupConfiguration[BackupMpExtensionIndex];
            uint ieversion = GeneralUtilProvider.GetIEVersion();
            if (isBackupMpInstallation &&  ieversion >= 11)
            {
                MessageBox.Show(m_dialogEngineParam.WizardController.MainFormHandle, Resources.IDS_IE_WARNING, Resources.IDS_MB_CAPTION, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
        }

        /// <summary>
        /// Returns true at once when no check is needed. Otherwise the server must first be
        /// installed and then be accessible, and either failure shows a Stop box and returns false.
        /// The accessibility check therefore runs only when an installed server is found.
        /// </summary>
        private bool CheckLocalScom()
        {
            if (IsSCOMCheckRequired())
            {
                if (!SCOMManager.IsManagementServerInstalled())
                {
                    MessageBox.Show(m_dialogEngineParam.WizardController.MainFormHandle, Resources.IDS_SCOM_REQUIRED,
                        Resources.IDS_MB_CAPTION, MessageBoxButtons.OK, MessageBoxIcon.Stop);
                    return false;
                }
                if (!SCOMManager.CheckSCOMAccessibility())
                {
                    MessageBox.Show(m_dialogEngineParam.WizardController.MainFormHandle, Resources.IDS_SCOM_ACCESS_ERROR,
                        Resources.IDS_MB_CAPTION, MessageBoxButtons.OK, MessageBoxIcon.Stop);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// ORs IsSelected across extensions 0 to ExtensionsCount minus 1, and returns false when
        /// the count is zero. The || short-circuits, so GetExtensionState is not called again after
        /// the first selected extension.
        /// </summary>
        private bool IsAnyExtensionSelected()
        {
            var result = false;
            for (var i = 0; i < m_dialogEngineParam.SetupConfiguration.ExtensionsCount; ++i)
            {
                result = result || m_dialogEngineParam.SetupConfiguration.GetExtensionState(i).IsSelected;
            }
            return result;
        }

        public void ExecuteUninstall()
        {
            UninstallHelper.ExecuteCylenoUninstaller("Cyleno Virtualization Extensions Uninstaller");
        }

        public List<SummaryInfoItem> GetSummaryInfo()
        {
            // Builds the summary from the engine parameter and the shared property handler, so it
            // shows what the dialogs stored.
            return SummaryInfoProvider.GetSummaryInfo(m_dialogEngineParam, m_propertyHandler);
        }

        public void InstallExtension(ProgressEventFunc progressEvent, int extensionIndex)
        {
            // Indexes 0 and 1 import the whole folder by name. Index 2 builds an explicit file
            // list instead, so that the collector pack can be held back.
            if (extensionIndex != VmWareMpExtensionIndex)
            {
                var manager = new MpImportManager(progressEvent, m_dialogEngineParam,
                                                  MpFolders[extensionIndex]);
                manager.Import();
            }
            /* for vmware extension we will import all except collector separately */
            else
            {
                _isVmWareMpGroupImportSelected = true;

                // EnumerateFiles without a SearchOption lists only files directly in the VMware
                // folder, not those in its subfolders. ToList is used so that RemoveAll can filter
                // the result.
                var packFilesList = Directory.EnumerateFiles(Path.Combine(GeneralUtilProvider.RootPath, MpRootDirectoryName, MpFolders[VmWareMpExtensionIndex])).ToList();
                
                // remove collector package file name from the list, 
                // since we will install collector separately
                packFilesList.RemoveAll(packFile => System.Text.RegularExpressions.Regex.IsMatch(packFile, CollectorManagementPackFileName, System.Text.RegularExpressions.RegexOptions.IgnoreCase));

                var manager = new MpImportManager(progressEvent, m_dialogEngineParam, packFilesList);
                manager.Import();
            }
        }

        public void CompleteAction()
        {
        }

        /// <summary>
        /// Imports only the collector pack, by its full path under the VMware folder, and only if
        /// InstallExtension handled index 2 on this instance. Otherwise it does nothing.
        /// </summary>
        public void PostInstallAction(ProgressEventFunc progressEvent)
        {
            if(_isVmWareMpGroupImportSelected)
            {
                // Install collector management pack if VMWare group is selected for import
                // No flexibility versions only for VMware...
                var packFilesList = new List<string>
                                        {
                                            Path.Combine(GeneralUtilProvider.RootPath, MpRootDirectoryName,
                                                MpFolders[VmWareMpExtensionIndex], CollectorManagementPackFileName)
                                        };
                var manager = new MpImportManager(progressEvent, m_dialogEngineParam, packFilesList);
                manager.Import(); 
            }
        }

        /// <summary>
        /// Only index 0 triggers collector account processing; every other product index is
        /// ignored.
        /// </summary>
        public void ProductInstalledAction(int productIndex)
        {
            // if hyperv mp extension was installed can process collector data
            if (productIndex == HyperVMpExtensionIndex)
                ProcessCollectorAccount();
        }

        /// <summary>
        /// Adds the stored VicServiceUser value to the users group only when extension 0 and index
        /// 2 are both set and CheckBoolObject does not report SameVicAccount as true. The group
        /// text matches GaltaZoConstants.VeGroupName.
        /// </summary>
        private void ProcessCollectorAccount()
        {
            //if hyper-v dll was installed, collector service is requested and separate account is used then add vicService to 
            // Cyleno Virtualization Extensions Users group
            if (m_dialogEngineParam.SetupConfiguration[HyperVMpExtensionIndex] &&
                m_dialogEngineParam.SetupConfiguration[2] &&
                !m_dialogEngineParam.SettingsHandler.CheckBoolObject(GaltaZoConstants.Settings.SameVicAccount))
            {
                // concerning the used account, we need to use full format with the domain name like 'domain\account'
                UserGroupsManager.AddUserToGroup(m_propertyHandler.Get(GaltaZoConstants.Properties.VicServiceUser), "Cyleno Virtualization Extensions Users");
            }
        }

        public string GetHelpUrlForPredefinedDialog(VmPredefinedDialog predefinedDialogID)
        {
            return null;
        }

        public WizardPagePallete GetPagePallete()
        {
            return new WizardPagePallete
                {
                    HeaderBackground = System.Drawing.Color.FromArgb(6, 119, 189), // #0677BD
                    HeaderForeground = System.Drawing.Color.White
                };
        }

        public System.Tuple<string, string> GetThirdPartyLicenseOptions()
        {
            return System.Tuple.Create("VMP", "9.0.0");
        }
    }
}
