/*
 * Wizard page that collects a vCenter alarm name and writes it, with values derived from the
 * targeted class, as configuration XML. LoadPageConfig sets the header, restores the name from
 * InputConfigurationXml and computes IsConfigValid, and each edit rechecks validity through the
 * same ValidatePage. SavePageConfig writes nothing while the name is blank; otherwise it emits
 * AlarmName, TargetParamIndex and TypeProperty elements into OutputConfigurationXml.
 */
using System;
using System.Text;
using System.Xml;
using System.Xml.XPath;

using Microsoft.EnterpriseManagement.UI;
using Microsoft.EnterpriseManagement.Mom.Internal.UI.Common;

namespace Cyleno.Virt.Extensions.VMware.UI
{
    public partial class AlarmNamePage : UIPage
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AlarmNamePage"/> class.
        /// </summary>
        public AlarmNamePage()
        {
            InitializeComponent();
        }

        #region Overrides

        public override bool SavePageConfig()
        {
            if (!ValidatePage())
            {
                return false;
            }

            StringBuilder outputBuilder = new StringBuilder();
            // The writer appends to outputBuilder, so it must be closed before the builder is read
            // or buffered text can be missing.
            XmlWriter writer = XmlHelper.CreateXmlWriter(outputBuilder);
            
            writer.WriteStartElement("AlarmName");
            writer.WriteValue(this.textBox.Text);
            writer.WriteEndElement();

            #region Supported classes

            var targetType = this.TargetedType;
            writer.WriteStartElement("TargetParamIndex");
            // Looks up the targeted class name in VmwareClassParamIndexSet; for example a
            // Cyleno.Virt.Extensions.VMware.VMHOST target gives "5".
            writer.WriteValue(VmwareClassParamIndexSet.GetParamIndex(targetType.Name));
            writer.WriteEndElement();

            var mp = this.MonitorContext.Monitor;
            var mg = this.ManagementGroup;
            // Adds the System.Library pack as a reference of the authoring context and gets back
            // its alias, which is placed into the TypeProperty expression written below.
            string alias = ((Microsoft.EnterpriseManagement.UI.IAuthoringContext)MonitorContext).AddManagementPackReference(SdkHelper.GetManagementPackByName(mg, "System.Library"));

            #endregion


            writer.WriteStartElement("TypeProperty");
            writer.WriteString(VmwareClassParamIndexSet.GetTypePropertyString(targetType.Name, alias));
            writer.WriteEndElement();
            writer.Close();

            OutputConfigurationXml = outputBuilder.ToString();
            return true;
        }

        public override void LoadPageConfig()
        {
            this.pageSectionLabel.Text = this.HeaderText;

            LoadConfiguration();

            this.IsConfigValid = this.ValidatePage();
        }

        #endregion

        #region Private methods

        private void LoadConfiguration()
        {
            if (string.IsNullOrEmpty(InputConfigurationXml))
            {
                return;
            }

            XPathDocument configDoc = XmlHelper.CreateXPathDocument(InputConfigurationXml);
            XPathNavigator navigator = configDoc.CreateNavigator();

            // The descendant search matches an AlarmName element at any depth, and the first match
            // fills the text box, which also raises TextChanged.
            XPathNavigator nodeIntervalNode = navigator.SelectSingleNode("//AlarmName");
            if (nodeIntervalNode != null)
            {
                this.textBox.Text = nodeIntervalNode.Value;
            }
        }

        #endregion

        /// <summary>
        /// A name is valid when it has at least one non-whitespace character.
        /// </summary>
        private bool ValidatePage()
        {
            if (string.IsNullOrWhiteSpace(this.textBox.Text))
            {
                return false;
            }

            return true;
        }

        private void textBox_TextChanged(object sender, EventArgs e)
        {
            this.IsConfigValid = this.ValidatePage();
        }
    }
}
