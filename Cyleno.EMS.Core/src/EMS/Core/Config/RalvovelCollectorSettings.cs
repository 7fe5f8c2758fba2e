/*
 * Describes collector settings defined in XML and selects them by name and by level.
 * RalvovelCollectorSettings binds every "setting" child under its path to a SettingInfo.
 * SettingInfo exposes name, type, default, description, level, requireRestart and validate
 * attributes as read-only values. Filter and the GetByName overloads scan the entries in document
 * order and use EnumExt.HasFlag on each entry's Level to decide which ones a given level admits.
 */
namespace Cyleno.EMS.Core.Config
{
    using System;
    using System.Collections.Generic;
    using Cyleno.EMS.Common.Utils;
    using Cyleno.EMS.Core.Data.Model;
 
    public class RalvovelCollectorSettings : XMLConfigEntry, IEnumerable<SettingInfo>
    {
        public readonly XMLConfigEntryList<SettingInfo> SettingInfoRecords;

        public RalvovelCollectorSettings(params string[] path)
            : base(path)
        {
            SubElements(SettingInfoRecords = new XMLConfigEntryList<SettingInfo>(new[] { "setting" }));
        }

        /// <summary>
        /// Returns a new list, which is empty when no entry matches; entries keep their document
        /// order.
        /// </summary>
        public List<SettingInfo> Filter(SettingsLevel level)
        {
            var res = new List<SettingInfo>();
            foreach (SettingInfo info in this.SettingInfoRecords)
            {
                // Entry Level first and requested level second, the same order as in
                // GetByName(name, level).
                if (EnumExt.HasFlag((SettingsLevel)info.Level, level))
                {
                    res.Add(info);
                }
            }
            return res;
        }

        public SettingInfo GetByName(string name)
        {
            foreach (SettingInfo info in this.SettingInfoRecords)
            {
                // Ordinal, case-sensitive match where the first entry with that name wins; null
                // means there was no match.
                if (string.Equals((string)info.Name, name))                
                    return info;               
            }
            return null;
        }

        public SettingInfo GetByName(string name, SettingsLevel level)
        {
            foreach (SettingInfo info in this.SettingInfoRecords)
            {
                // Unlike the one-argument overload, an entry with the right name but a
                // non-matching level is skipped and the scan goes on, so a later entry with the
                // same name can still match.
                if (string.Equals((string)info.Name, name) && EnumExt.HasFlag((SettingsLevel)info.Level, level))
                    return info;
            }
            return null;
        }

        public IEnumerator<SettingInfo> GetEnumerator()
        {
            return this.SettingInfoRecords.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class SettingInfo : XMLConfigEntry
    {
        public readonly XmlConfigValue<string> Name;
        public readonly XmlConfigValue<Type> Type;
        public readonly XmlConfigValue<String> DefaultValue;
        public readonly XmlConfigValue<String> Description;
        public readonly XmlConfigValue<SettingsLevel> Level;
        public readonly XmlConfigAttributeValue<Boolean> RequireRestart;
        public readonly XmlConfigValue<string> ValidateRegex;

        /// <summary>
        /// Required by the new() constraint of XMLConfigEntryList, which creates one SettingInfo
        /// per "setting" node.
        /// </summary>
        public SettingInfo()
            : this(null)
        { }

        public SettingInfo(params string[] path)
            : base(path)
        {
            // requireRestart, level and validate have default strings, so they read without their
            // attributes; name, type, default and description throw AppConfigException when
            // absent.
            SubElements((Name = new XmlConfigAttributeValue<String>("name", ValueAdapter.String, true)) as IXmlConfigElement,
                        (Type = new XmlConfigAttributeValue<Type>("type", ValueAdapter.Type, true)) as IXmlConfigElement,
                        (DefaultValue = new XmlConfigAttributeValue<String>("default", ValueAdapter.String, true)) as IXmlConfigElement,
                        (Description = new XmlConfigAttributeValue<String>("description", ValueAdapter.String, true)) as IXmlConfigElement,
                        RequireRestart = new XmlConfigAttributeValue<Boolean>("requireRestart", "false", ValueAdapter.Boolean, true),
                        (Level = new XmlConfigAttributeValue<SettingsLevel>("level", "7", ValueAdapter.SettingsLevel, true)) as IXmlConfigElement,
                        (ValidateRegex = new XmlConfigAttributeValue<string>("validate", ".*", ValueAdapter.String, true)) as IXmlConfigElement);
        }
    
        public Object GetDefaultValue()
        {
            // Converts the default text to the declared Type; for example, type System.Boolean
            // with default "true" gives a boxed true.
            return Convert.ChangeType(DefaultValue.Value, (System.Type)Type);
        }

        public override string ToString()
        {
            return "[" + (string)this.Name + ":" + this.Type + ":" + (string)this.DefaultValue + ":" + (string)this.Description + "]";
        }
    }
}
