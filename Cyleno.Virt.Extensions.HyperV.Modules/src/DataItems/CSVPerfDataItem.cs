/*
 * Holds one performance counter reading tied to a disk and a volume as a health-service data item
 * that can be written to XML and rebuilt from it. The value constructor stores its arguments
 * unchanged, while the XmlReader constructor first runs the base constructor with the same reader
 * and then reads six child elements in the order GenerateItemXml writes them. Any XmlException
 * raised while reading is rethrown as MalformedDataItemException. The properties only return the
 * stored fields.
 */
using System.Globalization;
using System.Xml;
using Microsoft.EnterpriseManagement.HealthService;

namespace Cyleno.Virt.Extensions.HyperV.Modules.DataItems
{
    [MonitoringDataType()]
    public class CSVPerfDataItem : DataItemBase
    {

        /// <summary>
        /// The fields are assigned only in the constructors; no member here changes them
        /// afterwards.
        /// </summary>
        private string m_objectName;
        private string m_counterName;
        private string m_instanceName;
        private double m_value;

        private string m_diskID;
        private string m_volumeID;

        /// <summary>
        /// One performance counter sample tied to a disk and a volume identifier.
        /// </summary>
        public CSVPerfDataItem(string objectName, string counterName, string instanceName, double value, string diskID, string volumeID) : base()
        {
            this.m_objectName = objectName;
            this.m_counterName = counterName;
            this.m_instanceName = instanceName;
            this.m_value = value;
            this.m_diskID = diskID;
            this.m_volumeID = volumeID;
        }

        /// <summary>
        /// Element order must match GenerateItemXml: ObjectName, CounterName, InstanceName, Value,
        /// DiskID, VolumeID.
        /// </summary>
        public CSVPerfDataItem(XmlReader reader)
            : base(reader)
        {
            try
            {
                // ReadElementString with a name throws XmlException when the current element has a
                // different name, so swapping two writes without swapping these reads breaks every
                // read.
                this.m_objectName = reader.ReadElementString("ObjectName");
                this.m_counterName = reader.ReadElementString("CounterName");
                this.m_instanceName = reader.ReadElementString("InstanceName");

                // Value is parsed as xs:double content; text that is not a valid double raises an
                // XmlException and so becomes MalformedDataItemException.
                this.m_value = reader.ReadElementContentAsDouble("Value", "");

                // DiskID and VolumeID are taken as plain text with no format check.
                this.m_diskID = reader.ReadElementString("DiskID");
                this.m_volumeID = reader.ReadElementString("VolumeID");
            }
            catch (XmlException e)
            {
                throw new MalformedDataItemException(e.Message, e);
            }
        }

        protected override void GenerateItemXml(XmlWriter writer)
        {
            // WriteElementString escapes markup characters in these strings, and ReadElementString
            // restores them, so text survives the round trip.
            writer.WriteElementString("ObjectName", this.m_objectName);
            writer.WriteElementString("CounterName", this.m_counterName);
            writer.WriteElementString("InstanceName", this.m_instanceName);
            // Two decimals in the invariant culture: a counter value of 1234.5678 is sent as
            // "1234.57".
            writer.WriteElementString("Value", this.m_value.ToString("0.00", CultureInfo.InvariantCulture));
            writer.WriteElementString("DiskID", this.m_diskID);
            writer.WriteElementString("VolumeID", this.m_volumeID);
        }

        /// <summary>
        /// This literal is the namespace-qualified class name; moving or renaming the class without
        /// editing it puts the two out of step.
        /// </summary>
        public override string DataItemTypeName
        {
            get
            {
                return "Cyleno.Virt.Extensions.HyperV.Modules.DataItems.CSVPerfDataItem";
            }
        }

        public string ObjectName
        {
            get
            {
                return m_objectName;
            }
        }

        public string CounterName
        {
            get
            {
                return m_counterName;
            }
        }

        public string InstanceName
        {
            get
            {
                return m_instanceName;
            }
        }

        /// <summary>
        /// After an XML round trip this holds at most two decimals, because GenerateItemXml rounds
        /// before writing.
        /// </summary>
        public double Value
        {
            get
            {
                return m_value;
            }
        }

        public string DiskID
        {
            get
            {
                return m_diskID;
            }
        }

        public string VolumeID
        {
            get
            {
                return m_volumeID;
            }
        }

    }
}
