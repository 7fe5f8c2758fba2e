/*
 * Represents one cluster object of a monitored host as an item for the synchronization framework.
 * Two items match when host name, cluster name and port agree, ignoring case. The monitoring host,
 * cluster object and cluster flag only carry data for the visitors that create or update the
 * object.
 */
using ixtaNex.SynchronizationFramework;
using System;
using LandaRia;

namespace ixtaNex.LicenseServer.JobSynchronization
{
    public class ClusterObjectSyncroItem : SynchroItem, IEquatable<ClusterObjectSyncroItem>
    {
        private string hostName;
        private string clusterName;
        private string clusterPort;
        private MonitoringHost monitoringHost;
        private ClusterObject clusterObject;
        private bool isCluster;

        /// <summary>
        /// Sets only the fields that Equals compares. MonitoringHost and ClusterObject stay null
        /// and IsCluster stays false.
        /// </summary>
        public ClusterObjectSyncroItem(string hostName, string clusterPort, string clusterName)
        {
            this.hostName = hostName;
            this.clusterPort = clusterPort;
            this.clusterName = clusterName;
        }

        /// <summary>
        /// The full form, which also carries the objects the visitors pass on when they create or
        /// update.
        /// </summary>
        public ClusterObjectSyncroItem(string hostName, string clusterPort, MonitoringHost host, ClusterObject cluster, string clusterName, bool isCluster)
        {
            this.hostName = hostName;
            this.clusterName = clusterName;
            this.clusterPort = clusterPort;
            this.monitoringHost = host;
            this.clusterObject = cluster;
            this.isCluster = isCluster;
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

        public string ClusterName
        {
            get
            {
                return clusterName;
            }
            set
            {
                clusterName = value;
            }
        }

        public string ClusterPort
        {
            get
            {
                return clusterPort;
            }
            set
            {
                clusterPort = value;
            }
        }

        public MonitoringHost MonitoringHost
        {
            get
            {
                return monitoringHost;
            }
            set
            {
                monitoringHost = value;
            }
        }

        public ClusterObject ClusterObject
        {
            get
            {
                return clusterObject;
            }
            set
            {
                clusterObject = value;
            }
        }

        public bool IsCluster
        {
            get
            {
                return isCluster;
            }
            set
            {
                isCluster = value;
            }
        }

        public bool Equals(ClusterObjectSyncroItem other)
        {
            // The two names are joined before comparing, so host "ab" with cluster "c" equals host
            // "a" with cluster "bc". The port must also match, ignoring case.
            return string.Compare(this.HostName + this.clusterName, other.HostName + other.clusterName, true) == 0 &&
                string.Compare(this.clusterPort, other.clusterPort, true) == 0;
        }

        public override bool Equals(object obj)
        {
            if (obj is ClusterObjectSyncroItem)
            {
                return Equals((ClusterObjectSyncroItem)obj);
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
