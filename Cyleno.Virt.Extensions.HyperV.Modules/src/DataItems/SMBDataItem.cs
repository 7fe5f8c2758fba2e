/*
 * Reports capacity and health for the item identified by SMBID: free and used space as percentages
 * and as amounts, a numeric state with its text, the affected resources and the UnhealtyHosts
 * string. GenerateItemXml and the XmlReader constructor use the same nine element names in the
 * same order. Element names are case-sensitive, so the lower-case freePct, freeSpace, usedPct and
 * usedSpace must be kept exactly as written.
 */
using System;
using System.Globalization;
using System.Xml;
using Microsoft.EnterpriseManagement.HealthService;

namespace Cyleno.Virt.Extensions.HyperV.Modules.DataItems
{
    [MonitoringDataType()]
    public class SMBDataItem : DataItemBase
    {

        private string m_smbID;

        private double m_freePct;
        private double m_freeSpace;

        private double m_usedPct;
        private double m_usedSpace;

        private int m_state;
        private string m_affectedresources;
        private string m_stateTxt;
        private string m_unhealtyHosts;

        /// <summary>
        /// Free and used values are taken separately and never checked against each other, so
        /// freePct plus usedPct need not add up to 100.
        /// </summary>
        public SMBDataItem(string smbID, double freePct, double freeSpace, double usedPct, double usedSpace, int state, string affectedresources, string stateTxt, string unhealtyHosts) : base()
        {
            m_smbID = smbID;

            m_freePct = freePct;
            m_freeSpace = freeSpace;

            m_usedPct = usedPct;
            m_usedSpace = usedSpace;

            m_state = state;
            m_affectedresources = affectedresources;
            m_stateTxt = stateTxt;
            m_unhealtyHosts = unhealtyHosts;
        }

        public SMBDataItem(XmlReader reader)
            : base(reader)
        {
            try
            {
                this.m_smbID = reader.ReadElementString("SMBID");

                this.m_freePct = Convert.ToDouble(reader.ReadElementString("freePct"), CultureInfo.InvariantCulture);
                this.m_freeSpace = Convert.ToDouble(reader.ReadElementString("freeSpace"), CultureInfo.InvariantCulture);

                this.m_usedPct = Convert.ToDouble(reader.ReadElementString("usedPct"), CultureInfo.InvariantCulture);
                this.m_usedSpace = Convert.ToDouble(reader.ReadElementString("usedSpace"), CultureInfo.InvariantCulture);


                // State is read as an integer. GenerateItemXml writes it with the invariant
                // culture, so the text parses back to the same number.
                this.m_state = Convert.ToInt32(reader.ReadElementString("State"), CultureInfo.InvariantCulture);
                this.m_affectedresources = reader.ReadElementString("AffectedResources");
                this.m_stateTxt = reader.ReadElementString("StateTxt");
                // Read last because it is written last; a new element has to go in the same
                // position on both sides.
                this.m_unhealtyHosts = reader.ReadElementString("UnhealtyHosts");
            }
            catch (XmlException e)
            {
                throw new MalformedDataItemException(e.Message, e);
            }
        }

        protected override void GenerateItemXml(XmlWriter writer)
        {
            writer.WriteElementString("SMBID", this.m_smbID);

            // Rounded to two decimals, so a freeSpace of 1024.456 is written as "1024.46" and that
            // is the value the reader gets back.
            writer.WriteElementString("freePct", this.m_freePct.ToString("0.00", CultureInfo.InvariantCulture));
            writer.WriteElementString("freeSpace", this.m_freeSpace.ToString("0.00", CultureInfo.InvariantCulture));
            writer.WriteElementString("usedPct", this.m_usedPct.ToString("0.00", CultureInfo.InvariantCulture));
            writer.WriteElementString("usedSpace", this.m_usedSpace.ToString("0.00", CultureInfo.InvariantCulture));

            writer.WriteElementString("State", this.m_state.ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("AffectedResources", this.m_affectedresources);
            writer.WriteElementString("StateTxt", this.m_stateTxt);
            // A null UnhealtyHosts value is written as an empty element and comes back as an empty
            // string.
            writer.WriteElementString("UnhealtyHosts", this.m_unhealtyHosts);
        }

        public override string DataItemTypeName
        {
            get
            {
                return "Cyleno.Virt.Extensions.HyperV.Modules.DataItems.SMBDataItem";
            }
        }

        public string SMBID
        {
            get
            {
                return m_smbID;
            }
        }

        public double freePct
        {
            get
            {
                return m_freePct;
            }
        }

        public double freeSpace
        {
            get
            {
                return m_freeSpace;
            }
        }

        public double usedPct
        {
            get
            {
                return m_usedPct;
            }
        }

        public double usedSpace
        {
            get
            {
                return m_usedSpace;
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

        public string UnhealtyHosts
        {
            get
            {
                return m_unhealtyHosts;
            }
        }
    }
}
