/*
 * Identifies a management pack by its version-independent GUID, version, system name and optional
 * key token, built either from a loaded pack or from raw values. It offers two ways to find the
 * pack it names. One is an exact lookup in a management group. The other searches a list of loaded
 * packs for the same GUID at this version or higher. The comparison operators look only at the
 * version, while Equals and GetHashCode combine the GUID and the version.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;

namespace Cyleno.MPInstallLib
{
    public sealed class MPIdentity
    {
        public readonly Guid VersionIndependentGuid;
        public readonly Version Version;
        public readonly string SystemName;
        public readonly string KeyToken;

        /// <summary>
        /// Takes the pack's Id as the version-independent GUID.
        /// </summary>
        public MPIdentity(ManagementPack managementPack)
            : this(managementPack.Id, managementPack.Version, managementPack.Name, managementPack.KeyToken)
        {
        }

        public MPIdentity(Guid versionIndependentGuid, Version version, string systemName, string keyToken = null)
        {
            VersionIndependentGuid = versionIndependentGuid;
            Version = version;
            SystemName = systemName;
            KeyToken = keyToken;
        }    

        /// <summary>
        /// Matches by system name and exact version only, ignoring the GUID and key token; a null
        /// reference never matches.
        /// </summary>
        public Boolean Match(ManagementPackReference managementPackReference)
        {
            if (managementPackReference == null)
            {
                return false;
            }
            return this.SystemName == managementPackReference.Name && this.Version == managementPackReference.Version;
        }

        #region Operators
        /// <summary>
        /// Each operator compares versions only and returns false when either side is null, so with
        /// a null operand both a &lt; b and a &gt;= b are false. Example: versions 2.0 and 1.0 give
        /// &gt; true and &lt;= false.
        /// </summary>
        public static Boolean operator >(MPIdentity identity1, MPIdentity identity2)
        {
            return identity1 != null && identity2 != null && identity1.Version > identity2.Version;
        }
        public static Boolean operator <(MPIdentity identity1, MPIdentity identity2)
        {
            return identity1 != null && identity2 != null && identity1.Version < identity2.Version;
        }
        public static Boolean operator <=(MPIdentity identity1, MPIdentity identity2)
        {
            return identity1 != null && identity2 != null && identity1.Version <= identity2.Version;
        }
        public static Boolean operator >=(MPIdentity identity1, MPIdentity identity2)
        {
            return identity1 != null && identity2 != null && identity1.Version >= identity2.Version;
        }
        #endregion

        /// <summary>
        /// Asks the management group for the pack with this exact name, key token and version; a
        /// not-found error becomes null.
        /// </summary>
        public ManagementPack Resolve(Microsoft.EnterpriseManagement.ManagementGroup managementGroup)
        {
            try
            {
                return managementGroup.ManagementPacks.GetManagementPack(SystemName, KeyToken, Version);
            }
            catch (Microsoft.EnterpriseManagement.Common.ObjectNotFoundException)
            {
            }
            return null;
        }

        /// <summary>
        /// Returns the first pack whose Id equals the GUID and whose version is at least this one,
        /// so a required 1.0 is met by a loaded 1.2; null if none matches.
        /// </summary>
        public ManagementPack Resolve(IEnumerable<ManagementPack> managementPacks)
        {
            foreach (var mp in managementPacks)
                if (mp.Id == VersionIndependentGuid && mp.Version >= Version) return mp;
            return null;
        }

        #region object: GetHashCode, Equals, ToString
        /// <summary>
        /// With weakVersionEquals the other identity's version is a lower bound: 7.1 equals 7.0
        /// weakly but not strictly. Different GUIDs or a null argument give false.
        /// </summary>
        public bool Equals(MPIdentity identity, bool weakVersionEquals)
        {
            if (object.ReferenceEquals(this, identity)) return true;
            if (identity != null)
            {
                if (VersionIndependentGuid.Equals(identity.VersionIndependentGuid))
                {
                    if (!weakVersionEquals)
                    {
                        return this.Version == identity.Version;
                    }
                    return this.Version >= identity.Version;
            }
            }
            return false;
        }
        public override bool Equals(object obj)
        {
            return Equals(obj as MPIdentity, false);
        }

        public override string ToString()
        {
            return string.Concat("[",SystemName,";",Version,";",VersionIndependentGuid,"]");
        }

        public override int GetHashCode()
        {
            return VersionIndependentGuid.GetHashCode() ^ Version.GetHashCode();
        }
        #endregion
    }
}
