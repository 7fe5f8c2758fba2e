/*
 * Holds a virtual machine's identity and its data-root paths as a plain mutable record. The
 * constructor fixes the ID and name, which are then read-only. The five root paths start as null
 * and are filled in afterwards through their setters. No value is validated or normalized.
 */
namespace Cyleno.Virt.Extensions.HyperV.Modules.HVInfrastructure
{
    public class VirtualSystemSettings
    {
        private string m_id;
        private string m_name;
        private string m_configurationDataRoot;
        private string m_snapshotDataRoot;
        private string m_suspendDataRoot;
        private string m_swapFileDataRoot;
        /// <summary>
        /// Backs the LogFileDataRoot property, whose name differs from this field's.
        /// </summary>
        private string m_logDataRoot;

        /// <summary>
        ///     Constructor
        /// </summary>
        /// <param name="id">Gets ID (GUID string) assigned to the VM</param>
        /// <param name="name">Gets Name assigned to the VM</param>
        public VirtualSystemSettings(string id, string name)
        {
            // Neither argument is checked, so a null or non-GUID id is stored exactly as given.
            m_id = id;
            m_name = name;
        }

        public string ID { get { return m_id; } }
        public string Name { get { return m_name; } }
        public string ConfigurationDataRoot
        {
            get { return m_configurationDataRoot; }
            set { m_configurationDataRoot = value; }
        }
        public string SnapshotDataRoot
        {
            get { return m_snapshotDataRoot; }
            set { m_snapshotDataRoot = value; }
        }
        public string SuspendDataRoot
        {
            get { return m_suspendDataRoot; }
            set { m_suspendDataRoot = value; }
        }
        public string SwapFileDataRoot
        {
            get { return m_swapFileDataRoot; }
            set { m_swapFileDataRoot = value; }
        }
        public string LogFileDataRoot
        {
            get { return m_logDataRoot; }
            set { m_logDataRoot = value; }
        }
    }
}
