/*
 * Binds `ManagementClass` to contract `T` through the shared `ContractMap<T>.Map`. It supplies
 * custom serialization that stores only the data array and the contract name. On deserialization,
 * the special constructor just keeps the `SerializationInfo`, leaving `Data` and the key unset.
 * `OnDeserialization` later restores the array and takes the key from the contract's key property
 * slot.
 */
using System;
using System.Runtime.Serialization;
using Cyleno.EMS.ClientAPI.Database;
using Cyleno.EMS.ClientAPI.Framework;

namespace Cyleno.EMS.ClientAPI
{
   /// <summary>
   /// C# managed data
   /// </summary>
   [Serializable]
   public sealed class ManagementData<T> : ManagementClass, ISerializable, IDeserializationCallback
      where T : class, IContract
   {
      public ManagementData(object managementObject)
         : base(managementObject)
      {
      }

      internal ManagementData(object[] data)
         : base(data)
      {
      }



      override public Type Contract
      {
			get { return typeof(T); }
      }

      protected override ContractInfo ContractInfo
      {
         get { return _contractMap.ContractInfo; }
      }

      protected override IContractMap GetContractMap()
      {
		 return _contractMap;
      }

      [System.Security.Permissions.SecurityPermission(
         System.Security.Permissions.SecurityAction.Demand, SerializationFormatter = true)]
      private ManagementData(SerializationInfo info, StreamingContext context)
      {
         // No base constructor with arguments runs here, so `Data` stays null until
         // `OnDeserialization` fills it.
         m_siInfo = info;
      }



      [System.Security.SecurityCritical]
      public void GetObjectData(SerializationInfo info, StreamingContext context)
      {
         // Only the values and contract name are written. The key is rebuilt from the data on
         // load, and the live managed object is not kept.
         info.AddValue(c_Data, Data, typeof(object[]));
         info.AddValue(c_ContractName, ContractInfo.ContractName, typeof(string));
      }



      void IDeserializationCallback.OnDeserialization(Object sender)
      {
         if (m_siInfo == null) return;   //Somebody had a dependency on this class and fixed us up before OnDeserialization.
         
         string sName = m_siInfo.GetString(c_ContractName);
         _contractMap = ContractMap<T>.Map;
         ContractInfo contractInfo = _contractMap.ContractInfo;

         Data = m_siInfo.GetValue(c_Data, typeof(object[])) as object[];
         // Example: if the contract's key property has `Index` 0, the key becomes `Data[0]` as a
         // string, or null when that slot holds a non-string.
         ManagementKey = Data[contractInfo.KeyProperty.Index] as string;
      }

      private const string c_Data = "data";
      private const string c_ContractName = "ContractName";
      private System.Runtime.Serialization.SerializationInfo m_siInfo;

      [NonSerializedAttribute()]
      private ContractMap<T> _contractMap = ContractMap<T>.Map;
   }
}
