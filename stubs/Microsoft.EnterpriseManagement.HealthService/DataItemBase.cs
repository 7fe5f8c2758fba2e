// Stand-in for the Operations Manager agent's data item base: a data item travels as XML,
// <DataItem type="type name">, then the elements that the item writes, then </DataItem>.
using System.IO;
using System.Xml;

namespace Microsoft.EnterpriseManagement.HealthService
{
    public abstract class DataItemBase
    {
        protected DataItemBase()
        {
        }

        /// <summary>Reads the DataItem start element; the item reads its own elements after it.</summary>
        protected DataItemBase(XmlReader reader)
        {
            try
            {
                reader.MoveToContent();
                reader.ReadStartElement("DataItem");
                reader.MoveToContent();
            }
            catch (XmlException e)
            {
                throw new MalformedDataItemException(e.Message, e);
            }
        }

        public abstract string DataItemTypeName { get; }

        protected abstract void GenerateItemXml(XmlWriter writer);

        public string GetItemXml()
        {
            var text = new StringWriter();
            using (var writer = XmlWriter.Create(text, new XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                writer.WriteStartElement("DataItem");
                writer.WriteAttributeString("type", DataItemTypeName);
                GenerateItemXml(writer);
                writer.WriteEndElement();
            }
            return text.ToString();
        }

        public override string ToString()
        {
            return GetItemXml();
        }
    }
}
