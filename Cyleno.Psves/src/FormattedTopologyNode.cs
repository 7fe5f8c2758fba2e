/*
 * Holds one display row of a formatted topology: its owning list, node type, optional topology
 * node and the text that ToString returns, built once in the constructor.
 */
using System;
using System.Text;

namespace Cyleno.Psves
{
    /// <summary>
    /// Represents current node in the formatted topology tree
    /// </summary>
    public sealed class FormattedTopologyNode
    {
        /// <summary>
        /// Owner and type are required; node is null for the server row, and a null indent is
        /// treated as empty.
        /// </summary>
        internal FormattedTopologyNode(FormattedTopology owner, string type, string nodeName, TopologyNode node, string indent)
        {
            if (owner == null)
            { throw new ArgumentNullException("owner"); }
            if (type == null)
            { throw new ArgumentNullException("type"); }

            _owner = owner;
            _nodetype = type;
            _node = node;
            _indent = indent ?? string.Empty;

            // Rows with a node show a checkbox taken from Data.Enabled, so indent "│ ├─" and an
            // enabled node named esx01 give "│ ├─[X] esx01"; the server row is only indent plus
            // name.
            if (_node != null)
            {
                _tostring = new StringBuilder(_indent).Append("[").Append(_node.Data.Enabled ? "X" : " ").Append("] ").Append(nodeName).ToString();
            }
            else
            {
                _tostring = new StringBuilder(_indent).Append(nodeName).ToString();
            }
        }
        public FormattedTopology Owner
        {
            get { return _owner; }
        }
        /// <summary>
        /// The type of node.
        /// </summary>
        public string Type
        {
            get { return _nodetype; }
        }
        /// <summary>
        /// monitoring group of node.
        /// </summary>
        public string MonitoringGroup
        {
            // The server row has no node, so it reports an empty group.
            get { return _node != null ? _node.Data.MonitoringGroup : string.Empty; }
        }
        public override string ToString()
        {
            return _tostring;
        }

        private string _nodetype;

        private FormattedTopology _owner;

        private TopologyNode _node;

        private string _indent;

        private string _tostring;
    }
}
