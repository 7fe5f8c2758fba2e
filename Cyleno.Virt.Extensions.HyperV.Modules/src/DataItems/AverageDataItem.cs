/*
 * Carries an average, one sample value and a sample count as a health-service data item.
 * GenerateItemXml turns them into three XML child elements, and the XmlReader constructor reads
 * them back. The two must keep the same element names and order, because the reader takes the
 * elements one after another.
 */
using System.Globalization;
using System.Xml;
using Microsoft.EnterpriseManagement.HealthService;

namespace Cyleno.Virt.Extensions.HyperV.Modules.DataItems
{
    [MonitoringDataType()]
    public class AverageDataItem : DataItemBase
    {

        private double m_avgValue = 0;
        private double m_sampleValue = 0;
        private int m_numSamples = 0;

        public AverageDataItem(double avgValue, double sampleValue, int numSamples)
            : base()
        {
            this.m_avgValue = avgValue;
            this.m_sampleValue = sampleValue;
            this.m_numSamples = numSamples;
        }

        /// <summary>
        /// Rebuilds an item from the XML that GenerateItemXml writes, starting wherever
        /// base(reader) leaves the reader. If an element is missing or out of place, the
        /// XmlException is rethrown as MalformedDataItemException, with the original as its inner
        /// exception.
        /// </summary>
        public AverageDataItem(XmlReader reader)
            : base(reader)
        {
            try
            {
                this.m_avgValue = reader.ReadElementContentAsDouble("AvgValue", "");
                this.m_sampleValue = reader.ReadElementContentAsDouble("SampleValue", "");
                this.m_numSamples = reader.ReadElementContentAsInt("NumSamples", "");
            }
            catch (XmlException e)
            {
                throw new MalformedDataItemException(e.Message, e);
            }
        }

        protected override void GenerateItemXml(XmlWriter writer)
        {
            // The "0.00" format rounds to two decimals, so 12.3456 is written as "12.35" and reads
            // back as 12.35, not the original value.
            writer.WriteElementString("AvgValue", this.m_avgValue.ToString("0.00", CultureInfo.InvariantCulture));
            writer.WriteElementString("SampleValue", this.m_sampleValue.ToString("0.00", CultureInfo.InvariantCulture));
            writer.WriteElementString("NumSamples", this.m_numSamples.ToString());
        }

        public override string DataItemTypeName
        {
            get
            {
                return "Cyleno.Virt.Extensions.HyperV.Modules.DataItems.AverageDataItem";
            }
        }

        public double AvgValue
        {
            get
            {
                return m_avgValue;
            }
        }

        public double SampleValue
        {
            get
            {
                return m_sampleValue;
            }
        }

        public int NumSamples
        {
            get
            {
                return m_numSamples;
            }
        }

    }
}
