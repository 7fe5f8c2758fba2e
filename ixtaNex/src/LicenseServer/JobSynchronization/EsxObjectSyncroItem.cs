/*
 * Represents one nested ESX object under a monitored host as a synchronization item. It is keyed
 * by host name, port, object path and cluster name, all compared without case. The path test is
 * loose: two paths match when either one ends with the other, so a short path matches a longer one
 * that ends with it. Host and EsxObject only carry data for the visitors.
 */
using ixtaNex.SynchronizationFramework;
using System;
using LandaRia;

namespace ixtaNex.LicenseServer.JobSynchronization
{
    public class EsxObjectSyncroItem : SynchroItem, IEquatable<EsxObjectSyncroItem>
    {
        private string hostName;
        private string hostClusterName;
        private string hostPort;
        private string esxObjectPath;
        private MonitoringHost host;
        private EsxObject esxObject;

        /// <summary>
        /// Leaves Host and EsxObject null, which is enough for matching but not for creating or
        /// updating.
        /// </summary>
        public EsxObjectSyncroItem(string hostName, string hostPort, string esxObjectPath, string clusterName)
        {
            this.hostName = hostName;
            this.hostPort = hostPort;
            this.esxObjectPath = esxObjectPath;
            this.hostClusterName = clusterName;
        }

        public EsxObjectSyncroItem(string hostName, string hostPort, string esxObjectPath, MonitoringHost host, EsxObject esxObject, string clusterName)
        {
            this.hostName = hostName;
            this.hostPort = hostPort;
            this.esxObjectPath = esxObjectPath;
            this.host = host;
            this.esxObject = esxObject;
            this.hostClusterName = clusterName;
        }

        public string ClusterName
        {
            get
            {
                return hostClusterName;
            }
            set
            {
                hostClusterName = value;
            }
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

        public string HostPort
        {
            get
            {
                return hostPort;
            }
            set
            {
                hostPort = value;
            }
        }

        public string EsxObjectPath
        {
            get
            {
                return esxObjectPath;
            }
            set
            {
                esxObjectPath = value;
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

        public EsxObject EsxObject
        {
            get
            {
                return esxObject;
            }
            set
            {
                esxObject = value;
            }
        }

        public bool Equals(EsxObjectSyncroItem other)
        {
            // Lowercasing both paths makes the suffix test below ignore case, like the other
            // fields.
            string currentItemPath = this.EsxObjectPath.ToLower();
            string otherItemPath = other.EsxObjectPath.ToLower();

            // Example: "dc1/host/esx01" and "host/esx01" match because the first ends with the
            // second, while "esx01" and "esx02" do not. All four parts must match for the items to
            // be equal.
            return (string.Compare(this.hostName, other.HostName, true) == 0 &&
                string.Compare(this.hostPort, other.hostPort, true) == 0 &&
                    (currentItemPath.EndsWith(otherItemPath) ||
                    otherItemPath.EndsWith(currentItemPath)) &&
                string.Compare(this.hostClusterName, other.hostClusterName, true) == 0);
        }

        public override bool Equals(object obj)
        {
            if (obj is EsxObjectSyncroItem)
            {
                return Equals((EsxObjectSyncroItem)obj);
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
