/*
 * Collects TCP ports for the service and UI components chosen in the setup configuration, showing
 * only the panels for the chosen components. The constructor records the designer positions of the
 * two panels as top and bottom slots and fills in default ports. DialogAction arranges the panels
 * before the page shows. IsDialogPropertiesValid then checks the visible port boxes and, on
 * success, stores the ports and related server settings in the property handler.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Cyleno.Setup.Common.Controls;
using Cyleno.Setup.Common.Foundation;
using Cyleno.Setup.GaltaZo.Model;
using Cyleno.Setup.GaltaZo.Properties;

namespace Cyleno.Setup.GaltaZo.Dialogs
{
    public partial class PortConfigDialog
        :Form, ICustomDialog
    {
        private readonly VmPropertyHandler m_propertyHandler;
        private readonly VmDialogEngineParameter m_dialogEngineParam;

        private const int m_minPortValue = 1;
        private const int m_maxPortValue = 65535;

        private readonly Point m_upSettingLocation;
        private readonly Point m_downSettingLocation;

        private readonly List<TextBox> m_portTBList;

        /// <summary>
        /// InitializeComponent must run first because the slot positions are read from the
        /// designer-placed panels: the service panel's spot becomes the top slot and the UI panel's
        /// the bottom one.
        /// </summary>
        public PortConfigDialog(VmDialogEngineParameter dialogEngineParam, VmPropertyHandler propertyHandler)
        {
            InitializeComponent();
            
            m_propertyHandler = propertyHandler;
            m_dialogEngineParam = dialogEngineParam;

            m_upSettingLocation = panelVESSettings.Location;
            m_downSettingLocation = panelUISettings.Location;

            tbEMSPortNumber.Text = "8084";
            tbUIPortNumber.Text = "4430";

            // Only the boxes in this list take part in validation.
            m_portTBList = new List<TextBox> { tbEMSPortNumber, tbUIPortNumber };
        }

        public WizardPage GetWizardPage()
        {
            return wizardPagePorts;
        }

        /// <summary>
        /// The page appears only on a fresh install where the service or the UI component is
        /// selected; repair and upgrade skip it.
        /// </summary>
        public bool IsDialogEnabled()
        {
            if((m_dialogEngineParam.SetupConfiguration[(int)E_GaltaZoId.VES] || m_dialogEngineParam.SetupConfiguration[(int)E_GaltaZoId.UI])
                && !m_dialogEngineParam.SetupConfiguration.Repair && !m_dialogEngineParam.SetupConfiguration.Upgrade)
            {
                return true;
            }
            return false;
        }

        public bool IsDialogPropertiesValid()
        {
            bool res = true;
            // A box reports Visible as false when its panel is hidden, so a hidden component's
            // port is neither compared nor checked.
            List<string> ports = m_portTBList.Where((tb) => tb.Visible).Select((visibleTb) => visibleTb.Text).ToList();

            // The duplicate check runs first, on the raw texts: if both boxes hold 8084, the
            // same-ports error shows and no range check runs.
            if (ports.Distinct().Count() != ports.Count)
            {
                MessageBox.Show(this, Resources.IDS_ERR_SAME_PORTS, Resources.IDS_MB_CAPTION, MessageBoxButtons.OK, MessageBoxIcon.Error);
                res = false;
            }
            else
            {
                // Stops at the first bad port and shows one message.
                foreach (var port in ports)
                {
                    // Once a box loses focus its leading zeros are gone, so an entry of 000
                    // arrives here empty and fails.
                    if (port.Length == 0)
                    {
                        MessageBox.Show(this, Resources.IDS_ERR_INVALID_PORTS, Resources.IDS_MB_CAPTION, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        res = false;
                        break;
                    }
                    int result = 0;
                    if(!int.TryParse(port, out result))
                    {
                        MessageBox.Show(this, Resources.IDS_ERR_INVALID_PORTS, Resources.IDS_MB_CAPTION, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        res = false;
                        break;
                    }
                    // The range is 1 to 65535 inclusive, so 65536 is rejected.
                    if (result > m_maxPortValue || result < m_minPortValue)
                    {
                        MessageBox.Show(this, Resources.IDS_ERR_INVALID_PORTS, Resources.IDS_MB_CAPTION, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        res = false;
                        break;
                    }
                }
            }

            if (res)
            {
                // Both ports are stored even when one panel is hidden, and before the custom check
                // below, so they stay in the handler if that check fails.
                m_propertyHandler.Add("EmServerPort", tbEMSPortNumber.Text);
                m_propertyHandler.Add("UiWebSitePort", tbUIPortNumber.Text);

                if (m_dialogEngineParam.CustomDialogExecutor.ExecuteCheckCustomDialog(wizardPagePorts) == false)
                {
                    res = false;
                    return res;
                }

                // With the service selected, the UI settings and, when TryGetProductState reports
                // VESVIC, the Vic settings point at this machine and at the service port, not the
                // UI port.
                if (m_dialogEngineParam.SetupConfiguration[(int)E_GaltaZoId.VES])
                {
                    if (m_dialogEngineParam.SetupConfiguration[(int)E_GaltaZoId.UI])
                    {
                        m_propertyHandler.Add("UiServer", Environment.MachineName);
                        m_propertyHandler.Add("UiServerPort", tbEMSPortNumber.Text);
                    }

                    if (m_dialogEngineParam.SetupConfiguration.TryGetProductState(E_GaltaZoId.VESVIC))
                    {
                        m_propertyHandler.Add("VicServer", Environment.MachineName);
                        m_propertyHandler.Add("VicServerPort", tbEMSPortNumber.Text);
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// There are three layouts. With both components selected, the service panel is on top and
        /// the UI panel below. With the UI alone, the service panel is hidden and the UI panel
        /// moves to the top slot. In any other case, including neither selected, only the service
        /// panel shows, on top.
        /// </summary>
        public void DialogAction()
        {
            if(m_dialogEngineParam.SetupConfiguration[(int)E_GaltaZoId.VES] && m_dialogEngineParam.SetupConfiguration[(int)E_GaltaZoId.UI])
            {
                panelVESSettings.Location = m_upSettingLocation;
                panelUISettings.Location = m_downSettingLocation;
                panelVESSettings.Visible = true;
                panelUISettings.Visible = true;
                return;
            }

            if(!m_dialogEngineParam.SetupConfiguration[(int)E_GaltaZoId.VES] && m_dialogEngineParam.SetupConfiguration[(int)E_GaltaZoId.UI])
            {
                panelVESSettings.Visible = false;
                panelUISettings.Visible = true;
                panelUISettings.Location = m_upSettingLocation;
                return;
            }

            panelVESSettings.Visible = true;
            panelUISettings.Visible = false;
            panelVESSettings.Location = m_upSettingLocation;
        }

        /// <summary>
        /// Maps a product index to a custom dialog name; any other index yields an empty string.
        /// </summary>
        public string GetCustomDialog(int nProductIndex)
        {
            string res = string.Empty;

            switch (nProductIndex)
            {
                case (int)E_GaltaZoId.VES:
                    res = "VES_PortSelect";
                    break;
                case (int)E_GaltaZoId.UI:
                    res = "WebServerSettings";
                    break;
                default:
                    break;
            }
            return res;
        }

        public List<object> GetDialogData()
        {
            return new List<object>();
        }

        public void SetDialogData(List<object> lstData)
        {
        }

        #region Event handlers

        /// <summary>
        /// Only leading zeros are removed, so 080 becomes 80 and an all-zero entry becomes empty.
        /// </summary>
        private void tbEMSPortNumber_Leave(object sender, EventArgs e)
        {
            tbEMSPortNumber.Text = tbEMSPortNumber.Text.TrimStart('0');
        }

        private void tbUIPortNumber_Leave(object sender, EventArgs e)
        {
            tbUIPortNumber.Text = tbUIPortNumber.Text.TrimStart('0');
        }

        #endregion
    }
}
