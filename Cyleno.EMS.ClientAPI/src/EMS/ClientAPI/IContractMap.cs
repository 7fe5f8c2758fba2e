/*
 * Reads a managed object through its map, either as property name/value pairs or as just its key.
 */
using System.Collections.Generic;

namespace Cyleno.EMS.ClientAPI
{
    public interface IContractMap
    {
        IEnumerable<KeyValuePair<string, object>>
             ReadManagedObjectContract(ManagedObjectMap objMap, object managementObject);

        object ReadContractKey(ManagedObjectMap objMap, object managementObject);
    }
}
