/*
 * Base for a named collection of settings of type T. _settings maps each name to its setting and
 * serves lookup, counting, copying and enumeration. A derived class may supply defaults through
 * GetDefaultSettings, which lets IsDefault compare a setting with the default of the same name.
 */
namespace Cyleno.EMS.Core.Data.Model
{
    using System;
    using System.Collections.Generic;

    public abstract class Settings<T> : IEnumerable<T> where T : INamedSetting
    {
        /// <summary>
        /// Must be assigned before any lookup, Count or enumeration is used.
        /// </summary>
        protected Dictionary<string, T> _settings;

        protected virtual Dictionary<string, T> GetDefaultSettings()
        {
            // Without an override, GetDefaultSetting and IsDefault throw NotSupportedException.
            throw new NotSupportedException();
        }

        protected static void AddToDictionary(Dictionary<string, T> dictionary, T setting)
        {
            // Duplicate names are rejected; in the array overload, settings added before the
            // duplicate stay in the dictionary.
            if (dictionary.ContainsKey(setting.Name))
                throw new ArgumentException("setting");
            dictionary.Add(setting.Name, setting);
        }

        protected static void AddToDictionary(Dictionary<string, T> dict, T[] settings)
        {
            foreach (T each in settings)
            {
                AddToDictionary(dict, each);
            }
        }

        protected T GetDefaultSetting(string name)
        {
            if (GetDefaultSettings().ContainsKey(name))
            {
                return GetDefaultSettings()[name];
            }
            throw new ArgumentException("name");
        }

        T GetDefaultSetting(T setting)
        {
            return GetDefaultSetting(setting.Name);
        }

        public bool IsDefault(T setting)
        {
            // Equality is whatever T.Equals defines; an unknown name throws ArgumentException.
            return setting.Equals(GetDefaultSetting(setting));
        }


        public T Get(String name)
        {
            T result;
            if (_settings.TryGetValue(name, out result))
                return result;
            // A missing name gives default(T), null for reference types, instead of throwing.
            return default(T);
        }

        public bool Contains(String name)
        {
            return _settings.ContainsKey(name);
        }

        public List<T> ToList()
        {
            List<T> list = new List<T>();
            foreach (KeyValuePair<String, T> kv in this._settings)
            {
                list.Add(kv.Value);
            }
            return list;
        }

        public int Count
        {
            get
            {
                return _settings.Count;
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public IEnumerator<T> GetEnumerator()
        {
            // Lazy: the dictionary is read as the caller iterates, so changing _settings meanwhile
            // makes the enumerator throw InvalidOperationException.
            foreach (var each in this._settings.Values)
            {
                yield return each;
            }
        }
    }
}
