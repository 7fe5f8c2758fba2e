/*
 * Carries one performance counter reading for a virtual machine: the object, counter and instance
 * names that identify the counter, its value, and the VM ID. It is written to five XML elements
 * and read back from them in the same order.
 */
using System.Globalization;
using System.Xml;
using Microsoft.EnterpriseManagement.HealthService;

namespace Cyleno.Virt.Extensions.HyperV.Modules.DataItems
{
    [MonitoringDataType()]
    public class VMPerfDataItem : DataItemBase
    {

        private string m_objectName;
        private string m_counterName;
        private string m_instanceName;
        private double m_value;
        private string m_vmID;

        public VMPerfDataItem(string objectName, string counterName, string instanceName, double value, string vmID) : base()
        {
            this.m_objectName = objectName;
            this.m_counterName = counterName;
            this.m_instanceName = instanceName;
            this.m_value = value;
            this.m_vmID = vmID;
        }

        /// <summary>
        /// Value is read with ReadElementContentAsDouble, which follows XML number rules instead of
        /// a culture, while the names and VMID are read as plain strings. An XmlException from a
        /// missing or out-of-place element becomes MalformedDataItemException.
        /// </summary>
        public VMPerfDataItem(XmlReader reader)
            : base(reader)
        {
            try
            {
                this.m_objectName = reader.ReadElementString("ObjectName");
                this.m_counterName = reader.ReadElementString("CounterName");
                this.m_instanceName = reader.ReadElementString("InstanceName");

                this.m_value = reader.ReadElementContentAsDouble("Value", "");

                // VMID comes after Value to match the write order in GenerateItemXml. Reading it
                // earlier would fail, because the reader would be sitting on a different element.
                this.m_vmID = reader.ReadElementString("VMID");
            }
            catch (XmlException e)
            {
                throw new MalformedDataItemException(e.Message, e);
            }
        }

        protected override void GenerateItemXml(XmlWriter writer)
        {
            writer.WriteElementString("ObjectName", this.m_objectName);
            writer.WriteElementString("CounterName", this.m_counterName);
            writer.WriteElementString("InstanceName", this.m_instanceName);
            // The counter value is rounded to two decimals, so a reading of 0.004 is written as
            // "0.00" and reads back as zero.
            writer.WriteElementString("Value", this.m_value.ToString("0.00", CultureInfo.InvariantCulture));
            writer.WriteElementString("VMID", this.m_vmID);
        }

        public override string DataItemTypeName
        {
            get
            {
                return "Cyleno.Virt.Extensions.HyperV.Modules.DataItems.VMPerfDataItem";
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

        public double Value
        {
            get
            {
                return m_value;
            }
        }

        public string VMID
        {
            get
            {
                return m_vmID;
            }
        }

    }
}
