/*
 * Builds and caches, per managed type, a table from contract field names to properties tagged with
 * DataContractPropertyBindingAttribute, collected across the whole base-type chain. GetMapFor
 * creates each map once under a lock and returns the cached instance afterwards; construction
 * fails for types without DataContractProviderAttribute. Lookups return a reflection-based
 * accessor that reads or writes the bound property on a given object, or null when the name (or
 * its exact type) is not bound.
 */
using Cyleno.EMS.ClientAPI.Utils;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;


namespace Cyleno.EMS.ClientAPI
{
    /// <summary>
    /// The type map for managednetiss.
    /// </summary>
    public sealed class ManagedObjectMap
    {
        public static ManagedObjectMap GetMapFor(Type managedObjType)
        {
            // Locks the cache's SyncRoot so that two threads cannot both build and Add a map for
            // the same type.
            lock(((ICollection)ManagementTypeCashe).SyncRoot)
            {
                ManagedObjectMap objMap;
                
                if (ManagementTypeCashe.TryGetValue(managedObjType, out objMap) == false) {
                    // If construction throws, nothing is added and the next call tries again.
                    objMap = new ManagedObjectMap(managedObjType); 
                    ManagementTypeCashe.Add(managedObjType, objMap);
                }
                return objMap;
            }
        }

        private ManagedObjectMap(Type managedObjType) 
        {
            // Inherited attributes count, so a type deriving from an attributed class is accepted.
            _managedObjectContractInfo = ReflexIL.GetCustomAttribute<DataContractProviderAttribute>(managedObjType, true) ;
            if (_managedObjectContractInfo == null) 
                throw new ArgumentException(string.Format(global::Cyleno.EMS.ClientAPI.Resources.ManagedObjectMapTypeNotImplementContract, managedObjType.FullName) );

            ManagedObjectType = managedObjType;
            _contractProperties = GetTypePropertiesDeep();

        }

        public DataContractProviderAttribute ContractInfo
        {
            get { return _managedObjectContractInfo; }
        }

        public IPropertyAccessor GetPropertyValue(string propName) {
                
            PropertyInfo pinfo; 
            // Returns null rather than throwing when the name is not bound.
            if (_contractProperties.TryGetValue(propName , out pinfo)) {
                return new PropertyAccessor(pinfo);
            }

            return null;
        }
        public IPropertyAccessor GetPropertyValue(string propName, Type propType) {

            PropertyInfo pinfo; 
            // Types must be identical, not merely assignable: a bound int property asked for as
            // long yields null.
            if (_contractProperties.TryGetValue(propName , out pinfo) && pinfo.PropertyType == propType) {
                return new PropertyAccessor(pinfo);
            }

            return null;
        }

        #region Private stuff

        private Dictionary<string, PropertyInfo> GetTypePropertiesDeep() {
            
            Type       t = ManagedObjectType;
            Dictionary<string, PropertyInfo> allProps = new Dictionary<string,PropertyInfo>();
            
            // Walks from the type itself up to System.Object; DeclaredOnly makes each level
            // contribute only its own properties, including non-public ones.
            while( t != null)
            {
                IEnumerable<PropertyInfo> props = t.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly | BindingFlags.InvokeMethod);
                foreach( PropertyInfo pinfo in props)
                {
                    DataContractPropertyBindingAttribute battrib = ReflexIL.GetCustomAttribute<DataContractPropertyBindingAttribute>(pinfo, true);
                    if (battrib != null) {
                        // The binding's ContractField overrides the property name when it is set.
                        string bindName = (battrib.ContractField != null) ? battrib.ContractField : pinfo.Name;
                        // A name bound both on a derived type and on a base type makes Add throw,
                        // which aborts construction of the map.
                        allProps.Add(bindName, pinfo);
                    }
                }
                t = t.BaseType;
            }

            return allProps;
        }

        private static readonly Dictionary<Type, ManagedObjectMap> ManagementTypeCashe = new Dictionary<Type, ManagedObjectMap>();

        private Dictionary<string, PropertyInfo> _contractProperties;
        #endregion //Eof #region Private stuff

        public readonly Type ManagedObjectType;



        #region PropertyAccessor

        /// <summary>
        /// Holds only the PropertyInfo; a new accessor is created on every lookup.
        /// </summary>
        struct PropertyAccessor : IPropertyAccessor 
        {
            private PropertyInfo _propInfo;

            public PropertyAccessor(PropertyInfo propInfo) {
                _propInfo = propInfo;
            }

            public string Name
            {
                get { return _propInfo.Name; }
            }

            public Type Type
            {
                get { return _propInfo.PropertyType; }
            }

            public object GetValue(object managedObj) {
                if (managedObj == null) throw new ArgumentNullException("managedObj");
                return _propInfo.GetValue(managedObj, null);
            }
            /// <summary>
            /// Despite its name this overload writes value into the property through SetValue.
            /// </summary>
            public void GetValue(object managedObj, object value) {
                if (managedObj == null) throw new ArgumentNullException("managedObj");
                _propInfo.SetValue(managedObj, value, null);
            }
        }

        #endregion //Eof PropertyAccessor

		/// <summary>
		/// Managed object (instance) contract data.
		/// </summary>
        private DataContractProviderAttribute _managedObjectContractInfo;
    }
}
