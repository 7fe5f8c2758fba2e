/*
 * Lists what a client session can do with managed data: create, save and fetch instances, query
 * them by contract type with or without a filter, and list or invoke provider methods. Arguments
 * to invoked methods are passed by name in a dictionary.
 */
using System;
using System.Collections.Generic;
using Cyleno.EMS.ClientAPI.MethodCalling;

namespace Cyleno.EMS.ClientAPI
{
    public interface IClientSession
    {         
        String UUID { get; }

        String CheckConnection(String message);

        ManagementClass CreateInstance(String className, 
            params object[] args);

        ManagementClass Save(ManagementClass dataInst);

        ManagementClass GetInstance(Type providerContract, ManagementClass managementClass);
                
        ResultSet GetInstances(Type providerContract);
        
        ResultSet GetInstances(Type providerContract, string filter);
        
        ProviderMethod[] GetProviderStaticMethods(Type providerContract);
        
        ProviderMethod[] GetProviderInstanceMethods(Type providerContract);

        Object InvokeProviderMethod(Type providerContract, String methodName,
            Dictionary<String, Object> arguments);

        /// <summary>
        /// Takes the target instance where InvokeProviderMethod takes a contract type.
        /// </summary>
        Object InvokeInstanceMethod(ManagementClass thisArg, 
            String methodName, Dictionary<String, Object> arguments);
    }
}
