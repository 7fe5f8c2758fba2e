/*
 * Compares EnterpriseManagementObjects by the value of one key property only, so collections that
 * hash or remove duplicates treat objects with the same key value as the same object. The
 * constructor rejects a null property or one that is not marked as a key.
 */
using System;
using System.Collections.Generic;
using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;

namespace Cyleno.ZentaRia.VMware.CollectorManagement
{
    internal class ManagementObjectComparer : IEqualityComparer<EnterpriseManagementObject>
    {
        private ManagementPackProperty m_keyProperty;

        internal static ManagementObjectComparer Create(ManagementPackProperty keyProperty)
        {
            return new ManagementObjectComparer(keyProperty);
        }

        internal ManagementObjectComparer(ManagementPackProperty keyProperty)
        {
            if (keyProperty == null)
                throw new ArgumentNullException("keyProperty");
            if(!keyProperty.Key)
                throw new ArgumentException("keyProperty");
            m_keyProperty = keyProperty;
        }

        public bool Equals(EnterpriseManagementObject x, EnterpriseManagementObject y)
        {
            object objectIdxValue = x[m_keyProperty].Value;
            object zzzIdxValue = y[m_keyProperty].Value;
            // Equality uses the key value's own Equals, and GetHashCode hashes that same value, so
            // equal objects always get equal hashes.
            return objectIdxValue.Equals(zzzIdxValue);
        }

        public int GetHashCode(EnterpriseManagementObject obj)
        {
            return obj[m_keyProperty].Value.GetHashCode();
        }
    }

}
