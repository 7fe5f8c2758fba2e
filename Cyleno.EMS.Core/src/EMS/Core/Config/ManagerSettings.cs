/*
 * Reads manager setting definitions from XML. ManagerSettings binds every "setting" child element
 * under its path to a ManagerSettingInfo. Each ManagerSettingInfo exposes its name, type, default,
 * description and validate attributes as read-only config values. Callers enumerate the entries or
 * look one up by name, and GetDefaultValue turns the stored default text into an object of the
 * declared type.
 */
using System;
using System.Collections.Generic;
using Cyleno.EMS.Common.Utils;
using Cyleno.EMS.Core.Data.Model;

namespace Cyleno.EMS.Core.Config
{
    public class ManagerSettings : XMLConfigEntry, IEnumerable<ManagerSettingInfo>
    {
        public readonly XMLConfigEntryList<ManagerSettingInfo> SettingInfoRecords;

        public ManagerSettings(params string[] path)
            : base(path)
        {
            // Registered as a sub-element so that Init on this entry fills the list from the
            // selected node.
            SubElements(SettingInfoRecords = new XMLConfigEntryList<ManagerSettingInfo>(new[] { "setting" }));
        }

        /// <summary>
        /// Linear scan that returns the first entry whose name matches by ordinal, case-sensitive
        /// comparison, or null when none matches.
        /// </summary>
        public ManagerSettingInfo GetByName(String name)
        {
            foreach (ManagerSettingInfo info in this.SettingInfoRecords)
            {
                if (String.Equals((string)info.Name, name))
                    return info;
            }
            return null;
        }

        public IEnumerator<ManagerSettingInfo> GetEnumerator()
        {
            return this.SettingInfoRecords.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class ManagerSettingInfo : XMLConfigEntry
    {
        public readonly XmlConfigValue<string> Name;
        public readonly XmlConfigValue<Type> Type;
        public readonly XmlConfigValue<String> DefaultValue;
        public readonly XmlConfigValue<String> Description;
        public readonly XmlConfigValue<string> ValidateRegex;

        /// <summary>
        /// Needed by the new() constraint of XMLConfigEntryList, which creates one instance per
        /// matched node.
        /// </summary>
        public ManagerSettingInfo()
            : this(null)
        { }

        public ManagerSettingInfo(params string[] path)
            : base(path)
        {
            Elements.Add((Name = new XmlConfigAttributeValue<String>("name", ValueAdapter.String, true)) as IXmlConfigElement);
            Elements.Add((Type = new XmlConfigAttributeValue<Type>("type", ValueAdapter.Type, true)) as IXmlConfigElement);
            Elements.Add((DefaultValue = new XmlConfigAttributeValue<String>("default", ValueAdapter.String, true)) as IXmlConfigElement);
            Elements.Add((Description = new XmlConfigAttributeValue<String>("description", ValueAdapter.String, true)) as IXmlConfigElement);
            // Only validate has a fallback (".*"); reading any other value whose attribute is
            // absent throws AppConfigException.
            Elements.Add((ValidateRegex = new XmlConfigAttributeValue<string>("validate", ".*", ValueAdapter.String, true)) as IXmlConfigElement);
        }

        public Object GetDefaultValue()
        {
            // Example: type System.Int32 with default "30" yields a boxed int 30; text the type
            // cannot parse makes Convert.ChangeType throw.
            return Convert.ChangeType(DefaultValue.Value, (System.Type)Type);
        }

        public override string ToString()
        {
            return "[" + (string)this.Name + ":" + this.Type + ":" + (string)this.DefaultValue + ":" + (string)this.Description + "]";
        }
    }
}
