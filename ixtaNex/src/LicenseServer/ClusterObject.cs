/*
 * Serializable record of one cluster entry: the name is fixed at construction, while the
 * monitoring flag and the is-cluster flag can be changed afterwards through their setters.
 */
using System;

namespace ixtaNex.LicenseServer {
    [Serializable]
    public class ClusterObject {
        private string _clusterName;
        private bool _monitoring;
        private bool _isCluster;

        /// <summary>
        /// Arguments are stored as given, with no null or empty check on the name.
        /// </summary>
        public ClusterObject(bool monitoring, String clusterName, bool isCluster) {
            _monitoring = monitoring;
            _clusterName = clusterName;
            _isCluster = isCluster;
        }

        public string ClusterName { 
            get { 
                return _clusterName; 
            } 
        }
        
        public bool Monitoring {
            get {
                return _monitoring;
            }
            set{
                _monitoring = value;
            }
        }

        public bool isCluster {
            get {
                return _isCluster;
            }
            set {
                _isCluster = value;
            }
            
        }
    }
}
