/*
 * Collects the Windows account and password that the VMware Collector service runs under, on a
 * single wizard page. The constructor fills the account combo box from the MSI package.
 * IsDialogEnabled decides whether the page shows and, on repair or upgrade, whether the account
 * can be edited. IsDialogPropertiesValid resolves the typed name, writes user and password into
 * the shared property handler, and then runs the engine's check. The browse button and a change of
 * list selection clear the password when they change the account.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Cyleno.Setup.Common.Foundation;
using Cyleno.Setup.Common.Util;
using Cyleno.Setup.MsiLibrary;
using Cyleno.Setup.GaltaZo.Properties;

namespace Cyleno.Setup.GaltaZo.Dialogs
{
    public partial class VICCredDialog : Form, ICustomDialog
    {
        // Services handle
        private readonly VmPropertyHandler m_propertyHandler;
        private readonly VmDialogEngineParameter m_dialogEngineParam;
        /// <summary>
        /// Last selection index seen by the change handler. -1 matches a ComboBox with nothing
        /// selected.
        /// </summary>
        private int  m_selectedUserIndex = -1;

        public VICCredDialog(VmDialogEngineParameter dialogEngineParam, VmPropertyHandler propertyHandler)
        {
            m_propertyHandler = propertyHandler;
            m_dialogEngineParam = dialogEngineParam;
            InitializeComponent();
            // This must come after InitializeComponent, because it fills cmbVicUserName.
            EnumUserAccount();
        }

        public Common.Controls.WizardPage GetWizardPage()
        {
            return wizardPageVICCred;
        }

        /// <summary>
        /// The page shows only when the VMware extension is in the product state and SameVicAccount
        /// is false. On repair or upgrade, a valid LocalSystem startup account is selected and
        /// locked, and any other result leaves editing on. On a fresh install neither branch runs.
        /// </summary>
        public bool IsDialogEnabled()
        {
            if (m_dialogEngineParam.SetupConfiguration.TryGetProductState(ExtensionsDefine.eVMWareExtension) &&
                !m_dialogEngineParam.SettingsHandler.CheckBoolObject("SameVicAccount"))
            {
                // check if we are in repair or upgrade mode
                // if we in such mode - collect information
                if (m_dialogEngineParam.SetupConfiguration.Repair ||
                    m_dialogEngineParam.SetupConfiguration.Upgrade)
                {
                    var srvUser = ServiceManager.GetServiceStartupName("LandaRia");
                    // check if service account for VIC is local system - disable account editing
                    if (srvUser.IsValid && srvUser.AccountType == AccountType.LocalSystem)
                    {
                        // Setting SelectedIndex raises SelectedIndexChanged, which clears the
                        // password if the index differs from the last one seen.
                        cmbVicUserName.SelectedIndex = cmbVicUserName.AddItemOrSelectExitsting(srvUser.ResolvedAccountString);
                        DisableAccountSelection();
                    }
                    else
                        EnableAccountSelection();
                }
                return true; 
            }                
            
            return false;
        }

        private void EnableAccountSelection()
        {
            btnVicBrowseUser.Visible = true;
            cmbVicUserName.Enabled = true;
        }

        private void DisableAccountSelection()
        {
            btnVicBrowseUser.Visible = false;
            cmbVicUserName.Enabled = false;
        }

        /// <summary>
        /// Returns true only when the name is non-empty, resolves to an account, and the engine's
        /// check on this page passes. Each earlier failure shows its own error box.
        /// </summary>
        public bool IsDialogPropertiesValid()
        {
            bool bRes = false;
            if (cmbVicUserName.Text.Length > 0)
            {
                string resolvedAccount = VmAccountHelper.LookupAccount(cmbVicUserName.Text);
                if (!String.IsNullOrEmpty(resolvedAccount))
                {
                    cmbVicUserName.Text = resolvedAccount;
                    // Both properties are written before the check runs, so they stay in the
                    // handler even when the check returns false.
                    m_propertyHandler.Add("VicServiceUser", this.cmbVicUserName.Text);
                    m_propertyHandler.Add("VicServicePassword", this.tbVicUserPassword.Text);
                    bRes = m_dialogEngineParam.CustomDialogExecutor.ExecuteCheckCustomDialog(this.wizardPageVICCred);
                }
                else
                {
                    MessageBox.Show(Resources.IDS_NO_MATCH_ACC, Resources.IDS_MB_CAPTION, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            else
            {
                MessageBox.Show(Resources.IDS_EMPTY_USERNAME, Resources.IDS_MB_CAPTION, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            return bRes;
        }

        public void DialogAction()
        {
           
        }

        public string GetCustomDialog(int nProductIndex)
        {
            string sRetVal = string.Empty;
            // Only the VMware extension index gets a named dialog; any other index gets an empty
            // string.
            if (nProductIndex == ExtensionsDefine.eVMWareExtension)
                sRetVal = "CredUI";
            return sRetVal;
        }

        public List<Object> GetDialogData()
        {
            return new List<object>();
        }

        public void SetDialogData(List<Object> lstData)
        {
            
        }

        #region Private
        
        /// <summary>
        /// Runs the enumeration action on install handle 0, then loads the VES_SERVICE_USER combo
        /// values and selection. The using block disposes the handle.
        /// </summary>
        private void EnumUserAccount()
        {
            using (VmMsiInstall installHandle = m_dialogEngineParam.PackageHandleProvider.GetInstallHandle(0))
            {
                installHandle.DoAction("VmAEnumUserAccounts");
                var msiCmbVicAccounts = new VmMsiComboBox("VES_SERVICE_USER", installHandle.Handle);
                string[] vicAccounts = msiCmbVicAccounts.Get();
                cmbVicUserName.Items.Clear();
                for (int i = 0; i < vicAccounts.Length; i++)
                    cmbVicUserName.Items.Add(vicAccounts[i]);
                cmbVicUserName.Text = msiCmbVicAccounts.GetSelection();
            }
        }

        private void btnVicBrowseUser_Click(object sender, EventArgs e)
        {
            if (!IsHandleCreated)
            {
                CreateHandle();
            }
            var accName = VmObjectPickerProvider.GetAccountFromObjectPicker(m_dialogEngineParam.WizardController.MainFormHandle.Handle);
            // An empty result leaves both fields untouched. A new account clears the password so
            // the old one is not submitted with it.
            if (!String.IsNullOrEmpty(accName))
            {
                cmbVicUserName.Text = accName;
                tbVicUserPassword.Text = "";
            }
        }

        private void cmbVicUserName_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Re-selecting the same index keeps the password; any other index, including -1,
            // clears it.
            if (cmbVicUserName.SelectedIndex != m_selectedUserIndex)
                tbVicUserPassword.Text = String.Empty;
            m_selectedUserIndex = cmbVicUserName.SelectedIndex;
        }
        #endregion
    }
}
