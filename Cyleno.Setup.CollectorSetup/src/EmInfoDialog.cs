/*
 * Shows a wizard page asking for the extensions server name and its port, used only on fresh
 * installs. DialogAction pre-fills both fields when the local registry holds a port value.
 * IsDialogPropertiesValid copies the two fields into the property handler as VicServer and
 * VicServerPort. It then returns the custom dialog executor's verdict on the page.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Win32;
using Cyleno.Setup.Common.Controls;
using Cyleno.Setup.Common.Foundation;

namespace Cyleno.Setup.CollectorSetup.Dialogs
{
    public partial class EmInfoDialog : Form, ICustomDialog
    {
        VmPropertyHandler m_propertyHandler;
        readonly VmDialogEngineParameter m_dialogEngineParameter;

        public EmInfoDialog(VmDialogEngineParameter dialogEngineParameter, VmPropertyHandler propertyHandler)
        {
            m_dialogEngineParameter = dialogEngineParameter;
            m_propertyHandler = propertyHandler;

            InitializeComponent();
        }

        public void DialogAction()
        {
            // Pre-filling from the registry overwrites whatever the fields hold at that moment.
            DetectLocalVES();
        }

        public string GetCustomDialog(int nProductIndex)
        {
            return "LicenseServerSelect";
        }

        public List<object> GetDialogData()
        {
            return new List<object>();
        }

        public WizardPage GetWizardPage()
        {
            return wizardPageEmInfo;
        }

        public bool IsDialogEnabled()
        {
            // Hidden on repair or upgrade, so the values set at first install are not asked for
            // again.
            return !m_dialogEngineParameter.SetupConfiguration.Repair &&
                   !m_dialogEngineParameter.SetupConfiguration.Upgrade;
        }

        public bool IsDialogPropertiesValid()
        {
            // Both fields are stored without any local check; whether they are acceptable is
            // decided by ExecuteCheckCustomDialog.
            m_propertyHandler.Add("VicServer", tbEMName.Text);
            m_propertyHandler.Add("VicServerPort", tbEMPort.Text);

            return m_dialogEngineParameter.CustomDialogExecutor.ExecuteCheckCustomDialog(wizardPageEmInfo);
        }

        public void SetDialogData(List<object> lstData)
        {
        }

        void DetectLocalVES()
        {
            // OpenSubKey returns null when the key is absent, so the defaults stay: an empty name
            // and the designer's port 8084.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Constants.VESRegistryRoot))
            {
                if (key != null)
                {
                    object port = key.GetValue(Constants.VESRegistryPort);
                    // The local machine name is filled in only when the Port value exists; the
                    // value is converted with ToString whatever its registry type.
                    if (port != null)
                    {
                        tbEMName.Text = Environment.MachineName;
                        tbEMPort.Text = port.ToString();
                    }
                }
            }
        }

        /// <summary>
        /// Registry key and value name that DetectLocalVES reads under HKEY_LOCAL_MACHINE.
        /// </summary>
        private static class Constants
        {
            internal const string VESRegistryRoot = @"SOFTWARE\Cyleno\Cyleno Virtualization Extensions for VMware\Manager";
            internal const string VESRegistryPort = "Port";
        }
    }
}
