/*
 * Describes one cluster disk by its ID, highest latency, IOPS and MBPS figures, a numeric state
 * with its text form, and the resources it affects. GenerateItemXml writes these as seven
 * elements, and the XmlReader constructor reads them back in the same order. Numbers are formatted
 * and parsed under the invariant culture, so the XML does not depend on the machine's regional
 * settings.
 */
using System;
using System.Globalization;
using System.Xml;
using Microsoft.EnterpriseManagement.HealthService;

namespace Cyleno.Virt.Extensions.HyperV.Modules.DataItems
{
    [MonitoringDataType()]
    public class ClusterDiskDataItem : DataItemBase
    {

        private string m_cdID;

        private double m_highestLatency;
        private double m_iops;
        private double m_mbps;

        private int m_state;
        private string m_affectedresources;
        private string m_stateTxt;

        /// <summary>
        /// All values are stored as given, without checks. A string argument may be null, in which
        /// case its element is written empty and reads back as an empty string rather than null.
        /// </summary>
        public ClusterDiskDataItem(string cdID, double highestLatency, double iops, double mbps, int state, string affectedresources, string stateTxt) : base()
        {
            m_cdID = cdID;

            m_highestLatency = highestLatency;
            m_iops = iops;
            m_mbps = mbps;

            m_state = state;
            m_affectedresources = affectedresources;
            m_stateTxt = stateTxt;
        }

        public ClusterDiskDataItem(XmlReader reader)
            : base(reader)
        {
            try
            {
                // The element is named Id here and in GenerateItemXml, while the field and
                // constructor use cdID; only the element name has to match on both sides.
                this.m_cdID = reader.ReadElementString("Id");

                this.m_highestLatency = Convert.ToDouble(reader.ReadElementString("HighestLatency"), CultureInfo.InvariantCulture);
                this.m_iops = Convert.ToDouble(reader.ReadElementString("IOPS"), CultureInfo.InvariantCulture);
                this.m_mbps = Convert.ToDouble(reader.ReadElementString("MBPS"), CultureInfo.InvariantCulture);


                // State is parsed with Convert.ToInt32, so the element must hold a whole number.
                // "2" works, while "2.0" or an empty element raises FormatException, which the
                // catch below does not wrap.
                this.m_state = Convert.ToInt32(reader.ReadElementString("State"), CultureInfo.InvariantCulture);
                this.m_affectedresources = reader.ReadElementString("AffectedResources");
                this.m_stateTxt = reader.ReadElementString("StateTxt");

            }
            catch (XmlException e)
            {
                throw new MalformedDataItemException(e.Message, e);
            }
        }

        protected override void GenerateItemXml(XmlWriter writer)
        {
            writer.WriteElementString("Id", this.m_cdID);

            // All three measurements are rounded to two decimals, so a latency of 0.004 is written
            // as "0.00" and reads back as zero.
            writer.WriteElementString("HighestLatency", this.m_highestLatency.ToString("0.00", CultureInfo.InvariantCulture));
            writer.WriteElementString("IOPS", this.m_iops.ToString("0.00", CultureInfo.InvariantCulture));
            writer.WriteElementString("MBPS", this.m_mbps.ToString("0.00", CultureInfo.InvariantCulture));

            writer.WriteElementString("State", this.m_state.ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("AffectedResources", this.m_affectedresources);
            writer.WriteElementString("StateTxt", this.m_stateTxt);
        }

        public override string DataItemTypeName
        {
            get
            {
                return "Cyleno.Virt.Extensions.HyperV.Modules.DataItems.ClusterDiskDataItem";
            }
        }

        public string Id
        {
            get
            {
                return m_cdID;
            }
        }

        public double HighestLatency
        {
            get
            {
                return m_highestLatency;
            }
        }

        public double IOPS
        {
            get
            {
                return m_iops;
            }
        }

        public double MBPS
        {
            get
            {
                return m_mbps;
            }
        }

        public int State
        {
            get
            {
                return m_state;
            }
        }

        public string AffectedResources
        {
            get
            {
                return m_affectedresources;
            }
        }

        public string StateTxt
        {
            get
            {
                return m_stateTxt;
            }
        }
    }
}
