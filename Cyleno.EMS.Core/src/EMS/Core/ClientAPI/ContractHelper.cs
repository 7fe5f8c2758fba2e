/*
 * Uses reflection to call the first instance method, public or not, whose
 * DataContractMethodBindingAttribute names the requested contract method. It passes the given
 * parameters and returns that method's result, or null when no method matches.
 */
using System;
using System.Reflection;
using Cyleno.EMS.ClientAPI;

namespace Cyleno.EMS.Core.ClientAPI
{
   internal static class ContractHelper
   {
      public static object InvokeImplementor(object contractImplementor, string methodName, params object[] parameters)
      {
         Type type = contractImplementor.GetType();
         var methodImpls = type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

         foreach (var m in methodImpls)
         {
            var attr = Cyleno.EMS.ClientAPI.Utils.ReflexIL.GetCustomAttribute<DataContractMethodBindingAttribute>(m, true);
            // The contract method name must match exactly, with case.
            if (attr != null && attr.ContractMethod == methodName)
            {
               return m.Invoke(contractImplementor, parameters);
            }
         }

         return null;
      }
   }
}
