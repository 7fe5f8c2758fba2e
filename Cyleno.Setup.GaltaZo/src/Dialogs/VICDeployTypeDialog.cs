/*
 * Lets the user choose between a manual VMware Collector install on this server and SCOM-managed
 * autodeployment by clicking one of two command links instead of Next. IsDialogEnabled resets the
 * resource pool property and decides whether the page appears. DialogAction gates the autodeploy
 * link and disables Next. Each link handler records VICAutodeploy, sets the VMware extension flag
 * and advances the wizard itself.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Cyleno.Setup.Common.Foundation;
using Cyleno.Setup.GaltaZo.Properties;

namespace Cyleno.Setup.GaltaZo.Dialogs
{
    public partial class VICDeployTypeDialog : Form, ICustomDialog
    {
        private readonly VmDialogEngineParameter m_dialogEngineParameter;
        private readonly VmPropertyHandler m_propertyHandler;

        public VICDeployTypeDialog(VmDialogEngineParameter dialogEngineParameter, VmPropertyHandler propertyHandler)
        {
            this.m_propertyHandler = propertyHandler;
            this.m_dialogEngineParameter = dialogEngineParameter;
            InitializeComponent();
        }

        #region Implementation of ICustomDialog

        public void DialogAction()
        {
            // Autodeploy needs the broker extension selected and a license that allows it;
            // otherwise only the manual link works.
            cmdLinkAutoDeploy.Enabled = m_dialogEngineParameter.SetupConfiguration[ExtensionsDefine.eBrokerExtension] &&
                                        LicenseAllowAutodeploy();

            // The page is then left only through a link handler, which calls GotoNext.
            m_dialogEngineParameter.WizardController.SetNextButtonState(false);
        }
        
        private bool LicenseAllowAutodeploy()
        {
            // The edition must equal "Enterprise Plus" and the VmWareSockets flag must be true.
            return m_dialogEngineParameter.SettingsHandler.CheckStringObject("LicEdition", "Enterprise Plus") &&
                   m_dialogEngineParameter.SettingsHandler.CheckBoolObject("VmWareSockets");
        }

        public string GetCustomDialog(int nProductIndex)
        {
            return String.Empty;
        }

        public List<Object> GetDialogData()
        {
            return new List<Object>();
        }

        public Common.Controls.WizardPage GetWizardPage()
        {
            return wizardPageVICDeployType;
        }

        /// <summary>
        /// VesResPool is emptied on every call. A false CollectorState records manual mode and
        /// skips the page; otherwise the VMware extension is marked selected. Repair and upgrade
        /// skip the page too, after these writes.
        /// </summary>
        public bool IsDialogEnabled()
        {
            // clear resource pool name
            bool bRes = true;

            m_propertyHandler.Add("VesResPool", String.Empty);
            
            if (!m_dialogEngineParameter.SettingsHandler.CheckBoolObject("CollectorState"))
            {
                bRes = false;
                m_dialogEngineParameter.SettingsHandler.Add("VICAutodeploy", false);
            }
            else
            {
                m_dialogEngineParameter.SetupConfiguration[ExtensionsDefine.eVMWareExtension] = true;
            }
            
            return  bRes && !m_dialogEngineParameter.SetupConfiguration.Repair && !m_dialogEngineParameter.SetupConfiguration.Upgrade;
        }

        public bool IsDialogPropertiesValid()
        {
            // Always true; Next stays disabled, so the choice comes from the links.
            return true;
        }

        public void SetDialogData(List<Object> lstData)
        {

        }
        #endregion

        private void cmdLinkManualDeploy_Click(object sender, EventArgs e)
        {
            m_dialogEngineParameter.SettingsHandler.Add("VICAutodeploy", false);
            m_dialogEngineParameter.SetupConfiguration[ExtensionsDefine.eVMWareExtension] = true;
            m_dialogEngineParameter.WizardController.GotoNext();
        }

        private void cmdLinkAutoDeploy_Click(object sender, EventArgs e)
        {
            m_dialogEngineParameter.SettingsHandler.Add("VICAutodeploy", true);
            // Autodeploy turns the local VMware extension off, the reverse of the manual path.
            m_dialogEngineParameter.SetupConfiguration[ExtensionsDefine.eVMWareExtension] = false;
            ShowVmWareMpWarning();
            m_dialogEngineParameter.WizardController.GotoNext();
        }

        // show vmware collector management pack warning
        private void ShowVmWareMpWarning()
        {
            if (!m_dialogEngineParameter.SetupConfiguration.GetExtensionState(ExtensionsDefine.eVMWareExtension).IsSelected)
            {
                MessageBox.Show(this, Resources.IDS_VMWAREMP_WARNING, Resources.IDS_MB_CAPTION, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
