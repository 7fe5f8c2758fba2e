/*
 * Holds four monitored-object counts and keeps a display text slot in step with each, so ToString
 * can join the non-zero ones. Each internal setter stores its value and rewrites its own slot: a
 * label with the count when above zero, otherwise string.Empty.
 */
using System.Text;
using System.Management.Automation;

namespace Cyleno.Psves
{
    public sealed class MonitoredObjects
    {
        private int _clusters;
        private int _hosts;
        private int _vms;
        private int _datastores;
        /// <summary>
        /// Slots in order: clusters, hosts, VMs, datastores; each starts null and changes only
        /// through its setter.
        /// </summary>
        private string[] _str = new string[4];
	    
        internal MonitoredObjects() {

        }

        public int Clusters {
            get{
                return _clusters;
            }
            internal set
            {
                _clusters = value;

                // Zero and negative counts both leave the slot empty.
                if( _clusters > 0 )
                {
                    _str[0] = "Clusters: " + _clusters;
                }
                else
                {
                    _str[0] = string.Empty;
                }
            }
        }

        public int Hosts { 
            get{
                return _hosts;
            }
            internal set
            {
                _hosts = value;

                if (_hosts > 0)
                {
                    _str[1] = "Hosts: " + _hosts;
                }
                else
                {
                    _str[1] = string.Empty;
                }
            }
        }

        public int VMs { 
            get{
                return _vms;
            }
            internal set
            {
                _vms = value;

                if (_vms > 0)
                {
                    _str[2] = "VMs: " + _vms;
                }
                else
                {
                    _str[2] = string.Empty;
                }
            }
        }

        public int Datastores { 
            get{
                return _datastores;
            }
            internal set
            {
                _datastores = value;

                if (_datastores > 0)
                {
                    _str[3] = "Datastores: " + _datastores;
                }
                else
                {
                    _str[3] = string.Empty;
                }
            }
        }


        public override string ToString()
        {
            var sb = new StringBuilder();

            for (int i = 0; i < _str.Length; i++)
            {
                // Skips only slots holding the string.Empty the setters assign. Example with all
                // four setters run, Hosts 3, VMs 12, others 0: "Hosts: 3;VMs: 12;".
                if (!object.ReferenceEquals(_str[i], string.Empty))
                {
                    sb.Append(_str[i]).Append(';');
                }
            }

            return sb.ToString();
        }
    }
}
