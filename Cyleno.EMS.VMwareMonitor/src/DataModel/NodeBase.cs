/*
 * Base for every node in the virtual infrastructure tree. Each node keeps an id, the raw
 * PropertySet it was built from, and a list of calculated attribute definitions. InitAttributes
 * evaluates those definitions against the property set, and each definition that has an owner node
 * writes its value into that node's Attributes. Subclasses register definitions in their
 * constructors through SetCalculateAttributes, and GetNodeType gives their kind, which drives
 * filtering, root lookup and ToString.
 */
using System;
using System.Collections.Generic;
using Cyleno.EMS.Common.ADT;
using Cyleno.EMS.Common.Utils;
using VimApi50;

namespace Cyleno.EMS.VMwareMonitor.DataModel
{
    internal abstract class NodeBase : BaseTreeNode<NodeBase>
    {
        public readonly AttributeDefinition<string, string> NameAttr;

        private string m_id;

        private PropertySet m_propertySet;

        private AttributeCollection<NodeBase> m_attributeList;

        private List<AttributeDefinitionBase> m_calculateAttributes = new List<AttributeDefinitionBase>();

        public abstract NodeType GetNodeType();

        public NodeBase(string id, PropertySet propertySet)
        {
            // An empty id is rejected as well as a null one.
            Assert.ArgumentNotNullOrEmpty(id, "id");
            Assert.ArgumentNotNull(propertySet, "propertySet");

            m_id = id;
            m_propertySet = propertySet;

            // NameAttr has no OwnerNode, so Init fills the value behind Name but adds nothing to
            // Attributes.
            this.SetCalculateAttributes(
                this.NameAttr = new AttributeDefinition<string, string>("name", Helpers.Dummy));

            m_attributeList = new AttributeCollection<NodeBase>(this);
        }
        
        public string ID { get { return m_id; } }

        public string Name { get { return (string)this.NameAttr; } }

        public int NumbeOfSubNodes
        {
            get
            {
                int count = 0;
                foreach (var child in BaseTreeTraversal<NodeBase>.Traverse(this))
                {
                    count++;
                }
                return count;
            }
        }

        public AttributeCollection<NodeBase> Attributes
        {
            get
            {
                return m_attributeList;
            }
        }

        /// <summary>
        /// Keeps the nodes whose GetNodeType equals nodeType; visitSubNodes is always true, so
        /// matches below non-matching nodes are found too.
        /// </summary>
        public IEnumerable<NodeBase> GetFilteredByNodeType(NodeType nodeType)
        {
            BaseTreeTraversal<NodeBase>.TraversalStrategy ts =
                (NodeBase node, out bool includeInResultSet, out bool visitSubNodes) =>
                {
                    visitSubNodes = true;
                    includeInResultSet = node.GetNodeType() == nodeType;
                };
            return BaseTreeTraversal<NodeBase>.Traverse(this, ts);
        }

        /// <summary>
        /// Returns this node if it is the root, otherwise the nearest ancestor of type Root, or
        /// null when no ancestor is a root.
        /// </summary>
        public NodeBase RootNode
        {
            get
            {
                if (this.GetNodeType() == NodeType.Root)
                {
                    return this;
                }

                for (NodeBase parent = this.Parent; parent != null; parent = parent.Parent)
                {
                    if (parent.GetNodeType() == NodeType.Root)
                    {
                        return parent;
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Instantiates nodeType.NodeImplType through a constructor taking (string, PropertySet)
        /// and adds it as a child; the as cast yields null for a type that does not derive from
        /// NodeBase.
        /// </summary>
        public NodeBase Create(NodeType nodeType, string id, PropertySet propertySet)
        {
            var childNode = this.Add(Activator.CreateInstance(nodeType.NodeImplType, 
                    new object[] {id, propertySet}) as NodeBase);
            
            return childNode;
        }


        protected void SetCalculateAttributes(params AttributeDefinitionBase[] attrDefArray)
        {
            m_calculateAttributes.AddRange(attrDefArray);
        }

        /// <summary>
        /// Init is one-shot per definition, so repeating this adds no duplicate attributes.
        /// </summary>
        protected internal void InitAttributesDeep()
        {
            foreach(var node in BaseTreeTraversal<NodeBase>.Traverse(this))
            {
                node.InitAttributes();
            }
        }

        protected IEnumerable<NodeBase> EnumerateChilds()
        {
            return BaseTreeTraversal<NodeBase>.Traverse(this);
        }

        internal void InitAttributes()
        {
            foreach(var attrDef in m_calculateAttributes)
            {
                attrDef.Init(this.PropertySet);
            }
        }

        private PropertySet PropertySet
        {
            get
            {
                return m_propertySet;
            }
        }

        #region  Overrided members.
        /// <summary>
        /// Formats as [type:id:name] through StringExt.SaveConcat.
        /// </summary>
        public override string ToString()
        {
            return StringExt.SaveConcat("[", GetNodeType(), ":", ID, ":",Name,"]");
        }
        #endregion
    }
}
