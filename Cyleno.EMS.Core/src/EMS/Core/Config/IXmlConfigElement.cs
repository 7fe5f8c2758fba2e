/*
 * Configuration element set up from an XML node and its namespace manager.
 */
using System.Xml;

namespace Cyleno.EMS.Core.Config
{
    public interface IXmlConfigElement
    {
        void Init(XmlNode node, XmlNamespaceManager nsmanager);
    }
}
