/*
 * Finds one management pack in a management group by its name. A blank name throws
 * ArgumentException and a missing pack throws ObjectNotFoundException.
 */
using System;
using System.Linq;
using Cyleno.MP.Toolkit;

using Microsoft.EnterpriseManagement.Configuration;

namespace Cyleno.Virt.Extensions.VMware.UI
{
    internal static class SdkHelper
    {
        internal static ManagementPack GetManagementPackByName(Microsoft.EnterpriseManagement.ManagementGroup managementGroup, string managmentPackName)
        {
            if (string.IsNullOrWhiteSpace(managmentPackName))
            {
                throw new ArgumentException($"{nameof(managmentPackName)}");
            }

            var criteria = "Name='{0}'".ToCriteria<ManagementPackCriteria>(managmentPackName);
            // If several packs match the name criteria, the first one returned is used.
            var r = managementGroup.ManagementPacks.GetManagementPacks(criteria).FirstOrDefault();
            if (r == null)
            {
                throw new ObjectNotFoundException(typeof(ManagementPack), managmentPackName);
            }

            return r;
        }
    }
}
