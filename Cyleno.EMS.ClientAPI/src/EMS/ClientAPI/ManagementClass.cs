/*
 * Holds the contract property values of a managed object in a flat `object` array, with one slot
 * per contract property, and reads and writes them by name. Derived classes supply the
 * `ContractInfo` and `IContractMap`. The public constructor sizes the array from
 * `ContractInfo.PropertiesCount`, and `Init` then copies every value the map reads from the
 * managed object into its slot. `Init` also stores the string key and keeps a reference to the
 * source object. That reference is not serialized. `Resolve` uses the key to find the matching
 * live object among a provider's entries.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Cyleno.EMS.ClientAPI.Database;
using Cyleno.EMS.ClientAPI.Framework;
using Cyleno.EMS.ClientAPI.Utils;
using System.Runtime.CompilerServices;

namespace Cyleno.EMS.ClientAPI
{
   [Serializable]
	public abstract class ManagementClass
	{

      internal ManagementClass()
      {
      }

      public ManagementClass(object managementObject)
      {
         if (managementObject == null)
         {
            throw new ArgumentNullException("managementObject");
         }

         // `ContractInfo` is abstract and is read here before any derived constructor body runs.
         // It works for `ManagementData` only because its field initializer sets `_contractMap`
         // before this base constructor executes.
         m_data = new object[ContractInfo.PropertiesCount];
         Init(managementObject);
      }

      internal ManagementClass(object[] data)
      {
         m_key = null;
         // The array is adopted as given, not copied, and no key is set.
         m_data = data;
      }

		/// <summary>
		/// Retursn Contract of this management data
		/// </summary>
		abstract public Type Contract { get; }

      protected internal object[] Data
      {
         get { return m_data; }
         protected set { m_data = value; }
      }
      
      protected abstract ContractInfo ContractInfo { get; }

		private void Init(object managementObject)
      {
         ManagedObjectMap moMap = ManagedObjectMap.GetMapFor(managementObject.GetType());
         IContractMap dataMap = GetContractMap();

         Type contractType = moMap.ContractInfo.Contract;

         IEnumerable<KeyValuePair<string, object>> values = dataMap.ReadManagedObjectContract(moMap, managementObject);

			foreach (KeyValuePair<string, object> itmValues in values)
			{
				string functionName = itmValues.Key;
				object functionValue = itmValues.Value;

				// Each name the map returns must have an offset in `ContractInfo`, since the write
				// goes through the indexer.
				this[functionName] = functionValue;
			}

         // The `as` cast leaves the key null when the map returns a value that is not a string.
         m_key = dataMap.ReadContractKey(moMap, managementObject) as string;

         // set underlying managed object
         ManagementObject = managementObject;
      }

      /// <summary>
      /// Returns the value of the first property whose binding attribute names `propName`, or null
      /// when none matches.
      /// </summary>
      private object BindManagementProperty(
         PropertyInfo[] typeProperties,
         object managementObject, 
         string propName)
      {
         // walk through the properties and get the one bound to the contract property
         for (int i = 0; i < typeProperties.Length; ++i)
         {
            PropertyInfo property = typeProperties[i];
            DataContractPropertyBindingAttribute attr = ReflexIL.GetCustomAttribute<DataContractPropertyBindingAttribute>(property, true);

            if (string.Compare(attr.ContractField, propName) == 0)
            {
               return property.GetValue(managementObject, null);
            }
         }

         return null;
      }

      private PropertyInfo[] GetTypePropertiesDeep(Type type)
      {
         var buildInList = new List<PropertyInfo>(10);

         // Walks from the given type up through each base type, keeping only properties that carry
         // the binding attribute.
         for (; type != null; type = type.BaseType)
         {
            PropertyInfo[] typeProperties = type.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

            foreach (PropertyInfo propInfo in typeProperties)
            {
               DataContractPropertyBindingAttribute attr = ReflexIL.GetCustomAttribute<DataContractPropertyBindingAttribute>(propInfo, true);
               if (attr != null)
                  buildInList.Add(propInfo);
            }
         }	

         return buildInList.ToArray();
      }

		public object this[string name]
		{
			// The name is turned into an array slot by `ContractInfo`, so the array length must
			// match that contract's property count.
			get { return m_data[ContractInfo.GepPropertyOffset(name)]; }
         set { m_data[ContractInfo.GepPropertyOffset(name)] = value; }
      }
      
		public void Set<T>(string name, T value)
		{
			this[name] = value;
		}

		public T Get<T>(string name)
		{
         // This is a plain cast, so it throws `InvalidCastException` when the stored value is of
         // another type. It also throws when the slot is null and `T` is a non-nullable value
         // type.
         return (T)this[name];
		}

      public T GetProperty<T>(string propertyName)
      {
         return Get<T>(propertyName);
      }

      abstract protected IContractMap GetContractMap();

      public string ManagementKey
      {
         get { return m_key; }
         protected set { m_key = value; }
      }
		
		public object Resolve(IDataProvider provider)
		{
			// Returns the `ManagementObject` of the first enumerated entry whose key equals this
			// one. `string.Compare` treats two null keys as equal, so a null key matches the first
			// entry with a null key. The method returns null when nothing matches.
			foreach (ManagementClass mngClass in provider.Enumerate())
			{
				if (string.Compare(mngClass.ManagementKey, ManagementKey) != 0)
					continue;

				return mngClass.ManagementObject;
			}
			return null;
      }
      /// <summary>
      /// underlying managed object. 
      /// </summary>
      [NonSerializedAttribute()]
      internal object ManagementObject;

      private object[]   m_data;
      private string     m_key;

   }
}
