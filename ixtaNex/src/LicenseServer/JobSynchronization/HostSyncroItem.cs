/*
 * Represents one monitored host target as a synchronization item, identified by host name and
 * port, both ignoring case. The MonitoringHost and the licensed-host list are carried for the
 * visitors and play no part in matching.
 */
using ixtaNex.SynchronizationFramework;
using System;
using LandaRia;

namespace ixtaNex.LicenseServer.JobSynchronization
{
    public class HostSyncroItem : SynchroItem, IEquatable<HostSyncroItem>
    {
        private string hostName;
        private string port;
        private MonitoringHost host;
        private string[] licensedHosts;

        /// <summary>
        /// The matching-only form: Host and LicensedHosts stay null.
        /// </summary>
        public HostSyncroItem(string hostName, string port)
        {
            this.hostName = hostName;
            this.port = port;
        }

        /// <summary>
        /// The full form, which the visitors need to create or update the host.
        /// </summary>
        public HostSyncroItem(string hostName, string port, MonitoringHost host, string[] licensedHosts)
        {
            this.hostName = hostName;
            this.port = port;
            this.host = host;
            this.licensedHosts = licensedHosts;
        }

        public string HostName
        {
            get
            {
                return hostName;
            }
            set
            {
                hostName = value;
            }
        }

        public string Port
        {
            get
            {
                return port;
            }
            set
            {
                port = value;
            }
        }

        public MonitoringHost Host
        {
            get
            {
                return host;
            }
            set
            {
                host = value;
            }
        }

        public string[] LicensedHosts
        {
            get
            {
                return licensedHosts;
            }
            set
            {
                licensedHosts = value;
            }
        }

        public bool Equals(HostSyncroItem other)
        {
            // Example: "SRV01" on port "443" equals "srv01" on port "443", but the same name on
            // another port is a different item.
            return string.Compare(hostName, other.HostName, true) == 0 &&
                string.Compare(port, other.Port, true) == 0;
        }

        public override bool Equals(object obj)
        {
            if (obj is HostSyncroItem)
            {
                return Equals((HostSyncroItem)obj);
            }
            else
            {
                // Other types and null go to the base class's Equals.
                return base.Equals(obj);
            }
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
