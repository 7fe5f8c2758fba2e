/*
 * Records the first hostname that reports each filesystem, in one shared instance whose creation
 * and table share one lock.
 */
using System;

namespace zenleVan.Collectors
{
    class DatastoreMgmt
    {
        private static DatastoreMgmt _inst = null;
        private static Object _lock = new Object();
        private System.Collections.Hashtable _reported = null;

        private DatastoreMgmt()
        {
            _reported = new System.Collections.Hashtable();
        }

        public static DatastoreMgmt getInstance()
        {
            lock (_lock)
            {
                if (_inst == null)
                {
                    _inst = new DatastoreMgmt();
                }
            }

            return _inst;
        }

        /// <summary>
        /// Returns null when this call claims the filesystem, otherwise the stored hostname; a
        /// repeat report from the same host also gets its own name back.
        /// </summary>
        public string add(string hostname, string filesystem)
        {
            lock(_lock)
            {
                string owner = (string)_reported[filesystem];
                if(owner != null)
                {
                    return owner;
                }

                _reported[filesystem] = hostname;
                return null;
            }
        }

        public void clear()
        {
            lock (_lock)
            {
                // Every filesystem can then be claimed again.
                _reported = new System.Collections.Hashtable();
            }
        }

    }
}
