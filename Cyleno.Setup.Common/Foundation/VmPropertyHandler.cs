using System.Collections.Generic;

namespace Cyleno.Setup.Common.Foundation
{
    /// <summary>
    /// The values that the pages collect, by alias; the host reads them through the engine.
    /// </summary>
    public class VmPropertyHandler
    {
        private readonly Dictionary<string, string> m_properties = new Dictionary<string, string>();

        public void Add(string alias, string value)
        {
            m_properties[alias] = value;
        }

        /// <summary>
        /// Null for an alias that no page has set.
        /// </summary>
        public string Get(string alias)
        {
            string value;
            return m_properties.TryGetValue(alias, out value) ? value : null;
        }
    }
}
