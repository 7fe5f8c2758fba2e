/*
 * Maps each public property of a contract type T to a contract name, and reads those values from a
 * managed object through a ManagedObjectMap. The map for each T is built once, by reflection, when
 * the static Map field is first initialised; the same pass records which property carries
 * IdAttribute as the key. The read methods match contract names (and, for most reads, property
 * types) against the managed object's bound properties, so a contract property with no counterpart
 * is skipped or yields no accessor.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Principal;
using SClock = System.Diagnostics.Stopwatch;
using Cyleno.EMS.ClientAPI.Framework;
using Cyleno.EMS.ClientAPI.Utils;
using System.Collections.Concurrent;


namespace Cyleno.EMS.ClientAPI
{
    /// <summary>
    /// Specifies an contract type. 
    /// This type hav a mapping between contract attribs and reflexIL attribs. 
    /// </summary>
    /// <typeparam name="T">Contract type.</typeparam>
    public sealed class ContractMap<T> : IContractMap
        where T : class, IContract
    {
        /// <summary>
        /// Built by the type initializer, so any exception from the constructor (for example a
        /// duplicate contract name) surfaces as a TypeInitializationException on first access.
        /// </summary>
        public static readonly ContractMap<T> Map = new ContractMap<T>();

        /// <summary>
        /// Initialize contract map.
        /// </summary>
        private ContractMap() {
            Type t = typeof(T);

            ContractInfo = ContractInfo.GetContract(t);

            PropertyInfo[] allProps = t.GetProperties();
            _propertyMap = new Dictionary<string, PropertyInfo>();
            foreach (PropertyInfo itm in allProps) {
                // The key is the PropertyAttribute name when the attribute is present; otherwise
                // the CLR property name is used.
                PropertyAttribute at = ReflexIL.GetCustomAttribute<PropertyAttribute>(itm, false);
                string key = itm.Name;
                if (at != null)
                {
                    key = at.Name;
                    if ( at is IdAttribute) {
                        // If several properties carry IdAttribute, the last one enumerated becomes
                        // the key property.
                        _keyPropertyName = at.Name ?? itm.Name;
                        _keyProperty = itm;
                    }
                }
                // Dictionary.Add throws on a repeated key, so two properties mapping to the same
                // contract name stop construction.
                _propertyMap.Add(key, itm);
            }
        }
        /// <summary>
        /// Enumerate properties and return name-value pairs.
        /// </summary>
        /// <param name="objMap">Managed object property mapper.</param>
        /// <param name="managementObject">Managed object.</param>
        /// <returns>Enumerator over properties and their values.</returns>
        public IEnumerable<KeyValuePair<string, object>> ReadManagedObjectContract(ManagedObjectMap objMap, object managementObject) {
            int count = _propertyMap.Count;
            PropertyInfo[] propItems = new PropertyInfo[count];
            _propertyMap.Values.CopyTo(propItems, 0);

            // The iterator is lazy: each value is read from the managed object only as the caller
            // advances the enumeration.
            foreach (KeyValuePair<string, PropertyInfo> contractProperty in _propertyMap) 
            {
                string contractPropertyName = contractProperty.Key;
                // The accessor comes back null unless the managed object binds the same name with
                // exactly the same property type; such properties are left out of the result.
                IPropertyAccessor valAccessor = objMap.GetPropertyValue(contractPropertyName, contractProperty.Value.PropertyType);
                if (valAccessor != null) {
                    yield return new KeyValuePair<string, object>(contractPropertyName, valAccessor.GetValue(managementObject));
                }
            }
        }
        /// <summary>
        /// Return contract key.
        /// </summary>
        /// <param name="objMap">Managed object property mapper.</param>
        /// <param name="managementObject">Managed object.</param>
        /// <returns>Contract key value.</returns>
        public object ReadContractKey(ManagedObjectMap objMap, object managementObject) {
            // Looks up the managed property by the IdAttribute name and requires the same type as
            // the contract's key property.
            IPropertyAccessor propAccessor = objMap.GetPropertyValue(_keyPropertyName, _keyProperty.PropertyType);
            return propAccessor.GetValue(managementObject);
        }

        internal object ReadProperty(ManagedObjectMap objMap, object managementObject, string name) {
            // Matches by name only, without the type check used by the other two reads.
            IPropertyAccessor propAccessor = objMap.GetPropertyValue(name);
            return propAccessor.GetValue(managementObject);
        }


        private Dictionary<string, PropertyInfo> _propertyMap;
        private string _keyPropertyName;
        private PropertyInfo _keyProperty;

        public readonly ContractInfo ContractInfo;
    }
}
