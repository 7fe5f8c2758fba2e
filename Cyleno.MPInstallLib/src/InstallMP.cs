using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.Configuration.IO;

namespace Cyleno.MPInstallLib
{
    /// <summary>
    /// One file of an installation scope: a management pack (.xml, .mp) or a bundle (.mpb) with the
    /// packs it holds. Its identity is that of the first pack; two entries are equal when their
    /// identities are.
    /// </summary>
    public sealed class InstallMP
    {
        readonly ManagementGroup _managementGroup;

        InstallMP(ManagementGroup managementGroup, IList<ManagementPack> containedManagementPacks)
        {
            _managementGroup = managementGroup;
            ContainedManagementPacks = containedManagementPacks;
            Identity = new MPIdentity(containedManagementPacks[0]);
        }

        public static InstallMP CreateMp(string filePath, ManagementGroup managementGroup)
        {
            IList<ManagementPack> managementPacks = string.Equals(Path.GetExtension(filePath), ".mpb", StringComparison.OrdinalIgnoreCase)
                ? new ManagementPackBundle(filePath).ManagementPacks
                : new List<ManagementPack> { new ManagementPack(filePath) };
            return new InstallMP(managementGroup, managementPacks);
        }

        public IList<ManagementPack> ContainedManagementPacks { get; private set; }

        public MPIdentity Identity { get; private set; }

        /// <summary>
        /// Compares the pack with the version of it that the management group holds now.
        /// </summary>
        public InstallMPStatus Status
        {
            get
            {
                try
                {
                    var installed = new MPIdentity(_managementGroup.ManagementPacks.GetManagementPack(Identity.VersionIndependentGuid));
                    return installed > Identity ? InstallMPStatus.GREATER_VERSION_INSTALLED
                        : installed < Identity ? InstallMPStatus.LESS_VERSION_INSTALLED
                        : InstallMPStatus.SAME_VERSION_INSTALED;
                }
                catch (ObjectNotFoundException)
                {
                    return InstallMPStatus.NOT_INSTALLED;
                }
                catch (Exception exc)
                {
                    Trace.WriteLine(exc);
                    return InstallMPStatus.NONE;
                }
            }
        }

        /// <summary>
        /// Imports the contained packs in the order the file holds them.
        /// </summary>
        public void Install()
        {
            foreach (var managementPack in ContainedManagementPacks)
            {
                _managementGroup.ManagementPacks.ImportManagementPack(managementPack);
            }
        }

        public override bool Equals(object obj)
        {
            var other = obj as InstallMP;
            return other != null && Identity.Equals(other.Identity);
        }

        public override int GetHashCode()
        {
            return Identity.GetHashCode();
        }

        public override string ToString()
        {
            return Identity.ToString();
        }
    }
}
