/*
 * Marks a class or interface, at most once, with either a contract name or a provider type; each
 * constructor sets only one, so the other property stays null.
 */
using System;

namespace Cyleno.EMS.ClientAPI
{
   [AttributeUsage(AttributeTargets.Interface | AttributeTargets.Class, AllowMultiple = false)]
   public class DataContractClassAttribute : Attribute
   {
      private string m_name;
      private Type m_provider;

      public DataContractClassAttribute(string className) { m_name = className; }

      public DataContractClassAttribute(Type provider) { m_provider = provider; }

      public Type Provider { get { return m_provider; } }

      public string ContractName { get { return m_name; } }
   }
}
