/*
 * Writes a Topology as an XML snapshot file whose stylesheet instruction points at omtopology.xsl
 * under the branding XSL home. save writes the header and root element, then saveTree walks the
 * tree depth-first from topo.Root and calls saveNode for each node it keeps. ComputeResource nodes
 * that have children, and resource pools whose parent is neither a pool nor a vApp, are not
 * written, and their children take the skipped node's parent instead. Ids of skipped pools go into
 * _removedNodes so saveNode can drop resourcePoolId properties naming them, which only works for
 * nodes visited after that pool.
 */
using ixtaNex.FrontEnds;
using ixtaNex.Utils;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security;

namespace ixtaNex.FrontEnds
{
    /// <summary>
    /// OmTopology provides a file format to svae the topology snapshot.
    /// An XSL is also provided to render the topology as graphical images and hyperlinks.
    /// </summary>
    
    public class OmTopology
    {
        public const string NL = "\r\n";

        // keep
        //     resource pool that is removed
        private Hashtable _removedNodes = new Hashtable();

        /// <summary>
        /// HostDisk is filtered by default: such nodes are not written, though their subtrees still
        /// are.
        /// </summary>
        public OmTopology()
        {
            _filterNode.Add(TopologyNode.NodeTypeEnum.HostDisk);
        }

        private List<TopologyNode.NodeTypeEnum> _filterNode = new List<TopologyNode.NodeTypeEnum>();

        // saving
        public void save(Topology topo, String pathname)
        {
            try
            {
                // Passing false overwrites any existing file; this constructor writes UTF-8,
                // matching the declared encoding.
                StreamWriter writer = new StreamWriter(pathname, false);
                writer.WriteLine("<?xml version='1.0' encoding='utf-8'?>");
                String serverHome = Branding.getInstance().XSL_HOME;
                writer.WriteLine("<?xml-stylesheet type='text/xsl' href='" + serverHome + "omtopology.xsl' ?>");
                writer.WriteLine("<omTopology datetime='" + DateTimeUtil.Now().ToString() + "' >");
                saveTree(writer, topo, null, topo.Root);
                writer.WriteLine("</omTopology>");
                writer.Close();
            }

            catch (Exception e)
            {
                // Logs to the console and rethrows, so a failed save still reaches the caller.
                Console.WriteLine("Save failed, " + e.Message + ", " + e.StackTrace);
                throw e;
            }
        }

        private void saveTree(StreamWriter writer, Topology topo, TopologyNode parent, TopologyNode node)
        {
            List<TopologyNode> children = topo.GetDirectChildren(node);

            //don't save local host
            if (node.Type == TopologyNode.NodeTypeEnum.ComputeResource && null != children)
            {
                // A ComputeResource whose children list is null falls through and is written like
                // any other node.
                foreach (TopologyNode child in children)
                    saveTree(writer, topo, parent, child);
                return;
            }
            // don't save the resource pool that is direct children of VApp/ResourcePool.
            else if (node.Type == TopologyNode.NodeTypeEnum.ResourcePool
                && node.Parent.Type != TopologyNode.NodeTypeEnum.ResourcePool && node.Parent.Type != TopologyNode.NodeTypeEnum.VirtualApp)
            {
                // Only the key matters, since Hashtable.Contains tests keys. Node.Parent must be
                // non-null for any ResourcePool reaching this branch. The set is never cleared, so
                // ids accumulate across saves on one instance.
                _removedNodes[node.Id] = null;
                if (null != children)
                {
                    foreach (TopologyNode child in children)
                        saveTree(writer, topo, parent, child);
                }
                return;
            }

            if (!string.IsNullOrEmpty(node.GetUID))
            {
                // Removes every occurrence of the UID and stores the result on the node itself, so
                // the node keeps the shortened id after saving.
                node.Id = node.Id.Replace(node.GetUID, "");
            }

            // A filtered node is not written, but its children are still walked with this node
            // passed as their parent.
            if (!(_filterNode.Contains(node.Type)))
            {
                saveNode(writer, node, (parent == null) ? (string)null : parent.Id);
            }

            //save node's children
            if (null != children)
                foreach (TopologyNode child in children)
                    saveTree(writer, topo, node, child);
        }

        private void saveNode(StreamWriter writer, TopologyNode node, String parentId)
        {
            // begin and id, type, parent, name
            writer.WriteLine("<topologyNode id='{0}'\r\n        type='{1}'\r\n        parent='{2}'\r\n        name='{3}' >",
                XML_UTF8.encode(node.Id), node.Type, (parentId == null) ? "" : parentId, XML_UTF8.encode(node.Name));

            // commonly defined attributes
            PropertyInfo[] infos = typeof(Topology.Property).GetProperties();
            // Each public property declared on Topology.Property is looked up on the node by its
            // name; null means absent, while an empty string is still written.
            foreach (PropertyInfo info in infos)
            {
                string attribute = node.GetProperty(info.Name);

                if (attribute != null)
                {
                    // special case to handle for resource pool children
                    if (info.Name == Topology.Property.resourcePoolId.Name
                        && _removedNodes.Contains(attribute))
                        continue;

                    writer.WriteLine("    <property><name>{0}</name><value>{1}</value></property>", info.Name, XML_UTF8.encode(attribute));
                }
            }

            // customized attributes
            foreach (TopologyNodeProperty property in node.CustomAttributes)
            {
                string name = property.Name;
                string value = property.Value;

                // Custom attributes with an empty name or an empty value are skipped.
                if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(value))
                    writer.WriteLine("    <property><name>{0}</name><value>{1}</value></property>", XML_UTF8.encode(name), XML_UTF8.encode(value));
            }

            writer.WriteLine("</topologyNode>");
        }
    }
}
