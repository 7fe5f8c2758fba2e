using System;

namespace ixtaNex
{
    //Data class used to aid the Vmware ESX topology collector in building topologies and key to node mappings.
    public class TopologyTuple
    {
        /// <summary>
        /// Holds the parent's id rather than the parent node; linking them is left to the caller.
        /// </summary>
        public String parentId;     //Named member variable: Parent id
        public TopologyNode node;   //Named member variable: Topology node

        //Constructs the tuple from the parent id and a node
        public TopologyTuple(String parentId, TopologyNode node)
        {
            this.parentId = parentId;
            this.node = node;
        }
    }
}
