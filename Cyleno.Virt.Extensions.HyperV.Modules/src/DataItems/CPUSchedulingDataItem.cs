/*
 * Holds a CPU scheduling measurement for one object, named by a type string and an ID, with its
 * average and maximum. It can also hold an averaged value together with the number of samples
 * behind it. GenerateItemXml writes six elements in a fixed order, and the XmlReader constructor
 * reads them back in that same order. A change on one side has to be made on the other too.
 */
using System.Globalization;
using System.Xml;
using Microsoft.EnterpriseManagement.HealthService;

namespace Cyleno.Virt.Extensions.HyperV.Modules.DataItems
{
    [MonitoringDataType()]
    public class CPUSchedulingDataItem : DataItemBase
    {

        private string m_type;
        private string m_ID;

        private double m_avgValue = 0;
        private double m_maxValue = 0;

        private double m_averagedValue = 0;
        private int m_numSamples = 0;

        /// <summary>
        /// Used when there is no averaged value. AveragedValue and NumSamples are set to -1, which
        /// GenerateItemXml writes as "-1.00" and "-1", so the XML shows -1 rather than leaving the
        /// elements out.
        /// </summary>
        public CPUSchedulingDataItem(string type, string ID, double avgValue, double maxValue)
            : base()
        {
            this.m_type = type;
            this.m_ID = ID;

            this.m_avgValue = avgValue;
            this.m_maxValue = maxValue;

            this.m_averagedValue = -1;
            this.m_numSamples = -1;
        }

        /// <summary>
        /// Full form with the averaged value and its sample count. Nothing is checked, so any
        /// count, including zero or a negative number, is stored as given.
        /// </summary>
        public CPUSchedulingDataItem(string type, string ID, double avgValue, double maxValue, double averagedValue, int numSamples)
            : base()
        {
            this.m_type = type;
            this.m_ID = ID;

            this.m_avgValue = avgValue;
            this.m_maxValue = maxValue;

            this.m_averagedValue = averagedValue;
            this.m_numSamples = numSamples;
        }

        public CPUSchedulingDataItem(XmlReader reader)
            : base(reader)
        {
            try
            {
                // ReadElementString returns the text of the named element and moves past it; an
                // empty element gives an empty string.
                this.m_type = reader.ReadElementString("Type");
                this.m_ID = reader.ReadElementString("ID");

                // ReadElementContentAsDouble with the element name reads the element text;
                // a missing or misnamed element raises XmlException, which becomes
                // MalformedDataItemException.
                this.m_avgValue = reader.ReadElementContentAsDouble("AvgValue", "");
                this.m_maxValue = reader.ReadElementContentAsDouble("MaxValue", "");

                this.m_averagedValue = reader.ReadElementContentAsDouble("AveragedValue", "");
                this.m_numSamples = reader.ReadElementContentAsInt("NumSamples", "");
            }
            catch (XmlException e)
            {
                throw new MalformedDataItemException(e.Message, e);
            }
        }

        protected override void GenerateItemXml(XmlWriter writer)
        {
            writer.WriteElementString("Type", this.m_type);
            writer.WriteElementString("ID", this.m_ID);
            writer.WriteElementString("AvgValue", this.m_avgValue.ToString("0.00", CultureInfo.InvariantCulture));
            writer.WriteElementString("MaxValue", this.m_maxValue.ToString("0.00", CultureInfo.InvariantCulture));
            // Written with two decimals like the other doubles, so a -1 marker from the short
            // constructor survives the round trip exactly.
            writer.WriteElementString("AveragedValue", this.m_averagedValue.ToString("0.00", CultureInfo.InvariantCulture));
            writer.WriteElementString("NumSamples", this.m_numSamples.ToString());
        }

        public override string DataItemTypeName
        {
            get
            {
                // Must equal the full name of this class; the literal does not change if the class
                // or namespace is renamed.
                return "Cyleno.Virt.Extensions.HyperV.Modules.DataItems.CPUSchedulingDataItem";
            }
        }

        public string Type
        {
            get
            {
                return m_type;
            }
        }

        public string ID
        {
            get
            {
                return m_ID;
            }
        }

        public double AvgValue
        {
            get
            {
                return m_avgValue;
            }
        }

        public double MaxValue
        {
            get
            {
                return m_maxValue;
            }
        }

        public double AveragedValue
        {
            get
            {
                return m_averagedValue;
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
