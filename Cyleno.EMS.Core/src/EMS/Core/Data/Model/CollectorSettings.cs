/*
 * Holds the collector settings as a dictionary keyed by name, seeded with the configured defaults
 * for one level, and lets callers change entries by name while telling registered observers. Each
 * entry reads its metadata (type, default, description, restart flag, regex) from the collector
 * configuration entry with the same name. Because of that, the names in the dictionary must match
 * configured entries. Set checks the exact runtime type before it stores a value. SetStringValue
 * first converts the text to that type and then goes through Set, so observers and type checks
 * apply the same way to both paths.
 */
using System;
using System.Collections.Generic;
using Cyleno.EMS.Core.Data.Repository;
using System.Xml.Serialization;
using Cyleno.EMS.Core.Config;
using Cyleno.EMS.ClientAPI;

namespace Cyleno.EMS.Core.Data.Model
{
    public class CollectorSettings : Settings<ICollectorSetting>, IObservable<ICollectorSetting>
    {
        #region IObservable<ICollectorSetting>
        /// <summary>
        /// Observers are kept in registration order; Register skips an observer that is already in
        /// the list.
        /// </summary>
        List<IObserver<ICollectorSetting>> m_registedObservers = new List<IObserver<ICollectorSetting>>();

        #endregion

        /// <summary>
        ///  Create collector settings that will include the settings for the
        ///  specified level and and all the levels below it.
        /// 
        ///  Example: Create settings for host will include settings for
        ///   -> Level: Collector 
        ///   -> Level: Host
        /// </summary>
        /// <param name="level"></param>
        public CollectorSettings(SettingsLevel level)
        {
            _settings = new Dictionary<string, ICollectorSetting>();
            CollectorSettings.CollectorSetting setting;

            // Filter(level) yields the entries for this level and the levels below it; each entry
            // starts at its configured default with Overriden false.
            foreach (SettingInfo info in VemConfig.Instance.CollectorSettings.Filter(level))
            {
                setting = new CollectorSetting(info.Name, info.GetDefaultValue());
                Settings<ICollectorSetting>.AddToDictionary(this._settings, setting);
            }
        }

        /// <summary>
        /// Value and the override flag are stored per instance, while default, type, description,
        /// restart flag and regex are read from the configuration entry of the same name.
        /// </summary>
        [DataContractProvider(typeof(ObjectSettingDataContract))]
        private class CollectorSetting : Setting, ICollectorSetting 
        {
            private bool _overriden;
            private object _value;
            private Core.Config.SettingInfo _settingInfo;
            private SettingsLevel _level;
            private int _object_ID;

            public CollectorSetting(string name, object value, bool overriden)
            {
                Name = name;
                Value = value;
                _overriden = overriden;
            }

            public CollectorSetting(string name, object value)
                : this(name, value, false)
            { }

            public override bool Equals(Setting setting)
            {
                // The cast throws InvalidCastException when given any Setting subtype other than
                // CollectorSetting.
                return Equals((CollectorSetting)setting);
            }

            public bool Equals(CollectorSetting setting)
            {
                // Equality covers Name and Value only; Overriden, Level and Object_ID play no
                // part.
                return Name.Equals(setting.Name) && Value.Equals(setting.Value);
            }

            public override Setting Copy()
            {
                // The copy keeps Name, Value and Overriden; Level and Object_ID start at their
                // type defaults, and metadata is looked up again on first use.
                return new CollectorSetting(Name, Value, Overriden);
            }

            private Core.Config.SettingInfo SettingInfo
            {
                get {

                    // Looked up by name on first use and cached, so later metadata reads reuse the
                    // same configuration entry.
                    if (_settingInfo == null){
                        _settingInfo = VemConfig.Instance.CollectorSettings.GetByName(this.Name);
                    }
                    return _settingInfo; 
                }
            }

            #region ICollectorSetting Members
            [DataContractPropertyBinding("Value")]
            public object Value { 
                get { return _value; }
                set { _value = value; }
            }

            [DataContractPropertyBinding("Overriden")]
            public bool Overriden {
                get { return _overriden; }
                set { _overriden = value; }
            }

            [DataContractPropertyBinding("DefaultValue")]
            public object DefaultValue {
                get { return SettingInfo.GetDefaultValue(); }
            }

            [DataContractPropertyBinding("RequireRestart")]
            public bool RequireRestart {
                get { return SettingInfo.RequireRestart; }
            }

            [DataContractPropertyBinding("Type")]
            public Type ValueType {
                get { return SettingInfo.Type; }
            }

            [DataContractPropertyBinding("Description")]
            public string Description {
                get { return SettingInfo.Description; }
            }

            [DataContractPropertyBinding("ValidateRegex")]
            public string ValidateRegex
            {
                get { return SettingInfo.ValidateRegex; }
            }
            #endregion

            #region IEMSetting Members

            public bool IsDefaultValue {
                // Uses Equals rather than reference comparison, so a boxed 5 matches a boxed
                // default of 5.
                get { return Value.Equals(DefaultValue); }
            }

            public SettingsLevel Level {
                get { return _level; }
                set { _level = value; }
            }

            public int Object_ID {
                get { return _object_ID; }
                set { _object_ID = value; }
            }

            #endregion
        }

        private CollectorSetting GetSetting(string name)
        {
            // An unknown name throws here rather than adding a new entry.
            if (_settings.ContainsKey(name))
            {
                return (CollectorSetting)_settings[name];
            }
            else
            {
                throw new Exception(String.Format(Resources.NoCollectorSettingFound, name));
            }
        }

        #region IObservable<ICollectorSetting> Members

        public void Register(IObserver<ICollectorSetting> anObserver)
        {
            if (!m_registedObservers.Contains(anObserver))
            {
                m_registedObservers.Add(anObserver);
            }
        }

        public void UnRegister(IObserver<ICollectorSetting> anObserver)
        {
            m_registedObservers.Remove(anObserver);
        }

        private void NotifyObservers(ICollectorSetting setting)
        {
            // Observers must not Register or UnRegister from inside Notify, because the list is
            // being enumerated at that moment.
            foreach (IObserver<ICollectorSetting> obs in m_registedObservers)
            {
                obs.Notify(setting);
            }
        }
        #endregion

        public ICollectorSetting Set(string name, object value, bool overriden)
        {
            CollectorSetting setting = GetSetting(name);

            // The runtime type must match exactly: an Int32 value for an Int64 setting throws, and
            // so does a subclass of the declared type.
            if (value.GetType() != setting.ValueType)
            {
                throw new Exception(String.Format(Resources.CollectorSettingValueTypeMismatch,
                                                  name, value.GetType(),value,setting.ValueType));
            }

            object oldValue = setting.Value;
            setting.Value = value;
            // Both Value and Overriden are written before observers are called, so a notified
            // observer sees the new value and flag together.
            setting.Overriden = overriden;
            if (setting.Value != oldValue)
            {
                NotifyObservers(setting);
            }

            return setting;
        }

        public ICollectorSetting Set(string name, object value)
        {
            return Set(name, value, false);
        }

        public ICollectorSetting SetStringValue(string name, string value, bool overriden)
        {
            // The text is converted to the setting's type first, e.g. "30" becomes Int32 30 for an
            // Int32 setting; text in a bad format throws from Convert.ChangeType before Set runs.
            return Set(name, Convert.ChangeType(value, GetSetting(name).ValueType), overriden);
        }
    }
}
