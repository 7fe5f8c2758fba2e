using System;
using System.Security.Cryptography;
using System.Text;

namespace Cyleno.ZentaRia.HyperV.Topology
{
    /// <summary>
    /// Identity of a topology node: its type and id. UUID is derived from both, so the same node
    /// gets the same UUID in every discovery.
    /// </summary>
    public struct NodeId : IEquatable<NodeId>
    {
        public readonly HVNodeType NodeType;
        public readonly string Id;
        public readonly Guid UUID;

        public NodeId(HVNodeType nodeType, string id)
        {
            NodeType = nodeType;
            Id = id;
            using (var md5 = MD5.Create())
            {
                UUID = new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(nodeType + "/" + id)));
            }
        }

        public bool Equals(NodeId other)
        {
            return UUID == other.UUID;
        }

        public override bool Equals(object obj)
        {
            return obj is NodeId && Equals((NodeId)obj);
        }

        public override int GetHashCode()
        {
            return UUID.GetHashCode();
        }

        public override string ToString()
        {
            return NodeType + ": " + Id;
        }
    }
}
