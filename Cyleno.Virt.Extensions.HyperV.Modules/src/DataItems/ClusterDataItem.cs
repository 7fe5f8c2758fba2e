/*
 * Carries a cluster name with its CPU and memory use percentages as a data item. It is written to
 * and read from XML as three elements in the order Name, CPUUsedPct, MemUsedPct.
 */
using System;
using System.Globalization;
using System.Xml;
using Microsoft.EnterpriseManagement.HealthService;

namespace Cyleno.Virt.Extensions.HyperV.Modules.DataItems
{
    [MonitoringDataType()]
    public class ClusterDataItem : DataItemBase
    {

        private string m_name;

        private double m_cpuUsedPct;
        private double m_memUsedPct;

        public ClusterDataItem(string name, double cpuUsedPct, double memUsedPct) : base()
        {
            m_name = name;

            m_cpuUsedPct = cpuUsedPct;
            m_memUsedPct = memUsedPct;
        }

        public ClusterDataItem(XmlReader reader)
            : base(reader)
        {
            try
            {
                this.m_name = reader.ReadElementString("Name");

                this.m_cpuUsedPct = Convert.ToDouble(reader.ReadElementString("CPUUsedPct"), CultureInfo.InvariantCulture);
                this.m_memUsedPct = Convert.ToDouble(reader.ReadElementString("MemUsedPct"), CultureInfo.InvariantCulture);
            }
            catch (XmlException e)
            {
                throw new MalformedDataItemException(e.Message, e);
            }
        }

        protected override void GenerateItemXml(XmlWriter writer)
        {
            writer.WriteElementString("Name", this.m_name);

            // Values are stored as given and only rounded here, so 45.678 is written as "45.68".
            // No range check keeps them between 0 and 100.
            writer.WriteElementString("CPUUsedPct", this.m_cpuUsedPct.ToString("0.00", CultureInfo.InvariantCulture));
            writer.WriteElementString("MemUsedPct", this.m_memUsedPct.ToString("0.00", CultureInfo.InvariantCulture));
        }

        public override string DataItemTypeName
        {
            get
            {
                return "Cyleno.Virt.Extensions.HyperV.Modules.DataItems.ClusterDataItem";
            }
        }

        public string Name
        {
            get
            {
                return m_name;
            }
        }

        /// <summary>
        /// Returns the value as held in memory: the constructor argument unchanged, or the
        /// two-decimal figure after a trip through XML.
        /// </summary>
        public double CPUUsedPct {
            get
            {
                return m_cpuUsedPct;
            }
        }

        public double MemUsedPct
        {
            get
            {
                return m_memUsedPct;
            }
        }

    }
}
