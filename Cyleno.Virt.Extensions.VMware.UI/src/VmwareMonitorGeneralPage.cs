/*
 * Extends the built-in monitor general page with a drop-down of the classes in
 * VmwareClassParamIndexSet, from which the user picks the monitor target. LoadPageConfig fills the
 * list, may set the monitor target from PageParamsXml, preselects the entry for TargetedType and
 * computes validity, then loads the base page. Choosing an entry updates TargetedType and sets the
 * selection flag, and SavePageConfig shows an error and stops unless the page validates.
 */
using System;
using System.Linq;
using System.Xml.XPath;

using Microsoft.EnterpriseManagement.Mom.Internal.UI.Common;
using Microsoft.EnterpriseManagement.Configuration;

namespace Cyleno.Virt.Extensions.VMware.UI
{
    /// <summary>
    /// General Wizard Page
    /// </summary>
    public partial class VmwareMonitorGeneralPage : Microsoft.EnterpriseManagement.Internal.UI.Authoring.Pages.MonitorGeneralPage
    {
        public override void LoadPageConfig()
        {

            #region Load Vmware classes
            LoadVmwareClassCombo();
            #endregion

            if (!string.IsNullOrEmpty(this.PageParamsXml))
            {
                XPathDocument configDoc = XmlHelper.CreateXPathDocument(this.PageParamsXml);
                XPathNavigator navigator = configDoc.CreateNavigator();

                #region Load target
                XPathNavigator targetTypeNode = navigator.SelectSingleNode("//TargetedType");
                if (targetTypeNode != null)
                {
                    var mp = this.MonitorContext.Monitor;
                    if ((mp != null) && (mp.Target == null))
                    {
                        var target = new ManagementPackClassFQN(targetTypeNode.Value, ManagementGroup).ManagementPackClass;
                        mp.Target = target;
                    }
                }
                #endregion

            }

            #region Specify classes in combobox

            // The combo items and GetClassNames come from the same table in the same order, so a
            // position in one matches the other. A name that is not in the table gives -1, which
            // leaves nothing selected. Selecting a real index raises SelectedValueChanged, which
            // sets TargetedType and the selection flag.
            VmwareClassCombo.SelectedIndex = VmwareClassParamIndexSet.GetClassNames().IndexOf(TargetedType.Name);
            this.IsConfigValid = this.ValidatePage();
            #endregion

            base.LoadPageConfig();
        }
        /// <summary>
        /// Propagates the input values to the monitor settings.
        /// </summary>
        /// <returns>A boolean value indicating whether the output is saved successfully</returns>
        public override bool SavePageConfig()
        {

            if (ValidatePage())
            {
                if (!base.SavePageConfig())
                {
                    return false;
                }
                return true;
            }
            else
            {
           
                // An invalid page shows this message and does not call the base save.
                string strmsg = string.Format(
                    "Please select one of the supported Cyleno MP Classes for the monitor target");
                this.DisplayErrorMessage(strmsg);
                return false;
            }
        }

        private void LoadVmwareClassCombo()
        {
            var ms = this.ManagementGroup;
            // Each supported name is resolved in the Cyleno.Virt.Extensions.VMware.Library pack,
            // with one lookup per class. The query runs only at ToArray, after the list is
            // cleared, so a missing pack or class throws ObjectNotFoundException and leaves the
            // list empty.
            var classes = VmwareClassParamIndexSet.GetClassNames().Select(n => new ManagementPackClassFQN("Cyleno.Virt.Extensions.VMware.Library" + '!' + n, ms).ManagementPackClass);
            VmwareClassCombo.Items.Clear();
            VmwareClassCombo.Items.AddRange(classes.ToArray());
            // The items are ManagementPackClass objects, shown by their DisplayName.
            VmwareClassCombo.DisplayMember = "DisplayName";
        }

        private void VmwareClassCombo_SelectedValueChanged(object sender, EventArgs e)
        {
            var source = (System.Windows.Forms.ComboBox)sender;
            SetTarget((ManagementPackClass)source.SelectedItem);
            _comboselected = true;
        }
        private void SetTarget(ManagementPackClass target)
        { 
            // A cleared selection passes null and leaves TargetedType unchanged.
            if ((target != null))
            { 
                TargetedType = target;
                
            }
        }

        private bool ValidatePage()
        {
            // Once an entry has been picked, either by the user or by the preselection, the page
            // counts as valid.
            if (_comboselected)
            {
                return true;
            }

            // Otherwise the targeted type's ENU display name is searched for among the combo
            // items.
            if (VmwareClassCombo.Items.IndexOf(TargetedType.GetDisplayString("ENU").Name) == -1)
            {
                return false;
            }

            return true;
        }
    }
}
