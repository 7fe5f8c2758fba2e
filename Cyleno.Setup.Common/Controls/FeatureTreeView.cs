using System;
using System.Drawing;
using System.Windows.Forms;
using Cyleno.Setup.Common.Foundation;

namespace Cyleno.Setup.Common.Controls
{
    /// <summary>
    /// A tree of features, one node a feature with its FeatureInfo as Tag. A node's context menu
    /// chooses whether the feature is installed; a choice raises ContextMenuClicked. A feature
    /// that does not allow change keeps its state. Features that are not installed are greyed.
    /// </summary>
    public class FeatureTreeView : TreeView
    {
        private readonly ContextMenuStrip m_menu = new ContextMenuStrip();
        private TreeNode m_menuNode;

        public FeatureTreeView()
        {
            m_menu.Items.Add("Will be installed", null, (sender, e) => ChangeFeature(FeatureInfo.enFeatureState.FS_LOCAL));
            m_menu.Items.Add("Will not be installed", null, (sender, e) => ChangeFeature(FeatureInfo.enFeatureState.FS_ABSENT));
        }

        public event EventHandler<TreeViewEventArgs> ContextMenuClicked;

        public void ClearTree()
        {
            Nodes.Clear();
        }

        public TreeNode AddFeature(TreeNode parent, FeatureInfo feature)
        {
            var node = new TreeNode(feature.FeatureTitle) { Tag = feature };
            (parent == null ? Nodes : parent.Nodes).Add(node);
            ShowState(node);
            return node;
        }

        /// <summary>
        /// Searches the nodes under start (the whole tree for null) for the feature with this id.
        /// </summary>
        public TreeNode FindFeature(string featureId, TreeNode start)
        {
            foreach (TreeNode node in start == null ? Nodes : start.Nodes)
            {
                if (((FeatureInfo)node.Tag).FeatureID == featureId)
                    return node;
                TreeNode found = FindFeature(featureId, node);
                if (found != null)
                    return found;
            }
            return null;
        }

        public bool IsFeatureSelected(TreeNode node)
        {
            return ((FeatureInfo)node.Tag).FeatureState == FeatureInfo.enFeatureState.FS_LOCAL;
        }

        public void DeselectFeature(TreeNode node)
        {
            ((FeatureInfo)node.Tag).FeatureState = FeatureInfo.enFeatureState.FS_ABSENT;
            ShowState(node);
        }

        protected override void OnNodeMouseClick(TreeNodeMouseClickEventArgs e)
        {
            base.OnNodeMouseClick(e);
            var feature = e.Node.Tag as FeatureInfo;
            if (feature != null && feature.AllowChange)
            {
                SelectedNode = m_menuNode = e.Node;
                m_menu.Show(this, e.Location);
            }
        }

        private void ChangeFeature(FeatureInfo.enFeatureState state)
        {
            ((FeatureInfo)m_menuNode.Tag).FeatureState = state;
            ShowState(m_menuNode);
            ContextMenuClicked?.Invoke(this, new TreeViewEventArgs(m_menuNode, TreeViewAction.ByMouse));
        }

        private static void ShowState(TreeNode node)
        {
            node.ForeColor = ((FeatureInfo)node.Tag).FeatureState == FeatureInfo.enFeatureState.FS_LOCAL ? SystemColors.WindowText : SystemColors.GrayText;
        }
    }
}
