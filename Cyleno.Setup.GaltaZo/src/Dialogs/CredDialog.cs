/*
 * Collects the account and password a service will run under, as one page of a setup wizard driven
 * through ICustomDialog. The constructor fills the user name combo box from an MSI session.
 * IsDialogEnabled decides whether the page is shown; on repair or upgrade it also locks the
 * account to the one the existing service runs under. DialogAction shows or hides the
 * shared-account check box each time the page is entered. IsDialogPropertiesValid resolves the
 * typed name and writes the credentials to the property handler, and the SameVicAccount and
 * NeedLogoff flags to the settings handler.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Cyleno.Setup.Common.Controls;
using Cyleno.Setup.Common.Foundation;
using Cyleno.Setup.Common.Util;
using Cyleno.Setup.MsiLibrary;
using Cyleno.Setup.GaltaZo.Properties;

namespace Cyleno.Setup.GaltaZo.Dialogs
{
    public partial class CredDialog : Form, ICustomDialog
    {
        /// <summary>
        /// Receives the MSI properties for the service credentials (EmServiceUser, EmServicePwd
        /// and, when the check box is ticked, the VicService pair).
        /// </summary>
        private VmPropertyHandler m_propertyHandler;
        /// <summary>
        /// Gives access to the setup configuration, the settings handler, package handles and the
        /// wizard controller, all shared with the dialog engine.
        /// </summary>
        private VmDialogEngineParameter m_dialogEngineParam;

        public CredDialog(VmDialogEngineParameter dialogEngineParam, VmPropertyHandler propertyHandler)
        {
            m_propertyHandler = propertyHandler;
            m_dialogEngineParam = dialogEngineParam;
            InitializeComponent();
            // Runs after InitializeComponent because it fills cmbServiceUsername, which only
            // exists once the designer code has built the controls.
            EnumUserAccount();
        }

        public WizardPage GetWizardPage()
        {
            return wizardPageCred;
        }

        public bool IsDialogEnabled()
        {
            // When SetupConfiguration[0] is false the page is skipped. Validation then never runs,
            // so false defaults for SameVicAccount and NeedLogoff are written below to give both
            // settings a value.
            if(m_dialogEngineParam.SetupConfiguration[0])
            {
                if(m_dialogEngineParam.SetupConfiguration.Repair ||
               m_dialogEngineParam.SetupConfiguration.Upgrade)
                {
                    // On repair or upgrade the account LandaRia already runs under is
                    // reused and locked. Only a valid user-type account is taken; anything else
                    // leaves the selection open.
                    UserAccount accResult = ServiceManager.GetServiceStartupName("LandaRia");
                    if (accResult.IsValid && accResult.AccountType == AccountType.User)
                    {
                        // Setting SelectedIndex raises SelectedIndexChanged, which clears the
                        // password box if the index differs from the last one recorded.
                        cmbServiceUsername.SelectedIndex = cmbServiceUsername.AddItemOrSelectExitsting(accResult.ResolvedAccountString);
                        DisableAccountSelection();
                    }
                    else
                    {
                        // The designer leaves these controls enabled, so this restores them if an
                        // earlier call to IsDialogEnabled disabled them.
                        EnableAccountSelection();
                    }
                    
                }

                return true;
            }
            
            m_dialogEngineParam.SettingsHandler.Add("SameVicAccount", false);
            m_dialogEngineParam.SettingsHandler.Add("NeedLogoff", false);
            return false;
        }

        /// <summary>
        /// Enabling service account selection controls
        /// </summary>
        private void EnableAccountSelection()
        {
            btServiceAccBrowse.Visible = true;
            cmbServiceUsername.Enabled = true;
        }

        /// <summary>
        /// Disabling service account selection controls
        /// </summary>
        private void DisableAccountSelection()
        {
            btServiceAccBrowse.Visible = false;
            cmbServiceUsername.Enabled = false;
        }

        /// <summary>
        /// Fails with a message box if the name is empty or the account lookup returns nothing.
        /// Otherwise the lookup result replaces the typed text, so every stored property uses the
        /// resolved form. EmServiceUser and EmServicePwd are written before the check dialog runs,
        /// so they stay set even when that check fails. In that case false is returned and this
        /// method shows no message of its own.
        /// </summary>
        public bool IsDialogPropertiesValid()
        {
            bool validData = false;
            if (cmbServiceUsername.Text.Length > 0)
            {
                string userSid = VmAccountHelper.LookupAccount(cmbServiceUsername.Text);
                if (!string.IsNullOrEmpty(userSid))
                {
                    cmbServiceUsername.Text = userSid;
                    m_propertyHandler.Add("EmServiceUser", cmbServiceUsername.Text);
                    m_propertyHandler.Add("EmServicePwd", tbServicePassword.Text);
                    if (m_dialogEngineParam.CustomDialogExecutor.ExecuteCheckCustomDialog(wizardPageCred))
                    {
                        validData = true;
                        // NeedLogoff is true only when IsUserInGroup reports that the account is
                        // not in the named group, checked with the credentials just entered.
                        if (UserGroupsManager.IsUserInGroup("Cyleno Virtualization Extensions Users", cmbServiceUsername.Text, tbServicePassword.Text))
                        {
                            m_dialogEngineParam.SettingsHandler.Add("NeedLogoff", false);
                        }
                        else
                        {
                            m_dialogEngineParam.SettingsHandler.Add("NeedLogoff", true);
                        }

                        // When unchecked, only SameVicAccount is set to false; any VicServiceUser
                        // or VicServicePassword values added earlier are left as they were.
                        if (cbUseSameAccount.Checked)
                        {
                            m_propertyHandler.Add("VicServiceUser", cmbServiceUsername.Text);
                            m_propertyHandler.Add("VicServicePassword", tbServicePassword.Text);
                            m_dialogEngineParam.SettingsHandler.Add("SameVicAccount", true);
                        }
                        else
                        {
                            m_dialogEngineParam.SettingsHandler.Add("SameVicAccount", false);
                        }
                    }
                }
                else
                {
                    string message = string.Format(Resources.IDS_NO_MATCH_ACC,
                       cmbServiceUsername.Text);
                    MessageBox.Show(message, Resources.IDS_MB_CAPTION,
                                  MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            else
            {
                // The name is empty in this branch, so the format argument adds no text to the
                // message.
                string message = string.Format(Resources.IDS_EMPTY_USERNAME, cmbServiceUsername.Text);
                MessageBox.Show(message, Resources.IDS_MB_CAPTION,
                              MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return validData;
        }

        /// <summary>
        /// The check box is offered only when TryGetProductState(2) is true and the run is neither
        /// a repair nor an upgrade. Otherwise it is also unchecked, so IsDialogPropertiesValid
        /// cannot copy the credentials to the VicService properties.
        /// </summary>
        public void DialogAction()
        {
            if (m_dialogEngineParam.SetupConfiguration.TryGetProductState(2) &&
                !m_dialogEngineParam.SetupConfiguration.Repair &&
                !m_dialogEngineParam.SetupConfiguration.Upgrade)
            {
                cbUseSameAccount.Visible = true;
            }
            else
            {
                cbUseSameAccount.Visible = false;
                cbUseSameAccount.Checked = false;
            }
        }

        public string GetCustomDialog(int nProductIndex)
        {
            string customDialogName = string.Empty;
            // Only product index 0 has a custom dialog name; every other index gets an empty
            // string.
            if (nProductIndex == 0)
            {
                customDialogName = "VES_CredUI";
            }
            return customDialogName;
        }

        public List<object> GetDialogData()
        {
            // The page keeps no data between engine calls, so it returns an empty list and
            // SetDialogData ignores its input.
            return new List<object>();
        }

        public void SetDialogData(List<object> lstData)
        {
            ;
        }

        /// <summary>
        /// Forcibly load user accounts to Account Combo Box
        /// </summary>
        private void EnumUserAccount()
        {
            // The session is disposed by the using block once the combo box has been filled.
            using (VmMsiInstall msiSession = m_dialogEngineParam.PackageHandleProvider.GetInstallHandle(0))
            {
                // Enumerate Account to populate data
                msiSession.DoAction("VmAEnumUserAccounts");

                // Populate Combo Box from MSI properties
                VmMsiComboBox vmwareCombox = new VmMsiComboBox("VES_SERVICE_USER", msiSession.Handle);
                string[] lstAccounts = vmwareCombox.Get();
                // The list is cleared before refilling, so it holds only the accounts read from
                // VES_SERVICE_USER here.
                cmbServiceUsername.Items.Clear();
                for (int countIndex=0; countIndex < lstAccounts.Length; countIndex++)
                {
                    cmbServiceUsername.Items.Add(lstAccounts[countIndex]);
                }
                cmbServiceUsername.Text = vmwareCombox.GetSelection();
            }
        }

        /// <summary>
        /// Open Windows UI for selecting user / group account
        /// </summary>
        private void btServiceAccBrowse_Click(object sender, EventArgs e)
        {
            if (!IsHandleCreated)
            {
                CreateHandle();
            }

            string accountName = VmObjectPickerProvider.GetAccountFromObjectPicker(m_dialogEngineParam.WizardController.MainFormHandle.Handle);

            // An empty result (for example a cancelled picker) leaves both fields unchanged. A
            // chosen account replaces the name, and its password box is cleared because the old
            // password belonged to the previous account.
            if (!string.IsNullOrEmpty(accountName))
            {
                cmbServiceUsername.Text = accountName;
                tbServicePassword.Text = "";
            }
        }

        /// <summary>
        /// Starts at -1, matching no selection. For example, moving from index 0 to 2 clears the
        /// password, while re-selecting 2 keeps it.
        /// </summary>
        private int m_selectedUserIndex = -1;
        private void cmbServiceUsername_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (this.cmbServiceUsername.SelectedIndex != m_selectedUserIndex)
            {
                this.tbServicePassword.Text = string.Empty;
            }
            m_selectedUserIndex = this.cmbServiceUsername.SelectedIndex;
        }

    }
}
