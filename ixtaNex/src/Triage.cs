using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Xml;

using ixtaNex.Collectors;
using ixtaNex.Listeners;
using ixtaNex.Utils;

namespace ixtaNex
{
	/// <summary>
    ///	Manages the triage XML
	/// </summary>
     public class Triage:IntervalListener
	{
        private Hashtable _templates;   //private member variable: hashtable containg templates for maximal error coverage
        private Hashtable _cases;       //private member variable: hashtable cotaining various cases
        public String version;   //public member variable: version string

        //current instance of triage.
        private static Triage _inst = null;
        private static object _InstanceLock = new object();

        //Gets the current instance of the triage object. If there is no current invstance it will create it
        //NOTES: The instance is important as the triage info is cached.
        public static Triage getInstance()
        {
            lock (_InstanceLock)
            {
                if (_inst == null)
                {
                    _inst = new Triage();
                }
                return _inst;
            }
        }

        //lock object to prevent multiple threads from registering issues
        private object _lock = new object();

        //Constructs the miage object starting by intializing internal member variables.
        //The constructor loads the triage file into the cache for fast retrieval while still being flexible enough to pick up changes
        private Triage()
        {
            _templates = new System.Collections.Hashtable();
            _cases = new System.Collections.Hashtable();
            loadTriage();   //load the triage xml file into memory

            //Registers the interval listener for when the report is to be send.
            Notify.addIntervalListener("Triage Report", this);
        }

        //Triages a system problem
        /**
         * Deliver a problem without a Target.
         * 
         * @param triageId
         */
        public void problem(String triageId, String tid, String logMsg)
        {
            problem(triageId, tid, (Target)null, logMsg, (String[])null);
        }

        //Triage mechanism that instructs of an problem that is about to happen
        /**
         * Deliver a problem with macro replacement information.
         * 
         * @param triageId
         * @param args
         */
        public void problem(String triageId, String tid, String logMsg, String[] args)
        {
            problem(triageId, tid, (Target)null, logMsg, args);
        }

        //Triage mechanism that instructs of an problem that is about to happen
        /**
         * Deliver a problem with a Target.
         * 
         * @param triageId
         * @param target
         */
        public void problem(String triageId, String tid, Target t, String logMsg)
        {
            problem(triageId, tid, t, logMsg, (String[])null);
        }

        //Triage mechanism that instructs of an problem that is about to happen
        /**
         * Deliver a problem with a Target and macro replacement information.
         * Register an occurance of a problem worth triaging.  The target should not be included
         * if results are to be publixced, else the target is needed for MOB
         * 
         * @param triageId
         * @param target
         */
        public void problem(String triageId, String tid, Target t, String logMsg, String[] args)
        {
            lock (_lock)
            {
                if (!_templates.ContainsKey(triageId))
                {
                    return;
                }
                _cases[triageId] = new TriageCase(triageId, DateTimeUtil.Now(), t, logMsg, args);
            }
        }

        //Attempts to download and updated version of the triage file
        /**
         * Attempts to download and install updated report template
         */
        public void phoneHome()
        {
            lock (_lock)
            {
                Hashtable old = _templates;
                string oldversion = version;
                _templates = new Hashtable();
                version = "";

                Uri target = new Uri("https://vendor.example/support/triage.xml");
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(target);
                // The vendor's certificate is checked here, not by the trust-all policy that the
                // collectors set for the hypervisors' own certificates.
                req.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => errors == System.Net.Security.SslPolicyErrors.None;
                HttpWebResponse resp = null;
                XmlTextReader reader = null;

                try
                {
                    resp = (HttpWebResponse)req.GetResponse();
                    if (req.HaveResponse)
                    {
                        if (resp.StatusCode.ToString() == "OK")
                        {
                            reader = new XmlTextReader(resp.GetResponseStream());
                            reader.XmlResolver = null;
                            loadTriage(reader);
                        }
                    }
                }
                catch (Exception)
                {
                    _templates = old;
                    version = oldversion;
                }
                finally
                {
                    if (resp != null)
                    {
                        resp.Close();
                    }
                    if (reader != null)
                    {
                        reader.Close();
                    }
                }
            }
        }

