/*
 * Reads and writes values under the collector's key in HKEY_LOCAL_MACHINE, turning each relative
 * path into a full subkey path with fullPath and opening the key for one call only. Readers return
 * the caller's default when the key or value is missing, or when a number or flag cannot be
 * parsed. Writers create missing keys along the way, and booleans are stored as DWORD 1 or 0.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace ixtaNex
{
    /// <summary>
    /// The collector's settings in the registry under HKLM\Branding.REGISTRY_KEY. Paths are
    /// relative to that key, with '/' or '\' between names; ".." steps up one key.
    /// </summary>
    public class RegistryAccess
    {
        private const string TID = "REG";
        private const string TRACE_LEVEL = "TraceLevel";

        private static readonly RegistryAccess _instance = new RegistryAccess();

        private RegistryAccess()
        {
        }

        public static RegistryAccess getInstance()
        {
            return _instance;
        }

        /// <summary>
        /// Starts from the names of REGISTRY_KEY and applies each path part in turn: empty parts
        /// (from a null path, doubled or trailing separators) are skipped, and ".." drops the last
        /// name. So "Collector/GlobalSettings" appends two names, while "../Other" replaces the
        /// last name of REGISTRY_KEY with Other. More ".." steps than there are names make RemoveAt
        /// throw ArgumentOutOfRangeException.
        /// </summary>
        private static string fullPath(string path)
        {
            List<string> names = new List<string>(Branding.REGISTRY_KEY.Split('\\'));
            foreach (string name in (path ?? string.Empty).Split('/', '\\'))
            {
                if (name == "..")
                    names.RemoveAt(names.Count - 1);
                else if (name.Length > 0)
                    names.Add(name);
            }
            return string.Join("\\", names.ToArray());
        }

        private static object getValue(string path, string name)
        {
            // The key is opened read-only, and a missing key gives null instead of an exception,
            // so every getter falls back to its default.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(fullPath(path)))
            {
                return (key == null) ? null : key.GetValue(name);
            }
        }

        private static void setValue(string path, string name, object value, RegistryValueKind kind)
        {
            // CreateSubKey opens the key for writing and creates any missing keys on the path.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(fullPath(path)))
            {
                key.SetValue(name, value, kind);
            }
        }

        public string getString(string path, string name, string dflt)
        {
            object value = getValue(path, name);
            if (value == null)
            {
                NTrace.post(4, TID, "No value " + path + "\\" + name + ", using '" + dflt + "'");
                return dflt;
            }
            return Convert.ToString(value);
        }

        public string getStringQuietly(string path, string name, string dflt)
        {
            object value = getValue(path, name);
            return (value == null) ? dflt : Convert.ToString(value);
        }

        public int getInt(string path, string name, int dflt)
        {
            object value = getValue(path, name);
            int result;
            // A DWORD value comes back as an int and is returned directly. Any other value, such
            // as a REG_SZ "42", is parsed from its text, and "x" or a missing value gives dflt.
            if (value is int)
                return (int)value;
            return (value != null && int.TryParse(value.ToString(), out result)) ? result : dflt;
        }

        /// <summary>
        /// A number is true when it is not 0; a string may also be "true" or "false".
        /// </summary>
        public bool getBoolean(string path, string name, bool dflt)
        {
            object value = getValue(path, name);
            string text = (value == null) ? null : value.ToString();
            int number;
            bool result;
            // Numbers are tried first: "0" gives false and "5" gives true. "True" or "false" go
            // through bool.TryParse, which ignores case, while "yes" or a missing value (null text
            // fails both parses) gives dflt.
            if (int.TryParse(text, out number))
                return number != 0;
            return bool.TryParse(text, out result) ? result : dflt;
        }

        public void setString(string path, string name, string value)
        {
            setValue(path, name, value, RegistryValueKind.String);
        }

        public void setInt(string path, string name, int value)
        {
            setValue(path, name, value, RegistryValueKind.DWord);
        }

        public void setBoolean(string path, string name, bool value)
        {
            setInt(path, name, value ? 1 : 0);
        }

        public void removeValue(string path, string name)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(fullPath(path), true))
            {
                // DeleteValue with false does not throw when the value is absent, and a missing
                // key is skipped as well.
                if (key != null)
                    key.DeleteValue(name, false);
            }
        }

        public void removeKey(string path)
        {
            // The false argument turns a missing key into a no-op; otherwise the key and its whole
            // subtree are deleted.
            Registry.LocalMachine.DeleteSubKeyTree(fullPath(path), false);
        }

        /// <summary>
        /// The names of the subkeys; none when the key does not exist.
        /// </summary>
        public string[] getKeys(string path)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(fullPath(path)))
            {
                return (key == null) ? new string[0] : key.GetSubKeyNames();
            }
        }

        /// <summary>
        /// Applies the trace level set in Collector\TraceLevel, or dflt when none is set.
        /// </summary>
        public void setTraceLevel(int dflt)
        {
            NTrace.ChangeTraceLevel(getInt("Collector", TRACE_LEVEL, dflt));
        }
    }
}
