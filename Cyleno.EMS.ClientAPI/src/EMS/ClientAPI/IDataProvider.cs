/*
 * Combines provider metadata and method listing with instance operations: create, save, delete,
 * fetch one, and enumerate all or a filtered set.
 */
using System;
using System.Collections.Generic;

namespace Cyleno.EMS.ClientAPI
{
    public interface IDataProvider:IProviderMeta, IProviderMethods
    {
        ManagementClass CrateInstance(params Object[] args);
        void DeleteInstance(ManagementClass instance);
        ManagementClass SaveInstance(ManagementClass dataInstance);
        IEnumerable<ManagementClass> Enumerate();

        IEnumerable<ManagementClass> Enumerate(string filter);

        ManagementClass GetInstance(ManagementClass inst);        
    }
}
