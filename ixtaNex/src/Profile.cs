/*
 * Keeps one process-wide record of the collector's start time, host name and address, OS version,
 * the version, licence and dictionary strings that other code assigns, and a table of named
 * properties. It writes all of it as indented XML. getInstance builds the record on its first
 * call, under a lock, and save writes the field values as they are at the moment it is called.
 */
using System;
using System.Collections;
using System.Xml;
using ixtaNex.Utils;

namespace ixtaNex
{
    /// <summary>
    /// What the running collector knows about itself: start time, host, version, licence and
    /// named properties; shown by the command server's "status" and saved to Log\profile.xml.
    /// </summary>
    public class Profile
    {
        /// <summary>
        /// Guards the lazy creation in getInstance, so concurrent first callers share one instance
        /// and the host lookups in the constructor run once.
        /// </summary>
        private static readonly object _lock = new object();
        private static Profile _instance;

        public DateTime started;
        public string VEM_fqdn;
        public string VEM_ip;
        public string VEM_os;
        public string version;
        public string license;
        public string dictionary;
        /// <summary>
        /// The synchronized wrapper serializes setProperty calls from several threads. A null value
        /// is kept and later saved as an empty value attribute, while a null name throws.
        /// </summary>
        public Hashtable properties = Hashtable.Synchronized(new Hashtable());

        /// <summary>
        /// Host name, address and OS are captured once, on the first getInstance call, so a later
        /// change on the machine is not seen.
        /// </summary>
        private Profile()
        {
            started = DateTimeUtil.Now();
            VEM_fqdn = Branding.getInstance().getVEMname();
            VEM_ip = Branding.getInstance().getHostIpAddress(VEM_fqdn);
            VEM_os = Environment.OSVersion.ToString();
        }

        public static Profile getInstance()
        {
            lock (_lock)
            {
                if (_instance == null)
                {
                    _instance = new Profile();
                }
                return _instance;
            }
        }

        public void setProperty(string name, string value)
        {
            properties[name] = value;
        }

        public void save(string path)
        {
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            using (XmlWriter writer = XmlWriter.Create(path, settings))
            {
                writer.WriteStartElement("profile");
                // The "s" pattern gives the sortable date-time form, with no fraction and no zone.
                writer.WriteElementString("started", started.ToString("s"));
                writer.WriteElementString("VEM_fqdn", VEM_fqdn);
                writer.WriteElementString("VEM_ip", VEM_ip);
                writer.WriteElementString("VEM_os", VEM_os);
                // Fields still null here come out as empty elements.
                writer.WriteElementString("version", version);
                writer.WriteElementString("license", license);
                writer.WriteElementString("dictionary", dictionary);
                // The keys are copied and sorted, so the file lists properties in the same order
                // whatever the hash order is.
                ArrayList names = new ArrayList(properties.Keys);
                names.Sort();
                foreach (string name in names)
                {
                    writer.WriteStartElement("property");
                    writer.WriteAttributeString("name", name);
                    writer.WriteAttributeString("value", Convert.ToString(properties[name]));
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }
        }
    }
}
