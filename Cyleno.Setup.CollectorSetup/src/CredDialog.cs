/*
 * Shows a wizard page where the user picks the account and password for the collector service. The
 * constructor builds the controls, then fills the user-name combo box from an MSI custom action.
 * On repair or upgrade, IsDialogEnabled reads the installed service's current startup account; if
 * it is a valid user account, it selects that account and locks the choice.
 * IsDialogPropertiesValid resolves the entered name, writes the resolved form back into the combo
 * box, and stores the user and password in the property handler. It then hands the final yes/no to
 * the custom dialog executor. Choosing a different user through the picker or the list clears the
 * password box.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using Cyleno.Setup.Common.Controls;
using Cyleno.Setup.Common.Foundation;
using Cyleno.Setup.Common.Util;
using Cyleno.Setup.MsiLibrary;
using Cyleno.Setup.CollectorSetup.Properties;
using VfsProperties = Cyleno.Setup.CollectorSetup.Properties;

namespace Cyleno.Setup.CollectorSetup.Dialogs
{
    public partial class CredDialog : Form, ICustomDialog
    {
        /// <summary>
        /// Name of the installed service whose startup account is read during repair or upgrade.
        /// </summary>
        private const string CollectorSevice = "LandaRia";

        readonly VmDialogEngineParameter m_dialogEngineParameter;
        readonly VmPropertyHandler m_propertyHandler;
        readonly VmDialogEngineParameter m_vmDialogEngineParameter;

        /// <summary>
        /// Last index seen by cmbUsername_SelectedIndexChanged; it starts at -1 (nothing selected),
        /// so the first real selection always clears the password.
        /// </summary>
        private int m_selectedUserIndex = -1;

        public CredDialog(VmDialogEngineParameter dialogEngineParameter,
                          VmPropertyHandler propertyHandler)
        {
            m_vmDialogEngineParameter = dialogEngineParameter;
            m_propertyHandler = propertyHandler;
            m_dialogEngineParameter = dialogEngineParameter;

            // Must run before EnumUserAccount, which fills cmbUsername, a control created here.
            InitializeComponent();

            EnumUserAccount();
        }

        public void DialogAction()
        {
        }

        public string GetCustomDialog(int nProductIndex)
        {
            return "CredUI";
        }

        public List<object> GetDialogData()
        {
            return new List<object>();
        }

        public WizardPage GetWizardPage()
        {
            return wizardPageCredential;
        }

        public bool IsDialogEnabled()
        {
            // On a fresh install the combo box keeps what EnumUserAccount loaded and stays
            // editable; the page is shown in every case because the method always returns true.
            if (m_dialogEngineParameter.SetupConfiguration.Repair || m_dialogEngineParameter.SetupConfiguration.Upgrade)
            {
                UserAccount account = ServiceManager.GetServiceStartupName(CollectorSevice);
                // Only a valid account of type User is reused and locked; an invalid account or
                // any other account type leaves selection open.
                if(account.IsValid && (account.AccountType == AccountType.User))
                {
                    // The index returned for the existing or newly added entry becomes the
                    // selection, which also fires the password-clearing handler.
                    cmbUsername.SelectedIndex = cmbUsername.AddItemOrSelectExitsting(account.ResolvedAccountString);
                    DisableAccountSelection();
                }
                else
                {
                    EnableAccountSelection();
                }
            }
            
            return true;
        }

        private void EnableAccountSelection()
        {
            btnBrowse.Visible = true;
            cmbUsername.Enabled = true;
        }

        private void DisableAccountSelection()
        {
            btnBrowse.Visible = false;
            cmbUsername.Enabled = false;
        }

        public bool IsDialogPropertiesValid()
        {
            bool returnValue = false;

            // An empty name shows IDS_EMPTY_USERNAME and returns false without adding any
            // property.
            if (cmbUsername.Text.Length > 0)
            {
                // A null or empty result means the name matched no account; otherwise the resolved
                // text replaces what was typed, so both the box and VicServiceUser hold that form.
                string sAccount = VmAccountHelper.LookupAccount(cmbUsername.Text);

                if (!string.IsNullOrEmpty(sAccount))
                {
                    cmbUsername.Text = sAccount;

                    m_propertyHandler.Add("VicServiceUser", cmbUsername.Text);
                    m_propertyHandler.Add("VicServicePassword", tbPassword.Text);

                    // Once the name resolves, the page's validity depends only on the executor's
                    // check.
                    returnValue = m_dialogEngineParameter.CustomDialogExecutor.ExecuteCheckCustomDialog(wizardPageCredential);
                }
                else
                {
                    MessageBox.Show(VfsProperties.Resources.IDS_NO_MATCH_ACC, VfsProperties.Resources.IDS_MB_CAPTION,
                                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            
            }
            else
            {
                MessageBox.Show(VfsProperties.Resources.IDS_EMPTY_USERNAME, VfsProperties.Resources.IDS_MB_CAPTION,
                 MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            
            return returnValue;
        }

        public void SetDialogData(List<object> lstData)
        {
        }

        void EnumUserAccount()
        {
            using (
                VmMsiInstall installHandle =
                    m_dialogEngineParameter.PackageHandleProvider.GetInstallHandle(0))
            {
                // The custom action runs first on package handle 0; the combo values for
                // VIC_SERVICE_USER are read afterward from the same handle.
                installHandle.DoAction("VmAEnumUserAccounts");

                VmMsiComboBox msiComboBoxExtender = new VmMsiComboBox("VIC_SERVICE_USER", installHandle.Handle);
                string[] values = msiComboBoxExtender.Get();

                cmbUsername.Items.Clear();
                foreach (string value in values)
                    cmbUsername.Items.Add(value);
                // The MSI selection is written as text, so it need not match any listed item.
                cmbUsername.Text = msiComboBoxExtender.GetSelection();
            }
        }

        private void btnBrowse_Click(object sender, System.EventArgs e)
        {
            // Makes sure this form has a window handle before the picker dialog is shown.
            if (!IsHandleCreated)
            {
                CreateHandle();
            }

            // The picker is parented to the wizard's main form; an empty result leaves both the
            // name and the password unchanged.
            string sAccount = VmObjectPickerProvider.GetAccountFromObjectPicker(m_dialogEngineParameter.WizardController.MainFormHandle.Handle);
            if (!string.IsNullOrEmpty(sAccount))
            {
                cmbUsername.Text = sAccount;

                //Clear password field if new username is aquired
                tbPassword.Text = "";
            }
        }

        private void cmbUsername_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            //If there username was changed - clear password
            if (cmbUsername.SelectedIndex != m_selectedUserIndex) 
            {
                tbPassword.Text = string.Empty;
            }

            m_selectedUserIndex = cmbUsername.SelectedIndex;
        }
   }
}