	    //Reports triage info to a file
        /**
         * Reports any triage events for publication
         */
        public void report()
        {
            const String title = "lorbetia VMware Collector Triage Report";
            string[] head = { 
                               "<html>", 
                               "<head>",
                               "<title>"+title+"</title>",
                               "<style>",
                               "body, ul, li, ol, dir, td, th, p { ",
                               "    font-size: 10pt; font-family: Verdana,Arial,Helvetica; ",
                               "    color: black;",
                               "}",
                               ".footnote { ",
                               "    font-size: 8pt; font-family: Verdana,Arial,Helvetica; ",
                               "    color: black;",
                               "    font-style: normal; font-weight: normal; ",
                               "}",
                               "h1 { ",
                               "    font-size: 12pt; font-family: Verdana,Arial,Helvetica; ",
                               "    color: black;",
                               "}",
                               "</style>",
                               "</head>",
                               "<body>",
                               "<h1>"+title+"</h1>",
                               "Triage revision: "+version,
                               "<br>Report Produced: "+DateTimeUtil.Now(),
                               "<br>Collector version: "+Profile.getInstance().version,
                               "<p>"
                               };
            string[] tail = {"</body>", "</html>"};

            lock (_lock)
            {
                try
                {
                    ArrayList cases = new ArrayList();
                    DateTime expire = DateTimeUtil.Now().Subtract(TimeSpan.FromDays(2.0));
                    foreach (TriageCase c in _cases.Values)
                    {
                        if (c.date.CompareTo(expire) >= 0)
                        {
                            cases.Add(c);
                        }
                    }
                    _cases = new Hashtable();
                    if (cases.Count == 0)
                    {
                        return;
                    }
                    cases.Sort(null);

                    String path = Branding.getInstance().getWorkingDirectory() + "Log";
                    if (!Directory.Exists(path))
                    {
                        Directory.CreateDirectory(path);
                    }
                    path += "\\triage.html";
                    StreamWriter w = new StreamWriter(path);

                    for (int i = 0; i < head.Length; i++)
                    {
                        w.WriteLine(head[i]);
                    }
                    foreach (TriageCase c in cases)
                    {
                        _cases[c.triageId] = c;
                        string recommend = replaceText((string)_templates[c.triageId], c);
                        w.WriteLine("<hr color='orange' size='2' >");
                        w.WriteLine("<p><b>Triage ID: </b>" + c.triageId + ", <b>Last occurrance:</b> " + c.date.ToString());
                        if (c.target != null)
                        {
                            string name = c.target.hostname;
                            if (!String.IsNullOrEmpty(c.target.port))
                            {
                                name += ":" + c.target.port;
                            }
                            w.WriteLine("<br><b>Collection Target: </b>" + name);
                        }
                        w.WriteLine("<br><b>Log Message: </b>" + c.logMsg);
                        w.WriteLine("<p><b>Recommendations:</b>");
                        w.WriteLine("<dir>" + recommend + "</dir>");
                    }
                    w.WriteLine("<br>&nbsp;<hr color='orange' size='2' >");
                    for (int i = 0; i < tail.Length; i++)
                    {
                        w.WriteLine(tail[i]);
                    }
                    w.Close();
                }
                catch (Exception)
                {
                    return;
                }
            }
        }

        //Searches a hashtable for replacement macros.
        /**
         * Performs macro replacements
         */
        private String replaceText(String text, TriageCase tc)
        {
            Hashtable hash = new Hashtable();
            hash["triageId"] = tc.triageId;
            if (tc.target != null)
            {
                hash["host"] = tc.target.hostname;
                hash["port"] = tc.target.port;
                String mob = "https://" + tc.target.hostname;
                if (!String.IsNullOrEmpty(tc.target.port))
                {
                    mob += ":" + tc.target.port;
                }
                mob += "/mob/";
                hash["mob"] = "<a href='" + mob + "'>" + mob + "</a>";
            }

            String faqUrl = "http://vendor.example/support/faq.php";
            hash["lorbetia.faq"] = "<a href='" + faqUrl + "'>lorbetia FAQ</a>";
            hash["lorbetia.home"] = "<a href='http://vendor.example/'>lorbetia</a>";

            Branding b = Branding.getInstance();
            hash["branding.prod_id"] = "";
            hash["branding.service_name"] = b.SERVICE_NAME;
            hash["branding.service_full_name"] = b.SERVICE_FULL_NAME;

            if (tc.args != null)
            {
                for (int i = 0; i < tc.args.Length; i++)
                {
                    hash["arg" + i] = tc.args[i];
                }
            }
            return Macro.replaceText(text, hash);
        }

        //Called at the start of an interval, nothing to do here.
        /**
         * Method impelmenets IntervalListener.beginInterval.
         */
        public void beginInterval()
        {
        }

        //Method that triggers the report mechanism.
        //NOTES: Called by the IntervalTimer Notifier
        /**
         * Method impelmenets IntervalListener.endInterval.
         */
        public void endInterval()
        {
            report();
        }

        //Loads the XML triage file and caches it into memory
        private void loadTriage()
        {
            String xmlfile = Branding.getInstance().getWorkingDirectory();
            xmlfile += @"Resources\" + "triage.xml";

            XmlTextReader reader = null;
            try
            {
                reader = new XmlTextReader(xmlfile);
                reader.XmlResolver = null;
                loadTriage(reader);
            }
            catch (Exception)
            {
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }
            }
        }

        //Parses the triage XML held in the given reader.
        private void loadTriage(XmlTextReader reader)
        {
            String container = "triage";
            while (reader.Read())
            {

                // look for root element and the version
                if (reader.MoveToContent() == XmlNodeType.Element && reader.Name == container)
                {
                    reader.MoveToFirstAttribute();
                    version = reader.Value.Trim();

                    // look for field elements
                }
                else if (reader.NodeType == XmlNodeType.Element && reader.Name == "issue")
                {
                    parseIssue(reader);

                    // A true element at the root level indicates an unknown element
                }
                else if (reader.NodeType == XmlNodeType.Element)
                {
                    throw new Exception("Unexpected element <" + reader.Name + "> found at " + reader.LineNumber);

                    // Found the end element, all done
                }
                else if (reader.NodeType == XmlNodeType.EndElement && reader.Name == container)
                {
                    return;
                }
            }
            if (version == null)
            {
                throw new IOException("Invalid events file, no " + container);
            }
            throw new IOException("Invalid events file, missing end to " + container + " element");
        }

        //Parses a single <issue></issue> element.
        private void parseIssue(XmlTextReader reader)
        {
            String issueid = "";
            String report = "";
            reader.MoveToFirstAttribute();
            issueid = reader.Value;
            int startLine = reader.LineNumber;

            while (reader.Read())
            {

                // look for the actual value
                if (reader.MoveToContent() == XmlNodeType.Element && reader.Name == "report")
                {
                    report = reader.ReadString().Trim();

                    // Found the end element, all done
                }
                else if (reader.NodeType == XmlNodeType.EndElement && reader.Name == "issue")
                {
                    _templates[issueid] = report;
                    return;
                }
            }
            throw new IOException("Missing end element </issue> from line #" + startLine);
        }
    }
}
