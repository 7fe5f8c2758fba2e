/*
 * Gets the license for the install, either from a chosen .lic file or from a license already
 * stored in the registry. The constructor runs a bitness-specific MSI action to find out whether a
 * registry license exists, and DialogAction and the Browse button use that to enable Next. On
 * validation a chosen file takes priority over the registry. The chosen license is then analysed:
 * socket checks for VMware and Hyper-V show or hide extensions 2 and 0, and their results and the
 * edition are stored in the settings handler. On upgrade, extra edition and collector checks read
 * those stored settings, so the license analysis must run before them.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Cyleno.Setup.Common.Controls;
using Cyleno.Setup.Common.Foundation;
using Cyleno.Setup.Common.Sources.Foundation;
using Cyleno.Setup.Common.Util;
using Cyleno.Setup.MsiLibrary;
using Cyleno.Setup.GaltaZo.Properties;

namespace Cyleno.Setup.GaltaZo.Dialogs
{
    public partial class LicPathDialog : Form, ICustomDialog
    {
        /// <summary>
        /// Socket property names passed to CheckSockets, and the registry path and value name used
        /// to open the installed license.
        /// </summary>
        private static class Constants
        {
            internal const string LicensePropertyVMWare = "CPU sockets (vSphere)";
            internal const string LicensePropertyHV = "CPU sockets (Hyper-V)";

            internal const string LicenseRegistryPath = @"SOFTWARE\Cyleno\Cyleno Virtualization Extensions for VMware\Manager";
            internal const string LicenseRegistryKey = @"license";
        }

        private readonly VmDialogEngineParameter m_dialogEngineParam;
        private readonly VmPropertyHandler m_propertyHandler;
        /// <summary>
        /// Set once in the constructor from the MSI property; DialogAction uses it to allow Next
        /// without a file.
        /// </summary>
        private readonly bool m_licenseInRegistry;
        /// <summary>
        /// Keyed by extension index, it holds each extension's IsSelected value from the moment it
        /// was hidden, so showing the extension again restores the user's choice.
        /// </summary>
        private Dictionary<int, bool> m_savedExtensionStates;

        public LicPathDialog(VmDialogEngineParameter dialogEngineParam, VmPropertyHandler propertyHandler)
        {
            InitializeComponent();
            m_dialogEngineParam = dialogEngineParam;
            m_propertyHandler = propertyHandler;
            m_savedExtensionStates = new Dictionary<int, bool>();

            // Check if license exists in registry
            VmMsiInstall msiSession = m_dialogEngineParam.PackageHandleProvider.GetInstallHandle(0);
            msiSession.DoAction(GeneralUtilProvider.IsOS64Bit() ? "VmaLicenseCheckRegistry64" : "VmaLicenseCheckRegistry32");
            // The property is compared to "1" ignoring case; any other value, including empty or
            // missing, counts as no registry license.
            if (0 == String.Compare(msiSession.GetProperty("LICENSEISFOUNDONREGISTRY"), "1", true))
            {
                lblLicAlreadyInstalled.Visible = true;
                m_licenseInRegistry = true;
            }
            else
            {
                lblLicAlreadyInstalled.Visible = false;
                m_licenseInRegistry = false;
            }
            msiSession.CloseHandle();
        }

        public WizardPage GetWizardPage()
        {
            return wizardPageLic;
        }

        /// <summary>
        /// Upgrade is not excluded, so the page also appears on upgrades, where
        /// IsDialogPropertiesValid adds its upgrade checks.
        /// </summary>
        public bool IsDialogEnabled()
        {
            // Dialog is enabled only when the VES is about to be installed.
            return !m_dialogEngineParam.SetupConfiguration.Modify && !m_dialogEngineParam.SetupConfiguration.Repair;
        }

        public void DialogAction()
        {
            // For example, with no registry license and an empty path box, Next stays disabled
            // until a file is chosen with Browse.
            m_dialogEngineParam.WizardController.SetNextButtonState(tbLicFilePath.Text.Length > 0 || m_licenseInRegistry);
        }

        public string GetCustomDialog(int nProductIndex)
        {
            string customDialogName = string.Empty;
            if (nProductIndex == 0)
            {
                customDialogName = "VES_License";
            }
            return customDialogName;
        }

        public List<object> GetDialogData()
        {
            return new List<object>();
        }

        public void SetDialogData(List<object> lstData)
        {
            ;
        }

        /// <summary>
        /// The path box is disabled in the designer, so this dialog is the only way to set it.
        /// Cancelling keeps the previous path, and Next is only ever enabled here, never disabled.
        /// </summary>
        private void btnLicBrowse_Click(object sender, EventArgs e)
        {
            // Prepare and issue OpenFileDialog
            OpenFileDialog openFileDlg = new OpenFileDialog { Filter = @"License files (*.lic)|*.lic" };
            DialogResult dlgResult = openFileDlg.ShowDialog();
            if (dlgResult == DialogResult.OK)
            {
                tbLicFilePath.Text = openFileDlg.FileName;
            }

            // Enable Next button if license file was set
            if (tbLicFilePath.Text.Length > 0)
            {
                m_dialogEngineParam.WizardController.SetNextButtonState(true);
            }
        }

        /// <summary>
        /// A file path wins even when a registry license exists. The registry branch reports
        /// success once its sockets and edition have been recorded.
        /// </summary>
        private bool CheckLicenseCorrectness()
        {
            // License in file
            if (tbLicFilePath.Text.Length > 0)
            {
                return ProcessNewLicense();
            }

            // License in registry
            ProcessRegistryLicense();
            return true;
        }

        public bool IsDialogPropertiesValid()
        {
            // The && order matters: the upgrade checks read VmWareSockets and LicEdition, which
            // AnalyzeLicense writes during CheckLicenseCorrectness. They are skipped entirely when
            // the license check fails or the run is not an upgrade.
            return CheckLicenseCorrectness() && (!m_dialogEngineParam.SetupConfiguration.Upgrade || CheckUpgradeConditions());
        }

        private bool CheckUpgradeConditions()
        {
            // If the edition check fails, the collector check and its message are skipped.
            return CheckLicenseEdition() && CheckLicenseForCollector();
        }

        private bool CheckLicenseForCollector()
        {
            // Fails only when SetupConfiguration[2] is set and the analysed license did not report
            // VMware sockets.
            if (m_dialogEngineParam.SetupConfiguration[2] && !m_dialogEngineParam.SettingsHandler.CheckBoolObject("VmWareSockets"))
            {
                MessageBox.Show(m_dialogEngineParam.WizardController.MainFormHandle, Resources.IDS_COLLETOR_UPGRADE_WARNING, Resources.IDS_MB_CAPTION, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            return true;
        }

        private bool CheckLicenseEdition()
        {
            if (m_dialogEngineParam.SetupConfiguration[0] && !IsLicenseEditionValidForUpgrade(GetCurrentLicenseEdition(), m_dialogEngineParam.SettingsHandler.GetString("LicEdition")))
            {
                MessageBox.Show(m_dialogEngineParam.WizardController.MainFormHandle, Resources.IDS_LIC_EDITION_UPGRADE_ERROR, Resources.IDS_MB_CAPTION, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            return true;
        }

        private string GetCurrentLicenseEdition()
        {
            // A related product with major version 6 is treated as "Enterprise Plus" without
            // reading the registry. Any exception from LicenseManager yields an empty edition,
            // which IsLicenseEditionValidForUpgrade accepts.
            int vbrMajorVersion = m_dialogEngineParam.SetupConfiguration.GetRelatedProductVersion(0).Major;
            if (vbrMajorVersion == 6)
                return "Enterprise Plus";

            try
            {
                using (LicenseManager licenseManager = new LicenseManager(Constants.LicenseRegistryPath, Constants.LicenseRegistryKey, "Cyleno Management Pack"))
                {
                    return licenseManager.GetEdition();
                }
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        private bool IsLicenseEditionValidForUpgrade(string currentEdition, string newEdition)
        {
            // For example, current "Enterprise" with new "Standard" gives true, while current
            // "Enterprise Plus" with new "Enterprise" gives false.
            return string.IsNullOrEmpty(currentEdition) || (0 == string.Compare(currentEdition, newEdition, StringComparison.InvariantCultureIgnoreCase))
                || (0 == string.Compare(currentEdition, "Enterprise", StringComparison.InvariantCultureIgnoreCase));
        }

        private bool CheckLicenseInFile(LicenseManager licenseManager)
        {
            bool isLicenseValid = false;
            LicenseCheckStatus status = licenseManager.CheckLicense(9, 1);
            // Expired and Invalid each show an error. Any other status returns false with no
            // message.
            switch (status)
            {
                case LicenseCheckStatus.Expired:
                    MessageBox.Show(m_dialogEngineParam.WizardController.MainFormHandle, Resources.IDS_LIC_EXPIRED, Resources.IDS_MB_CAPTION, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    break;

                case LicenseCheckStatus.Invalid:
                    MessageBox.Show(m_dialogEngineParam.WizardController.MainFormHandle, Resources.IDS_LIC_INVALID, Resources.IDS_MB_CAPTION, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    break;

                case LicenseCheckStatus.NoError:
                    isLicenseValid = true;
                    break;
            }
            return isLicenseValid;
        }

        /// <summary>
        /// Showing acts only on a hidden extension, restoring its saved selection if one exists.
        /// Hiding saves the current selection, then hides and deselects the extension. Because of
        /// this, hiding twice in a row saves false the second time.
        /// </summary>
        private void SetExtensionState(int extensionIndex, bool state)
        {
            IExtensionState extensionState = m_dialogEngineParam.SetupConfiguration.GetExtensionState(extensionIndex);
            if (state)
            {
                if (!extensionState.IsVisible)
                {
                    extensionState.IsVisible = true;

                    bool savedState = false;
                    if (m_savedExtensionStates.TryGetValue(extensionIndex, out savedState))
                    {
                        extensionState.IsSelected = savedState;
                    }
                }
            }
            else
            {
                m_savedExtensionStates[extensionIndex] = extensionState.IsSelected;
                extensionState.IsVisible = false;
                extensionState.IsSelected = false;
            }
        }

        private void CheckVMwareSockets(LicenseManager licenseManager)
        {
            bool vMWareProduct = licenseManager.CheckSockets(Constants.LicensePropertyVMWare);
            m_dialogEngineParam.SettingsHandler.Add("VmWareSockets", vMWareProduct);

            SetExtensionState(2, vMWareProduct);
            if (!m_dialogEngineParam.SetupConfiguration.Upgrade) // For first installations only
            {
                // Product exclusion is changed only on first installations; an upgrade keeps its
                // existing exclusion state.
                m_dialogEngineParam.SetupConfiguration.SetProductExclusionState(2, !vMWareProduct);
            }
        }

        private void CheckHyperVSockets(LicenseManager licenseManager)
        {
            bool hvProduct = licenseManager.CheckSockets(Constants.LicensePropertyHV);
            m_dialogEngineParam.SettingsHandler.Add("HvSockets", hvProduct);

            SetExtensionState(0, hvProduct);
        }

        private void AnalyzeLicense(LicenseManager licenseManager)
        {
            CheckVMwareSockets(licenseManager);
            CheckHyperVSockets(licenseManager);

            // Stored for CheckLicenseEdition, which compares it with the installed edition on
            // upgrade.
            m_dialogEngineParam.SettingsHandler.Add("LicEdition", licenseManager.GetEdition());
        }

        private bool ProcessNewLicense()
        {
            // Check if valid license given
            m_propertyHandler.Add("EmLicFile", tbLicFilePath.Text);
            // EmLicFile and LicInRegistry are written before the check, so they stay set even if
            // the file is rejected. EmLicFileTested is added only after the file passes.
            m_dialogEngineParam.SettingsHandler.Add("LicInRegistry", false);

            try
            {
                using (LicenseManager licenseManager = new LicenseManager(tbLicFilePath.Text, null, "Cyleno Management Pack"))
                {
                    if (CheckLicenseInFile(licenseManager))
                    {
                        m_propertyHandler.Add("EmLicFileTested", tbLicFilePath.Text);
                        AnalyzeLicense(licenseManager);
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception while opening or checking the file shows its message, then the
                // generic invalid-license error, and the method returns false.
                MessageBox.Show(e.Message);
                MessageBox.Show(m_dialogEngineParam.WizardController.MainFormHandle, Resources.IDS_LIC_INVALID, Resources.IDS_MB_CAPTION, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            return false;
        }

        private void ProcessRegistryLicense()
        {
            // Both file properties are cleared so no path from an earlier attempt remains once the
            // registry license is used.
            m_propertyHandler.Add("EmLicFile", string.Empty);
            m_propertyHandler.Add("EmLicFileTested", string.Empty);
            m_dialogEngineParam.SettingsHandler.Add("LicInRegistry", true);

            using (LicenseManager licenseManager = new LicenseManager(Constants.LicenseRegistryPath, Constants.LicenseRegistryKey, "Cyleno Management Pack"))
            {
                AnalyzeLicense(licenseManager);
            }
        }
    }
}
