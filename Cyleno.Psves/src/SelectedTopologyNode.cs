/*
 * Wraps a topology node chosen by the user, rejecting null, and exposes its path and type, plus
 * its data as a contract for internal callers.
 */
using System.Management.Automation;

namespace Cyleno.Psves
{
    /// <summary>
    /// Class that holds topology node that has been selected by user
    /// </summary>
    public sealed class SelectedTopologyNode
    {
        internal readonly TopologyNode Node;

        public SelectedTopologyNode(TopologyNode node)
        {
            if (node == null)
            { throw new System.ArgumentNullException("node"); }
            this.Node = node;
        }

        public string Path
        {
            get { return Node.Path; }
        }
        public string Type
        {
            get { return Node.Data.Type; }
        }
        /// <summary>
        /// Returns the node's data typed as the client API contract interface.
        /// </summary>
        internal Cyleno.EMS.ClientAPI.IContract Contract{
            get { return Node.Data; }
        }
    }
}
