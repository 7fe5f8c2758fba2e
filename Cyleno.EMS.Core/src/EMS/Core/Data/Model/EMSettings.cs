/*
 * Keeps the manager settings as a dictionary keyed by name, seeded with every configured manager
 * setting at its default. Changes are applied by name, and registered observers are told about
 * each one. It mirrors the collector settings but has no override, level or object tracking.
 * Metadata comes from the manager configuration entry of the same name. Set enforces the exact
 * runtime type, and SetStringValue converts text before calling Set and wraps any failure in one
 * exception.
 */
using System;
using System.Collections.Generic;
using Cyleno.EMS.ClientAPI;
using Cyleno.EMS.Core.Config;
using Cyleno.EMS.Core.Data.Repository;

namespace Cyleno.EMS.Core.Data.Model
{
    public class EMSettings : Settings<IEMSetting>, IObservable<IEMSetting>
    {
		#region IObservable<IEMSetting>
		/// <summary>
		/// Observers are kept in registration order; Register skips duplicates.
		/// </summary>
		List<IObserver<IEMSetting>> m_registedObservers = new List<IObserver<IEMSetting>>();

        #endregion

        public EMSettings()
        {
            _settings = new Dictionary<string, IEMSetting>();
            EMSetting setting;

            // No level filter applies here; every configured manager setting is loaded with its
            // default value.
            foreach (ManagerSettingInfo info in VemConfig.Instance.ManagerSettings)
            {
                setting = new EMSetting(info.Name, info.GetDefaultValue());
                Settings<IEMSetting>.AddToDictionary(this._settings, setting);
            }
        }

		#region IObservable<IEMSetting>
        public void Register(IObserver<IEMSetting> anObserver)
        {
            if(!m_registedObservers.Contains(anObserver))
            {
                m_registedObservers.Add(anObserver);
            }
        }

        public void UnRegister(IObserver<IEMSetting> anObserver)
        {
            m_registedObservers.Remove(anObserver);
        }

		private void NotifyObservers(IEMSetting setting)
        {
            // Observers must not Register or UnRegister from inside Notify, since the list is
            // being enumerated.
            foreach (IObserver<IEMSetting> obs in m_registedObservers)
            {
                obs.Notify(setting);
            }
        }
        #endregion

      
        [DataContractProvider(typeof(ManagerConfigurationDataContract))]
        private class EMSetting : Setting, IEMSetting
        {
            private object _value;
            private ManagerSettingInfo _settingInfo;

            public EMSetting(string name, object value)
            {
                Name = name;
                Value = value;
            }

            /// <summary>
            /// The typed overloads box their value and forward to the object constructor, so all
            /// three store the same way.
            /// </summary>
            public EMSetting(string name, string value) : this(name, (object) value)
            {}

            public EMSetting(string name, int value) : this(name, (object) value)
            {}

            public EMSetting(string name, bool value) : this(name, (object) value)
            {}

            public bool Equals(EMSetting setting)
            {
                return Name.Equals(setting.Name) && Value.Equals(setting.Value);
            }

            public override bool Equals(Setting setting)
            {
                // The cast throws InvalidCastException for Setting subtypes other than EMSetting.
                return Equals((EMSetting)setting);
            }

            public override Setting Copy()
            {
                // Only Name and Value are copied; metadata is fetched again by name on first use.
                return new EMSetting(Name, Value);
            }

            private ManagerSettingInfo SettingInfo
            {
                get {

                    // Resolved by name once and cached for the later metadata getters.
                    if (_settingInfo == null){
                        _settingInfo = VemConfig.Instance.ManagerSettings.GetByName(this.Name);
                    }
                    return _settingInfo; 
                }
            }
            #region IEMSetting Members
            [DataContractPropertyBinding("Value")]
            public object Value { 
                get { return _value; }
                set { _value = value; }
            }

            [DataContractPropertyBinding("DefaultValue")]
            public object DefaultValue {
                get { return SettingInfo.GetDefaultValue(); }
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
                // Compares with Equals, so boxed values of equal content count as the default.
                get { return Value.Equals(DefaultValue); }
            }

            #endregion
        }

        private EMSetting GetSetting(string name)
        {
            // An unknown name throws rather than creating an entry.
            if (_settings.ContainsKey(name))
            {
                return (EMSetting) _settings[name];
            }
            else
            {
                throw new Exception(String.Format(Resources.UnknownVesSettingName, name));
            }
        }

        public IEMSetting Set(string name, object value)
        {
            EMSetting setting = GetSetting(name);

            // The runtime type must equal ValueType exactly; e.g. an Int32 value for an Int64
            // setting throws.
            if (value.GetType() != setting.ValueType)
            {
                throw new Exception(String.Format(Resources.VesSettingValueTypeMismatch,
                                                  name, value.GetType(),value,setting.ValueType));
            }

            object oldValue = setting.Value;
            setting.Value = value;
            if (setting.Value != oldValue)
            {
                NotifyObservers(setting);
            }
            return setting;
        }

        public IEMSetting SetStringValue(string name, string value)
        {
            try
            {
                // Any failure here, whether an unknown name, a failed conversion or a type
                // mismatch, is rethrown as one exception naming the value and setting, with the
                // original kept as the inner exception.
                return Set(name, Convert.ChangeType(value, GetSetting(name).ValueType));
            }
            catch (Exception rootEx)
            {
                throw new Exception(String.Format(Resources.VesSettingFailedToSetValue, value, name), rootEx);
            }
        }
    }
}
