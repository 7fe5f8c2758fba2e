using System;
using System.IO;
using System.Collections;
using ixtaNex.Collections;

///<summary>
/// class to hold values to track "side bar" data, placed in a side location
/// for other software to access as needed.
///</summary>
namespace ixtaNex {
    /// <summary>
    /// Process-wide store for small persisted state: the interval counter, the next update time,
    /// and the last event per host. It is saved to sidebar.xml under the working directory's Data
    /// folder.
    /// </summary>
    public class SideBar : XmlContainer {

        private const string NL = "\r\n";
        private object _lock = new object();


        /// <summary>
        /// static members
        /// </summary>
        private const string TID = "SBAR";
        private static SideBar _inst = null;
        private static object _InstanceLock = new object();


        /// <summary>
        /// instance members
        /// </summary>
        private bool _dirty;
        private string _path;
        public string version;
        public string lastSaved;
        public int interval;
        public long nextUpdateTime;
        public Hashtable eventTracker;


        /// <summary>
        /// "factory" style function to hide acces/single instantiation
        /// out of care for standardization and access to all members.
        /// </summary>
        /// <returns></returns>
        public static SideBar getInstance() {
            // Creation is locked so that concurrent first callers all get the same instance and
            // load the file only once.
            lock(_InstanceLock) {
                if (_inst == null) {
                    _inst = new SideBar();
                }
                return _inst;
            }
        }


        public long getUpdateTime() {
            lock (_lock) {
                return nextUpdateTime;
            }
        }


        public void setUpdateTime(long n) {
            lock (_lock) {
                _dirty = true;
                nextUpdateTime = n;
            }
        }

        

        public int nextInterval() {
            lock(_lock) {
                return interval;
            }
        }


        public int nextIntervalIncrement() {
            int retval;
            lock(_lock) {
                _dirty = true;
                // Post-increment returns the value before the increment. For example, with
                // interval 5 the caller gets 5 and the stored value becomes 6.
                retval = interval++;
            }
            return retval;
        }


        public Tuple<int,DateTime> getLastEvent(string hostName) {
            lock(_lock) {
                // Values are either "id|timestamp" or a plain id from an older format. A missing
                // host gives (-1, MinValue), and a plain id gives MinValue as its time.
                if (this.eventTracker.Contains(hostName)) {
                    if (this.eventTracker[hostName].ToString().Contains("|")) {
                        string[] parts = this.eventTracker[hostName].ToString().Split('|');
                        int id = Int32.Parse(parts[0]);
                        // The timestamp is read back with the current culture, as it was written;
                        // a change of culture between saving and loading can make this parse fail.
                        DateTime timestamp = DateTime.Parse(parts[1]);
                        return (new Tuple<int, DateTime>(id, timestamp));
                    }
                    return (new Tuple<int, DateTime>(Int32.Parse((string)(this.eventTracker[hostName])), DateTime.MinValue));
                }
                return (new Tuple<int, DateTime>(-1, DateTime.MinValue));
            }
        }


        public void setLastEvent(string hostName, int lastEvent, DateTime timestamp) {
            lock(_lock) {
                _dirty = true;
                string val = lastEvent.ToString() + "|" + timestamp.ToString();
                this.eventTracker[hostName] = val;
            }
        }


        /// <summary>
        /// Writes only when something changed since the last save. It holds _lock while writing,
        /// so changes wait until the write and the reset of _dirty are done.
        /// </summary>
        public void save() {
            lock(_lock) {
                if (_dirty) {
                    save(_path);
                    _dirty = false;
                }
            }
        }

        

        private SideBar() : base("SideBar") {
            this.lastSaved = "??";
            this.interval = 0;
            this.eventTracker = new System.Collections.Hashtable();
            _path = Branding.getInstance().getWorkingDirectory() + "Data";
            // The Data folder is created first so that load and later saves have a directory to
            // use.
            if (!Directory.Exists(_path)) {
                Directory.CreateDirectory(_path);
            }

            _path += @"\sidebar.xml";
            // The load happens after the defaults are set, so values in the file replace them and
            // a first run keeps the defaults.
            load(_path);
        }
    }
}
