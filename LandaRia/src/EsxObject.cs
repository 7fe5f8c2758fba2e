/*
 * Serializable record of one monitored object: its path, reference string, connection settings and
 * a monitoring flag, which is the only value that can change after construction.
 */
using System;

namespace LandaRia
{  
    [Serializable]
    public class EsxObject
    {
        private string _path;
        private string _ref;
        private HostConnSpec _sshConnectionSpec;
        private bool _monitoring;

        public EsxObject(string path, string reference, bool monitoring,HostConnSpec sshConnectionSpec)
        {
            _path = path;
            _ref = reference;
            _monitoring = monitoring;
            _sshConnectionSpec = sshConnectionSpec;
        }

        public string Path
        {
            get { return _path; }
        }

        public string HostName
        {
            // Takes the text after the last slash, so "/dc/hosts/esx01" gives "esx01"; with no
            // slash LastIndexOf is -1 and the whole path is returned.
            get { return Path.Substring(1 + Path.LastIndexOf('/')); }
        }

        public string Ref
        {
            get { return _ref; }
        }

        public HostConnSpec SshConnectionSpec
        {
            get { return _sshConnectionSpec; }
        }

        public bool Monitoring
        {
            get { return _monitoring; }
            set { _monitoring = value; }
        }
    }
}
