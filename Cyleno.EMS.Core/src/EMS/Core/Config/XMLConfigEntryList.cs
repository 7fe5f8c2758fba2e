/*
 * Builds typed configuration objects from an XML tree. XMLConfigEntry selects one target node
 * through its scope and hands it to each registered sub-element in registration order.
 * XMLConfigEntryList selects every node matching its scope and creates, initializes and keeps one
 * Element per node. Entries and lists nest, so a single Init on the outermost entry fills the
 * whole object graph.
 */
namespace Cyleno.EMS.Core.Config
{
    using System.Collections.Generic;
    using System.Xml;

    public sealed class XMLConfigEntryList<Element> : IXmlConfigElement, IEnumerable<Element>
        where Element : IXmlConfigElement, new()
    {
        private XMLConfigScope _scope;
        readonly List<Element> Elements = new List<Element>();

        public XMLConfigEntryList(params string[] path)
        {
            _scope = new XMLConfigScope(path);
        }

        void IXmlConfigElement.Init(XmlNode node, XmlNamespaceManager nsmanager)
        {
            List<XmlNode> nodes = SelectNodes(node, nsmanager);
            foreach (XmlNode each in nodes)
            {
                // A fresh Element per matched node; its own Init then selects within that node.
                Element element = new Element();
                element.Init(each, nsmanager);
                Elements.Add(element);
            }
        }

        private List<XmlNode> SelectNodes(XmlNode node, XmlNamespaceManager nsmanager)
        {
            return _scope.SelectNodes(node, nsmanager);
        }

        public IEnumerator<Element> GetEnumerator()
        {
            return this.Elements.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public abstract class XMLConfigEntry : IXmlConfigElement
    {
        private XMLConfigScope _scope;
        protected readonly List<IXmlConfigElement> Elements = new List<IXmlConfigElement>();

        protected XMLConfigEntry(string[] path)
        {
            _scope = new XMLConfigScope(path);
        }

        /// <summary>
        /// Sub-elements must be added before Init runs, which is why derived constructors call
        /// this.
        /// </summary>
        protected void SubElements(params IXmlConfigElement[] elements)
        {
            foreach (IXmlConfigElement each in elements)
            {
                Elements.Add(each);
            }
        }

        void IXmlConfigElement.Init(XmlNode node, XmlNamespaceManager nsmanager)
        {
            // Forwards to the protected virtual Init so derived entries can change how they load.
            Init(node, nsmanager);
        }

        protected virtual void Init(XmlNode node, XmlNamespaceManager nsmanager)
        {
            // Sub-elements receive this target node, not the node passed in, so their attribute
            // names are looked up on it; if SelectNode yields null, attribute values fall back to
            // their defaults.
            XmlNode targetNode = SelectTargetNode(node, nsmanager);
            foreach (IXmlConfigElement each in Elements)
            {
                each.Init(targetNode, nsmanager);
            }
        }

        protected XmlNode SelectTargetNode(XmlNode node, XmlNamespaceManager nsmanager)
        {
            return _scope.SelectNode(node, nsmanager);
        }
    }
}
