/*
 * Wizard page that collects the system name of a service and stores it as a ServiceName element in
 * OutputConfigurationXml. LoadPageConfig sets the header, restores the name from
 * InputConfigurationXml and sets IsConfigValid. Every edit reruns ValidatePage, and SavePageConfig
 * writes nothing while the name is invalid.
 */
using System;
using System.Text;
using System.Xml;
using System.Xml.XPath;

using Microsoft.EnterpriseManagement.UI;
using Microsoft.EnterpriseManagement.Mom.Internal.UI.Common;

namespace Cyleno.Virt.Extensions.VMware.UI
{
    public partial class ServiceNamePage : UIPage
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ServiceNamePage"/> class.
        /// </summary>
        public ServiceNamePage()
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
            XmlWriter writer = XmlHelper.CreateXmlWriter(outputBuilder);
            
            writer.WriteStartElement("ServiceName");
            writer.WriteValue(this.textBox.Text);
            writer.WriteEndElement();
            // Closing flushes the writer into outputBuilder, so it must come before ToString.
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

            // A ServiceName element at any depth matches, and the first one found fills the text
            // box, which also raises TextChanged.
            XPathNavigator nodeIntervalNode = navigator.SelectSingleNode("//ServiceName");
            if (nodeIntervalNode != null)
            {
                this.textBox.Text = nodeIntervalNode.Value;
            }
        }

        #endregion

        /// <summary>
        /// A name is valid when it has a non-whitespace character and contains no space.
        /// </summary>
        private bool ValidatePage()
        {
            if (string.IsNullOrWhiteSpace(this.textBox.Text))
            {
                return false;
            }
            // Only the space character is checked here: "myservice" passes and "my service" fails.
            if (this.textBox.Text.IndexOf(" ", StringComparison.InvariantCulture) > -1)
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
