/*
 * Lets the user pick which extensions from the setup configuration are imported or upgraded,
 * showing each visible extension as a top-level node in a feature tree. DialogAction rebuilds the
 * tree from the configuration, then applies the dependency rules: an extension whose required
 * extensions are all deselected is unchecked and locked. Clicks in the tree write the node's
 * checked state back into the extension state by index and re-run the rules for that extension.
 * The configuration's extension states hold the data, and the tree mirrors them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Cyleno.Setup.Common.Controls;
using Cyleno.Setup.Common.Foundation;
using Cyleno.Setup.GaltaZo.Model;

namespace Cyleno.Setup.GaltaZo.Dialogs
{
    public partial class MpSelectionDialog
        : Form, ICustomDialog
    {
        private readonly VmDialogEngineParameter m_dialogEngineParam;
        private readonly VmPropertyHandler m_propertyHandler;

        public MpSelectionDialog(VmDialogEngineParameter dialogEngineParam, VmPropertyHandler propertyHandler)
        {
            m_propertyHandler = propertyHandler;
            m_dialogEngineParam = dialogEngineParam;

            InitializeComponent();
        }

        /// <summary>
        /// The order matters. Clearing first keeps repeat visits from duplicating nodes.
        /// Dependencies run after population so FindFeature can find the nodes to lock. Selecting
        /// the first node last fills the description label through AfterSelect.
        /// </summary>
        public void DialogAction()
        {
            featureTreeViewMpSelection.ClearTree();
            PopulateExtensions();
            ProcessDependenciesForAllExtensions();
            SelectDefaultNode();
        }

        /// <summary>
        /// Nothing is selected on an empty tree, for example when every extension is hidden, so the
        /// label keeps its designer text.
        /// </summary>
        private void SelectDefaultNode()
        {
            if (featureTreeViewMpSelection.Nodes.Count > 0)
                featureTreeViewMpSelection.SelectedNode = featureTreeViewMpSelection.Nodes[0];
        }

        /// <summary>
        /// Calls the dependency pass once per extension index from 0 upward; each call looks at the
        /// extensions that require that index.
        /// </summary>
        private void ProcessDependenciesForAllExtensions()
        {
            for (int extensionIndex = 0; extensionIndex < m_dialogEngineParam.SetupConfiguration.ExtensionsCount; extensionIndex++)
            {
                ProcessExtensionDependencies(extensionIndex);
            }
        }

        public string GetCustomDialog(int nProductIndex)
        {
            return string.Empty;
        }

        public List<object> GetDialogData()
        {
            return new List<object>();
        }

        public WizardPage GetWizardPage()
        {
            return MpSelectionPage;
        }

        private void DeselectAllExtensions()
        { 
            for (int extensionIndex = 0; extensionIndex < m_dialogEngineParam.SetupConfiguration.ExtensionsCount; extensionIndex++)
            {
                m_dialogEngineParam.SetupConfiguration.GetExtensionState(extensionIndex).IsSelected = false;
            }
        }

        /// <summary>
        /// The page appears only during an upgrade. If item 0 of the configuration is false, or its
        /// related product's major version is 6, every extension is deselected before this returns
        /// false, so calling it changes state as well as reporting it.
        /// </summary>
        public bool IsDialogEnabled()
        {
            if (m_dialogEngineParam.SetupConfiguration.Upgrade)
            {
                if (!m_dialogEngineParam.SetupConfiguration[0] || (m_dialogEngineParam.SetupConfiguration.GetRelatedProductVersion(0).Major == 6))
                {
                    DeselectAllExtensions();
                    return false;
                }
                return true;
            }
            return false;
        }

        public bool IsDialogPropertiesValid()
        {
            return true;
        }

        public void SetDialogData(List<object> lstData)
        {
        }


        /// <summary>
        /// Hidden extensions get no node but keep their state. ProductIndex stores the extension
        /// index, which the click handler uses to reach the state again; the initial check mark
        /// copies IsSelected.
        /// </summary>
        private void PopulateExtensions()
        {
            for (int extensionIndex = 0; extensionIndex < m_dialogEngineParam.SetupConfiguration.ExtensionsCount; extensionIndex++)
            {
                var extensionInfo = m_dialogEngineParam.SetupConfiguration.GetExtensionInfo(extensionIndex);
                var extensionState = m_dialogEngineParam.SetupConfiguration.GetExtensionState(extensionIndex);

                if (extensionState.IsVisible)
                {

                    var featureInfo = new FeatureInfo
                    {
                        FeatureTitle = extensionInfo.Title,
                        FeatureDescription = extensionInfo.Description,
                        AllowChange = true,
                        FeatureState = extensionState.IsSelected
                            ? FeatureInfo.enFeatureState.FS_LOCAL
                            : FeatureInfo.enFeatureState.FS_ABSENT,
                        IsExtension = true,
                        FeatureID = extensionInfo.Id,
                        ProductIndex = extensionIndex
                    };

                    featureTreeViewMpSelection.AddFeature(null, featureInfo);
                }
            }
        }

        private void featureTreeViewMpSelection_AfterSelect(object sender, TreeViewEventArgs e)
        {
            var featureInfo = e.Node.Tag as FeatureInfo;
            if (featureInfo != null)
            {
                lblComponentDescription.Text = featureInfo.FeatureDescription;
            }
        }

        /// <summary>
        /// The node's checked state is stored first so the dependency pass below reads the new
        /// value.
        /// </summary>
        private void featureTreeViewMpSelection_ContextMenuClicked(object sender, TreeViewEventArgs e)
        {
            var featureInfo = e.Node.Tag as FeatureInfo;
            if (featureInfo != null)
            {
                m_dialogEngineParam.SetupConfiguration.GetExtensionState(featureInfo.ProductIndex).IsSelected =
                    featureTreeViewMpSelection.IsFeatureSelected(e.Node);
                ProcessExtensionDependencies(featureInfo.ProductIndex);
            }
        }

        /// <summary>
        /// Each extension i whose RequiredExtensions contains extensionIndex stays available while
        /// at least one of its required extensions is selected. For example, if 2 requires 0 and 1
        /// and the user clears 0 while 1 is selected, 2 stays changeable. If both are cleared, 2 is
        /// deselected and its node locked. This call does not pass the change on to extensions that
        /// require i.
        /// </summary>
        private void ProcessExtensionDependencies(int extensionIndex)
        {
            for (int i = 0; i < m_dialogEngineParam.SetupConfiguration.ExtensionsCount; i++)
            {
                var count = m_dialogEngineParam.SetupConfiguration.GetExtensionInfo(i);
                if (count.RequiredExtensions.Contains(extensionIndex))
                {
                    // This is null when extension i is hidden and has no node; its state is still
                    // cleared below.
                    var node = featureTreeViewMpSelection.FindFeature(count.Id, null);
                    var state =
                        count.RequiredExtensions.Select((int index) => m_dialogEngineParam.SetupConfiguration.GetExtensionState(index))
                            .Any(
                                (extensionState) =>
                                    extensionState.IsSelected);
                    if (!state)
                    {
                        m_dialogEngineParam.SetupConfiguration.GetExtensionState(i).IsSelected = false;
                        if (node != null)
                        {
                            ((FeatureInfo) node.Tag).AllowChange = false;
                            featureTreeViewMpSelection.DeselectFeature(node);
                        }
                    }
                    else if (node != null)
                    {
                        ((FeatureInfo) node.Tag).AllowChange = true;
                    }
                }
            }
        }
    }
}
