// Stand-in for a Windows Installer (msi.dll) session on a package: Windows Installer does not
// exist here. A session holds its properties and its ComboBox table rows in memory, loaded from
// the package when the package is a file of the form
//   <Package><Property Id="NAME" Value="value" /><ComboBox Property="NAME" Value="value" /></Package>
// (else it starts empty). Actions are named and logged (trace and Actions), none is run, and
// each returns success. Sessions are reached by handle, as msi.dll's are.
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace WindowsInstaller
{
    public sealed class Session
    {
        public const uint ERROR_SUCCESS = 0;
        public const uint ERROR_INVALID_HANDLE = 6;
        static readonly Dictionary<int, Session> Sessions = new Dictionary<int, Session>();
        static int s_lastHandle;

        Session(string package)
        {
            Package = package;
            if (!File.Exists(package))
                return;
            var data = XElement.Load(package);
            foreach (var p in data.Elements("Property"))
                Properties[(string)p.Attribute("Id")] = (string)p.Attribute("Value");
            ComboBox.AddRange(data.Elements("ComboBox").Select(c => new KeyValuePair<string, string>((string)c.Attribute("Property"), (string)c.Attribute("Value"))));
        }

        public int Handle { get; private set; }
        public string Package { get; private set; }
        public Dictionary<string, string> Properties { get; } = new Dictionary<string, string>();
        public List<KeyValuePair<string, string>> ComboBox { get; } = new List<KeyValuePair<string, string>>();
        public List<string> Actions { get; } = new List<string>();

        public static Session Open(string package)
        {
            lock (Sessions)
            {
                var session = new Session(package) { Handle = ++s_lastHandle };
                Sessions.Add(session.Handle, session);
                return session;
            }
        }

        public static Session FromHandle(int handle)
        {
            lock (Sessions)
                return Sessions.TryGetValue(handle, out var session) ? session : null;
        }

        public uint DoAction(string action)
        {
            Actions.Add(action);
            Trace.WriteLine("MSI (" + Path.GetFileName(Package) + "): action " + action + " (not run)");
            return ERROR_SUCCESS;
        }

        /// <summary>An unset property reads as an empty string, as in Windows Installer.</summary>
        public string GetProperty(string name)
        {
            return Properties.TryGetValue(name, out var value) ? value : string.Empty;
        }

        public static uint Close(int handle)
        {
            lock (Sessions)
                return Sessions.Remove(handle) ? ERROR_SUCCESS : ERROR_INVALID_HANDLE;
        }
    }
}
