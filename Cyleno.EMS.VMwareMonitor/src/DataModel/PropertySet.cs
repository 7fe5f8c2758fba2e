/*
 * Name-to-value store for the raw properties of one managed object, filled from the
 * DynamicProperty array the property collector returns. The typed getters cast the stored object
 * to the requested type, so a type mismatch throws InvalidCastException and does not fall back to
 * a default.
 */
using System;
using System.Collections.Generic;
using Cyleno.EMS.Common.ADT;
using VimApi50;

namespace Cyleno.EMS.VMwareMonitor.DataModel
{
    public class PropertySet
    {
        public static PropertySet EMPTY = new PropertySet(0);

        private Dictionary<string, object> m_properties;

        public PropertySet(int initialCapacity)
        {
            if (initialCapacity < 0)
                throw new ArgumentOutOfRangeException("initialCapacity");
            m_properties = new Dictionary<string, object>(initialCapacity);
        }

        /// <summary>
        /// Capacity equals the array length; a repeated property name makes Add throw, because
        /// Dictionary.Add rejects existing keys.
        /// </summary>
        internal PropertySet(DynamicProperty[] propSet)
            : this(propSet.Length)
        {
            foreach (DynamicProperty dynamicProperty in propSet)
            {
                this.Add(dynamicProperty.name, dynamicProperty.val);
            }
        }

        /// <summary>
        /// Returns the internal dictionary itself, so changes made through it change this set.
        /// </summary>
        public Dictionary<string, object> GetAll()
        {
            return m_properties;
        }

        /// <summary>
        /// The getter throws KeyNotFoundException for unknown names; the setter adds or overwrites.
        /// </summary>
        public object this[string name]
        {
            get
            {
                return m_properties[name];
            }
            set
            {
                m_properties[name] = value;
            }
        }

        public void Add(string name, object value)
        {
            m_properties.Add(name, value);
        }


        /// <summary>
        /// TryGetValue with throws on type incompatibility.
        /// </summary>
        public bool TryGet<T>(string name, out T value)
        {
            object rawValue;
            if (m_properties.TryGetValue(name, out rawValue))
            {
                value = (T)rawValue;
                return true;
            }

            value = default(T);
            return false;
        }

        /// <summary>
        /// Falls back to defaultValue only when the name is absent; a stored null cast to a value
        /// type T throws.
        /// </summary>
        public T Get<T>(string name, T defaultValue)
        {
            object rawValue;
            if (m_properties.TryGetValue(name, out rawValue))
            {
                return (T)rawValue;
            }

            return defaultValue;
        }

        /// <summary>
        /// An absent name throws ArgumentException.
        /// </summary>
        public T Get<T>(string name)
        {
            object rawValue;
            if (m_properties.TryGetValue(name, out rawValue))
            {
                return (T)rawValue;
            }
            throw new ArgumentException("name");
        }
    }
}
