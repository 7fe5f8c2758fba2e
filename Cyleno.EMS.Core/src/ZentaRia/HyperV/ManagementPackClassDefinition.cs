/*
 * Names a class inside a management pack and resolves it against a management group. Resolve looks
 * up the pack by name, then the class inside that pack, and turns either lookup failing into a
 * plain Exception.
 */
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;
using System;
using Cyleno.EMS.Core;

namespace Cyleno.ZentaRia.HyperV
{
    internal class ManagementPackClassDefinition
    {
        public readonly string ManagementPackName;
        public readonly string ManagementPackClass;
        
        public ManagementPackClassDefinition(string managementPackName, string managementPackClass)
        {
            ManagementPackName = managementPackName;
            ManagementPackClass = managementPackClass;
        }

        public ManagementPackClass Resolve(Microsoft.EnterpriseManagement.EnterpriseManagementGroup managementGroup)
        {
            // A missing pack throws before any class lookup is tried.
            var managementPack = managementGroup.GetManagementPackByName(ManagementPackName, false); 
            if (managementPack == null)
            {
                throw new Exception("HyperVDiscoveryMp.ManagementPackName");
            }

            ManagementPackClass retval = null;
            ObjectNotFoundException err = null;
            try
            {
                retval = managementGroup.EntityTypes.GetClass(ManagementPackClass, managementPack);
            }
            catch (ObjectNotFoundException e)
            {
                err = e;
            }

            // A null result and a caught ObjectNotFoundException end in the same Exception, with
            // the caught one, if any, as its inner exception.
            if (retval == null || err != null)
            {
                throw new Exception("HyperVDiscoveryMp.StubObjectClassName", err);
            }

            return retval;
        }
    }
}
