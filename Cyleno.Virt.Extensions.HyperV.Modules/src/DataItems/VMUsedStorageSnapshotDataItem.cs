/*
 * Holds storage use, snapshot size and snapshot age for one virtual machine instance as a
 * health-service data item that can be written to XML and rebuilt from it. The value constructor
 * stores its arguments unchanged. The XmlReader constructor runs the base constructor with the
 * same reader, then reads two text elements and three numeric ones in writer order, and rethrows
 * any XmlException as MalformedDataItemException. The properties only return the stored fields.
 */
using System.Globalization;
using System.Xml;
using Microsoft.EnterpriseManagement.HealthService;

namespace Cyleno.Virt.Extensions.HyperV.Modules.DataItems
{
    [MonitoringDataType()]
    public class VMUsedStorageSnapshotDataItem : DataItemBase
    {

        /// <summary>
        /// The fields are assigned only in the constructors, so each instance keeps the values it
        /// was built with.
        /// </summary>
        private string m_VMID;
        private string m_instanceName;
        private double m_usedStorage;
        private double m_snapshotSize;
        private double m_snapshotAge;

        /// <summary>
        /// Storage use and snapshot size and age for one virtual machine instance; values are
        /// stored unchanged.
        /// </summary>
        public VMUsedStorageSnapshotDataItem(string VMID, string instanceName, double usedStorage, double snapshotSize, double snapshotAge) : base()
        {
            this.m_VMID = VMID;
            this.m_instanceName = instanceName;
            this.m_usedStorage = usedStorage;
            this.m_snapshotSize = snapshotSize;
            this.m_snapshotAge = snapshotAge;
        }

        /// <summary>
        /// Order VMID, InstanceName, UsedStorage, SnapshotSize, SnapshotAge must match
        /// GenerateItemXml.
        /// </summary>
        public VMUsedStorageSnapshotDataItem(XmlReader reader)
            : base(reader)
        {
            try
            {
                // ReadElementString throws XmlException if the element name differs, so VMID has
                // to be the first child element.
                this.m_VMID = reader.ReadElementString("VMID");
                this.m_instanceName = reader.ReadElementString("InstanceName");
                // Each numeric element is read as xs:double content; invalid text raises
                // XmlException and is wrapped below.
                this.m_usedStorage = reader.ReadElementContentAsDouble("UsedStorage", "");
                this.m_snapshotSize = reader.ReadElementContentAsDouble("SnapshotSize", "");
                this.m_snapshotAge = reader.ReadElementContentAsDouble("SnapshotAge", "");
            }
            catch (XmlException e)
            {
                throw new MalformedDataItemException(e.Message, e);
            }
        }

        /// <summary>
        /// Writes the five child elements; adding or reordering one here needs the same change in
        /// the reader constructor.
        /// </summary>
        protected override void GenerateItemXml(XmlWriter writer)
        {
            // The two strings are written as given, with markup characters escaped by the writer.
            writer.WriteElementString("VMID", this.m_VMID);
            writer.WriteElementString("InstanceName", this.m_instanceName);
            // All three numbers are cut to two decimals, so a SnapshotAge of 3.14159 reads back as
            // 3.14.
            writer.WriteElementString("UsedStorage", this.m_usedStorage.ToString("0.00", CultureInfo.InvariantCulture));
            writer.WriteElementString("SnapshotSize", this.m_snapshotSize.ToString("0.00", CultureInfo.InvariantCulture));
            writer.WriteElementString("SnapshotAge", this.m_snapshotAge.ToString("0.00", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Literal namespace-qualified class name; it has to be kept in step with the class's
        /// actual name and namespace.
        /// </summary>
        public override string DataItemTypeName
        {
            get
            {
                return "Cyleno.Virt.Extensions.HyperV.Modules.DataItems.VMUsedStorageSnapshotDataItem";
            }
        }

        public string VMID
        {
            get
            {
                return m_VMID;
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
        /// A value built as 2048.756 reads back as 2048.76 after serialisation, because of the
        /// "0.00" format.
        /// </summary>
        public double UsedStorage
        {
            get
            {
                return m_usedStorage;
            }
        }

        public double SnapshotSize
        {
            get
            {
                return m_snapshotSize;
            }
        }

        public double SnapshotAge
        {
            get
            {
                return m_snapshotAge;
            }
        }

    }
}
