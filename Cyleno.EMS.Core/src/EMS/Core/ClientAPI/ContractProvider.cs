/*
 * Base class that pairs a contract type with a data provider type and copies contract values into
 * the provider's backing object. The constructor reads the contract name from the contract type's
 * data-contract attribute and takes the method list cached for the provider type.
 * SaveInstanceInternal builds a proxy over a management class, resolves the backing instance
 * through the derived class's Provider, and then copies each writable contract property into a
 * provider property bound to it by name and type.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;
using Cyleno.EMS.ClientAPI;
using Cyleno.EMS.ClientAPI.MethodCalling;
using Cyleno.EMS.ClientAPI.Utils;
using Cyleno.EMS.Common.Utils;

namespace Cyleno.EMS.Core.ClientAPI
{
    /// <summary>
    /// The universal contract/provider realization.
    /// </summary>
    public abstract class ContractProvider<TContract, TProvider> : IProviderMethods where TContract : class, IContract
                                                                                    where TProvider : IDataProvider
    {
        /// <summary>
        /// 60 * 1000 gives 60000 milliseconds, exposed to derived classes.
        /// </summary>
        protected const int MIN_TIMEOUT_MS = 60 * 1000; // 60 sec.

        private IProxyFactory _proxyFactory;
        private string _contractName;
        private ReadOnlyCollection<ProviderMethod> _methods;

        protected abstract IDataProvider Provider { get; }

        public ContractProvider(IProxyFactory proxyFactory)
        {
            Assert.ArgumentNotNull(proxyFactory, "proxyFactory");
            _proxyFactory = proxyFactory;
            var dataContractAttribute = ClientSessionImpl.GetTypeDataContract(DataContract);
            _contractName = dataContractAttribute.ContractName;
            // The list comes from storage keyed by TProvider, so providers that share a provider
            // type get the same collection.
            _methods = ProviderMethod.CashedStorage<TProvider>.ProviderMethods;
        }

        public ReadOnlyCollection<ProviderMethod> GetMethods()
        {
            return _methods;
        }

        public Type DataContract
        {
            get
            {
                return typeof (TContract);
            }
        }
   
        public string DataContractName
        {
            get
            {
                return _contractName;
            }
        }

        protected IProxyFactory ProxyFactory
        {
            get
            {
                return _proxyFactory;
            }
        }

        protected TContract MakeProxy(ManagementClass mc)
        {
            return ProxyFactory.CreateProxy<TContract>(mc, this);        
        }

        protected void SaveInstanceInternal(ManagementClass mc)
        {
            // Property values are read from this proxy rather than from mc directly, so they pass
            // through the contract's view of the management class.
            TContract Contract = MakeProxy(mc);
            // SAVE INTO PROVIDER.
            var InstanceForSaving = mc.Resolve(Provider);
            // If the provider resolves no instance, nothing is copied and the method returns
            // without signalling it.
            if (InstanceForSaving != null)
            {
                var Properties = GetContractModifiers(DataContract);
                foreach (PropertyInfo pi in Properties)
                {
                    PropertyAttribute PA = ReflexIL.GetCustomAttribute<PropertyAttribute>(pi, false);
                    string BindingName = pi.Name;
                    // A non-empty attribute Name overrides the property name. For example, a
                    // contract property Size with Name "Capacity" binds to "Capacity".
                    if (!string.IsNullOrEmpty(PA.Name))
                        BindingName = PA.Name;
                    // Contract properties with no matching provider property are skipped silently.
                    var PropertyInProvider = ResolveBindedProperty(InstanceForSaving, BindingName, pi.PropertyType);
                    if (PropertyInProvider != null)
                    {
                        PropertyInProvider.SetValue(InstanceForSaving, pi.GetValue(Contract, null), null);
                    }
                }
            }
        }

        private PropertyInfo[] GetContractModifiers(Type contractType)
        {
            var Result = new List<PropertyInfo>();
            // The result keeps only properties that have a setter.
            foreach (PropertyInfo pi in contractType.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.SetProperty))
            {
                if (pi.CanWrite)
                {
                    Result.Add(pi);
                }
            }
            return Result.ToArray();
        }


        private PropertyInfo ResolveBindedProperty(Object bindedObject, string propertyBindingName, Type expectedType)
        {
            Type BindedObjectType = bindedObject.GetType();
            // The loop walks up the base types because private properties declared on a base class
            // are not returned by the derived type's GetProperties. A match on the most derived
            // type wins.
            while (BindedObjectType != null)
            {
                PropertyInfo[] BindedTypeProperties = BindedObjectType.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                foreach (PropertyInfo pi in BindedTypeProperties)
                {
                    var Attr = ReflexIL.GetCustomAttribute<DataContractPropertyBindingAttribute>(pi, true);
                    if (pi.CanWrite && Attr != null)
                    {
                        string ResultPropertyBindingName = string.IsNullOrEmpty(Attr.ContractField) ? pi.Name : Attr.ContractField;
                        // The name comparison is case-sensitive, and the types must be exactly
                        // equal. For example, an int contract property will not bind to a long
                        // provider property.
                        if (string.Compare(ResultPropertyBindingName, propertyBindingName) == 0 && expectedType == pi.PropertyType)
                        {
                            return pi;
                        }
                    }
                }
                BindedObjectType = BindedObjectType.BaseType;
            }
            // A null result tells SaveInstanceInternal to skip this property.
            return null;
        }
 
    }
}
