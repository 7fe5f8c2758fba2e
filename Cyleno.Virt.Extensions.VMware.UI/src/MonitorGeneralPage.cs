/*
 * Extends the built-in monitor general page: it sets the monitor's target class from the
 * TargetedType value in PageParamsXml and then runs the base page load.
 */
using System.Xml.XPath;

using Microsoft.EnterpriseManagement.Mom.Internal.UI.Common;

namespace Cyleno.Virt.Extensions.VMware.UI
{
    /// <summary>
    /// General Wizard Page
    /// </summary>
    public partial class MonitorGeneralPage : Microsoft.EnterpriseManagement.Internal.UI.Authoring.Pages.MonitorGeneralPage
    {
        public override void LoadPageConfig()
        {
            if (!string.IsNullOrEmpty(this.PageParamsXml))
            {
                XPathDocument configDoc = XmlHelper.CreateXPathDocument(this.PageParamsXml);
                XPathNavigator navigator = configDoc.CreateNavigator();

                #region Load target
                XPathNavigator targetTypeNode = navigator.SelectSingleNode("//TargetedType");
                if (targetTypeNode != null)
                {
                    var mp = this.MonitorContext.Monitor;
                    // A target that is already set is kept. Only a monitor with no target gets
                    // one, resolved from a "pack!class" string through ManagementPackClassFQN,
                    // which throws if the pack or class is absent.
                    if ((mp != null) && (mp.Target == null))
                    {
                        var target = new ManagementPackClassFQN(targetTypeNode.Value, ManagementGroup).ManagementPackClass;
                        mp.Target = target;
                    }
                }
                #endregion

            }

            // This runs last, so the target is already on the monitor when the base page loads.
            base.LoadPageConfig();
        }
        /// <summary>
        /// Propagates the input values to the monitor settings.
        /// </summary>
        /// <returns>A boolean value indicating whether the output is saved successfully</returns>
        public override bool SavePageConfig()
        {
            // The base result is discarded; this page always reports a successful save.
            base.SavePageConfig();
            return true;
        }
    }
}
