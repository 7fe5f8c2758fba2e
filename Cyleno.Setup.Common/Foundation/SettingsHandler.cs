using System;
using System.Collections.Generic;

namespace Cyleno.Setup.Common.Foundation
{
    /// <summary>
    /// Settings that the pages and the engine share during one setup run, by name.
    /// </summary>
    public class SettingsHandler
    {
        private readonly Dictionary<string, object> m_settings = new Dictionary<string, object>();

        public void Add(string name, object value)
        {
            m_settings[name] = value;
        }

        public object GetObject(string name)
        {
            object value;
            return m_settings.TryGetValue(name, out value) ? value : null;
        }

        public string GetString(string name)
        {
            return GetObject(name) as string;
        }

        /// <summary>
        /// True only for a setting that holds true.
        /// </summary>
        public bool CheckBoolObject(string name)
        {
            return GetObject(name) is bool value && value;
        }

        /// <summary>
        /// True only for a setting that holds this text, compared ignoring case.
        /// </summary>
        public bool CheckStringObject(string name, string expected)
        {
            return string.Equals(GetString(name), expected, StringComparison.OrdinalIgnoreCase);
        }
    }
}
