/*
 * Collects a server name and port on one wizard page. On validation it stores both values under
 * two pairs of property names, then lets the custom dialog executor check the page. Whether the
 * page appears depends on the setup mode and on product state in the setup configuration.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using Cyleno.Setup.Common.Controls;
using Cyleno.Setup.Common.Foundation;

namespace Cyleno.Setup.GaltaZo.Dialogs
{
    public partial class VESInfoDialog : Form, ICustomDialog
    {
        #region private fields

        private readonly VmPropertyHandler m_propertyHandler;
        private readonly VmDialogEngineParameter m_dialogEngineParam;

        #endregion private fields

        public VESInfoDialog(VmDialogEngineParameter dialogEngineParam, VmPropertyHandler propertyHandler)
        {
            m_propertyHandler = propertyHandler;
            m_dialogEngineParam = dialogEngineParam;
            InitializeComponent();
        }

        public WizardPage GetWizardPage()
        {
            return wizardPageVESInfo;
        }

	    public bool IsDialogEnabled()
	    {
            // Hidden for repair, for upgrade and when SetupConfiguration[0] is set. Otherwise it
            // is shown if product state 2 reports true or SetupConfiguration[1] is set.
            return !m_dialogEngineParam.SetupConfiguration[0] && !m_dialogEngineParam.SetupConfiguration.Repair && !m_dialogEngineParam.SetupConfiguration.Upgrade &&
                (m_dialogEngineParam.SetupConfiguration.TryGetProductState(2) || m_dialogEngineParam.SetupConfiguration[1]);
	    }
        
        public bool IsDialogPropertiesValid()
        {
            // The same name and port go under both the "UiServer" and "VicServer" keys. They are
            // stored before the check runs, so they are recorded even when validation fails.
            m_propertyHandler.Add("UiServer", tbVESName.Text);
            m_propertyHandler.Add("UiServerPort", tbVESPort.Text);
            m_propertyHandler.Add("VicServer", tbVESName.Text);
            m_propertyHandler.Add("VicServerPort", tbVESPort.Text);
            // Whether the wizard may continue depends only on the executor's check of this page.
            return m_dialogEngineParam.CustomDialogExecutor.ExecuteCheckCustomDialog(wizardPageVESInfo);
        }

        public void DialogAction()
        {
            
        }

        /// <summary>
        /// Names the "LicenseServerSelect" function for every product index except 0. Index 0 gets
        /// an empty string.
        /// </summary>
        public string GetCustomDialog(int nProductIndex)
        {
            string customDialogFunction = string.Empty;
            if(nProductIndex!=0)
                customDialogFunction = "LicenseServerSelect";
            return customDialogFunction;
        }

        public List<object> GetDialogData()
        {
            return new List<object>();
        }

        public void SetDialogData(List<object> lstData)
        {
            
        }
    }
}
