/*
 * Keeps one shared instance holding the product and service names, the program's working directory
 * and host-name lookups. Construction reads "branding.xml" from the assembly's directory and
 * copies each field element into the public string fields by reflection. If the file can't be read
 * or lacks its closing element, the catch assigns the built-in constant names instead. save writes
 * the public fields back to the same file, and the DNS helpers keep a per-instance cache of
 * resolved addresses.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections;
using System.Reflection;
using System.Net;
using System.Net.NetworkInformation;

namespace ixtaNex
{
    /// <summary>Product naming and host name helpers.</summary>
    public class Branding
    {
        private const string TID = "Brand";

        public const string REGISTRY_KEY = @"SOFTWARE\Cyleno\Cyleno Virtualization Extensions for VMware\Collector";

        /// <summary>Optional descriptive text installed by Windows Service.</summary>
        public const string CONST_SERVICE_DESCRIPTION = "Monitors VMware servers for performance and events.";
        public const string CONST_SERVICE_FULL_NAME = "Cyleno VMware Collector";
        /// <summary>Component's Windows Service name.</summary>
        public const string CONST_SERVICE_NAME = "LandaRia";
        /// <summary>Component's Windows Setup Progrma name.</summary>
        public const string CONST_INSTALLER_NAME = "LandaRia Install";

        #region Singleton

        /// <summary>
        /// One lock is shared by getInstance, the working-directory accessors and save. Monitor
        /// locks are reentrant, so the constructor's call to setWorkingDirectory inside
        /// getInstance's lock does not deadlock.
        /// </summary>
        private static object _lock = new object();
        private static Branding _singleton = null;
        private string _workingDirectory;
        private string _filePath = "";
        private string _vem;
        /// <summary>
        /// Maps lower-cased host names to address strings. Entries are never removed, and 200 is
        /// only the initial capacity.
        /// </summary>
        private System.Collections.Hashtable _serverIpCache = new Hashtable(200);

        #endregion

        #region public properties

        public string APPNAME;
        public string XSL_HOME;

        public string SERVICE_FULL_NAME;
        public string SERVICE_NAME;
        public string RUNTIME_NAME;
        public string INSTALLER_NAME;

        #endregion

        /// <summary>constructor</summary>
        private Branding()
        {
            // A null _vem makes getVEMname compute the name on its first call and reuse it
            // afterwards.
            _vem = null;
            loadInfo();
        }

        /// <summary>get the singleton instance</summary>
        public static Branding getInstance()
        {
            lock (_lock)
            {
                // The null check is inside the lock, so concurrent first callers still create just
                // one instance.
                if (_singleton == null)
                {
                    _singleton = new Branding();
                }

                return (_singleton);
            }
        }

        public static string getFQDN(string ipOrHostname)
        {
            try
            {
                // Resolves forward to the first address and then back to a host name. Any lookup
                // failure or empty address list is swallowed, and the input is returned unchanged.
                string ip = System.Net.Dns.GetHostEntry(ipOrHostname).AddressList[0].ToString();
                string fqdn = System.Net.Dns.GetHostEntry(ip).HostName;
                return fqdn;
            }
            catch (Exception)
            {
            }

            return ipOrHostname;
        }

        public string getHostIpAddress(String hostname)
        {
            // Lookups ignore case, so "Srv1" and "srv1" share one entry.
            string addr = (string)_serverIpCache[hostname.ToLower()];

            if (addr == null)
            {
                addr = hostname;
                try
                {
                    System.Net.IPAddress testForIP;
                    // A literal IP address is cached as itself without a DNS call.
                    if (!System.Net.IPAddress.TryParse(hostname, out testForIP))
                    {
                        addr = System.Net.Dns.GetHostEntry(hostname).AddressList[0].ToString();
                    }
                    // Only successful results are cached. After a failed lookup the host name
                    // itself is returned and the lookup is tried again on the next call.
                    _serverIpCache[hostname.ToLower()] = addr;
                }
                catch (Exception)
                {
                }
            }

            return addr;
        }

        public string getVEMname()
        {
            if (_vem == null)
            {
                var domainName = IPGlobalProperties.GetIPGlobalProperties().DomainName;
                var hostName = System.Net.Dns.GetHostName();
                // With host "srv1" and domain "example.local", the result is "srv1.example.local".
                // A host already ending in ".example.local" is left as is.
                if (!string.IsNullOrEmpty(domainName))
                {
                    domainName = "." + domainName;
                    if (!hostName.EndsWith(domainName))
                        hostName += domainName;
                }
                _vem = hostName;
            }

            return _vem;
        }

        public string getVEMNetBiosName()
        {
            return System.Environment.MachineName;
        }

        /// <summary>Get directory that app is running in.</summary> 
        public string getWorkingDirectory()
        {
            lock (_lock)
            {
                return (_workingDirectory);
            }
        }

        /// <summary>Set directory that app is running in.</summary> 
        public void setWorkingDirectory(string dir)
        {
            lock (_lock)
            {
                // GetFullPath makes a relative argument absolute against the process's current
                // directory. The trailing backslash lets callers append a file name directly, as
                // loadInfo does.
                _workingDirectory = Path.GetFullPath(dir);

                // Append backslash so we can concatenate with a file name.
                if (!_workingDirectory.EndsWith("\\"))
                {
                    if (String.IsNullOrEmpty(_workingDirectory))
                        return;

                    _workingDirectory = _workingDirectory + "\\";
                }
            }
        }

        /// <summary>loadInfo</summary> 
        private void loadInfo()
        {
            // determine the working directory
            String cwd = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetName().CodeBase);
            // Strips the "file:/" prefix from the code base URI's directory to leave a file-system
            // path.
            String codeBase = cwd.Substring("file:/".Length);
            // Unix: "file:/dir" loses the root of the path with it; it is put back.
            if (Path.DirectorySeparatorChar == '/') codeBase = "/" + codeBase;
            // Publishes the directory to the process environment as CWD before the branding file
            // is read.
            Environment.SetEnvironmentVariable("CWD", codeBase);
            setWorkingDirectory(codeBase);
            _filePath = getWorkingDirectory() + "branding.xml";

            // try reading it from the branding file
            try
            {
                XmlTextReader reader = new XmlTextReader(_filePath);
                reader.DtdProcessing = DtdProcessing.Prohibit;
                string fieldName;
                string fieldValue;

                while (reader.Read())
                {
                    // A closing lorbetia_branding element ends reading successfully. This is the
                    // only path that keeps the values read from the file.
                    if (reader.MoveToContent() == XmlNodeType.EndElement && reader.Name == "lorbetia_branding")
                    {
                        reader.Close();
                        return; // we are done
                    }
                    else if (reader.NodeType == XmlNodeType.Element && reader.Name == "field")
                    {
                        // Relies on attribute order: the first attribute supplies the field name
                        // and the second its value, whatever their names.
                        reader.MoveToFirstAttribute();
                        fieldName = reader.Value;
                        reader.MoveToNextAttribute();
                        fieldValue = reader.Value;
                        setField(this, fieldName, fieldValue);
                    }
                }

                reader.Close();

                // Reaching the end of input without the closing element counts as a failure, which
                // sends control to the catch that applies the defaults.
                throw new Exception("'</lorbetia_branding>' missing in file " + _filePath);
            }
            catch (Exception )
            {
                // The catch assigns these five fields, including XSL_HOME, even if some were
                // already read from the file. RUNTIME_NAME is not assigned here.
                APPNAME = CONST_SERVICE_NAME; // use a safe value
                SERVICE_FULL_NAME = CONST_SERVICE_FULL_NAME;
                SERVICE_NAME = CONST_SERVICE_NAME;
                INSTALLER_NAME = CONST_INSTALLER_NAME;

                XSL_HOME = "../xsl/";
            }
        }

        /// <summary> save the fields </summary> 
        public void save()
        {
            lock (_lock) // avoid concurent access
            {
                try
                {
                    // Passing false overwrites branding.xml in the working directory instead of
                    // appending to it.
                    StreamWriter stream = new StreamWriter(_filePath, false); //false => overwrite existing file

                    stream.WriteLine("<?xml version='1.0' encoding='utf-8'?>");
                    stream.WriteLine("<lorbetia_branding>");

                    Type myType = this.GetType();
                    FieldInfo[] fields = myType.GetFields();

                    for (int i = 0; i < fields.Length; i++)
                    {
                        // IsLiteral excludes the const names, so only the writable public fields
                        // are saved.
                        if (fields[i].IsPublic && !fields[i].IsLiteral) // exclude constants
                        {
                            string fieldName = fields[i].Name;
                            // The value is cast to string, so every field this loop reaches must
                            // be a string field.
                            string fieldValue = (string)fields[i].GetValue(this);
                            if (fieldValue == null)
                            {
                                fieldValue = "";
                            }

                            string output = "    <field name='" + fieldName + "' ";

                            // Pads the name part to 36 characters so the value attributes line up.
                            // For example, "    <field name='APPNAME' " is 26 characters and gets
                            // 10 spaces.
                            for (; output.Length < 36; )
                            {
                                output += " ";
                            }

                            // Escape turns XML special characters in the value into entities, so
                            // the file stays well-formed.
                            output += "value='" + System.Security.SecurityElement.Escape(fieldValue) + "' />";
                            stream.WriteLine(output);
                        }
                    }

                    stream.WriteLine("</lorbetia_branding>");
                    stream.Close();
                }
                catch (Exception ex)
                {
                    // Any I/O or cast failure is rethrown as ArgumentException, keeping only the
                    // original message.
                    throw new ArgumentException("save failed, " + ex.Message);
                }
            }
        }

        /// <summary> set a field</summary> 
        private static void setField(Object o, string fieldName, string value)
        {
            // Every failure is swallowed, including an unknown field name and an unparsable
            // number, so a bad entry leaves its field unchanged and loading continues.
            try
            {
                Type myType = o.GetType();
                FieldInfo fi = myType.GetField(fieldName);

                if (fi == null)
                {
                    throw new ArgumentException("Unknown field '" + fieldName + "' in " + myType.Name);
                }
                else if (fi.IsLiteral)
                {
                    return; // these fields are constants
                }
                else if (fi.FieldType.FullName == "System.Int32")
                {
                    fi.SetValue(o, Convert.ToInt32(value));
                }
                else if (fi.FieldType.FullName == "System.Int64")
                {
                    fi.SetValue(o, Convert.ToInt64(value));
                }
                else if (fi.FieldType.FullName == "System.DateTime")
                {
                    // DateTime values are stored as a tick count.
                    fi.SetValue(o, new DateTime(Convert.ToInt64(value)));
                }
                else if (fi.FieldType.FullName == "System.Boolean")
                {
                    // A Boolean is true only when the text is "true" in any letter case; any other
                    // text gives false.
                    fi.SetValue(o, (value.ToLower() == "true"));
                }
                else
                {
                    fi.SetValue(o, value);
                }
            }
            catch (Exception)
            {
            }
        }
    } // end of class
}
