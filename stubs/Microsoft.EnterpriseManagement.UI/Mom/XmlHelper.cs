// Stand-in for the console's XML helpers: module configuration is a fragment of elements.
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.XPath;

namespace Microsoft.EnterpriseManagement.Mom.Internal.UI.Common
{
    public static class XmlHelper
    {
        public static XPathDocument CreateXPathDocument(string xml)
        {
            return new XPathDocument(XmlReader.Create(new StringReader(xml), new XmlReaderSettings { ConformanceLevel = ConformanceLevel.Fragment }));
        }

        public static XmlWriter CreateXmlWriter(StringBuilder output)
        {
            return XmlWriter.Create(output, new XmlWriterSettings { ConformanceLevel = ConformanceLevel.Fragment, OmitXmlDeclaration = true });
        }
    }
}

namespace Microsoft.EnterpriseManagement.Mom.Internal.UI.Controls
{
    /// <summary>Stand-in for the console's section heading of a wizard page.</summary>
    public class PageSectionLabel : System.Windows.Forms.Label
    {
    }
}
