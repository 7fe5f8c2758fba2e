/*
 * Wraps one managed object so that contract `T` properties can be read from it by name. The
 * managed object map is looked up again only when a newly assigned object has a different runtime
 * type. Until then, the cached map is reused.
 */
using System;

namespace Cyleno.EMS.ClientAPI
{
   /// <summary>
   /// Allows to access properties of managed object
   /// </summary>
   public sealed class ManagedObjInspector<T> where T : class, IContract
   {
      public object ManagementObject
      {
         get { return _mo; }
         set
         {
            _mo = value;
            // The value must not be null, since its type is read at once. The first assignment
            // always builds the map, because `_moType` starts null.
            if (_moType != _mo.GetType())
            {
               _moType = _mo.GetType();
               _moMap = ManagedObjectMap.GetMapFor(_moType);
            }
         }
      }

      public object GetContractPropety(string name)
      {
         // Uses the map cached for the current object's type, so `ManagementObject` must be set
         // before any property is read.
         return _contractMap.ReadProperty(_moMap, _mo, name);
      }

      private object _mo;
      private Type _moType;
      private ManagedObjectMap _moMap;
      ContractMap<T> _contractMap = ContractMap<T>.Map;
   }
}
