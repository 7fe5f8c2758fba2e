/*
 * Throws UnresolvedDependencyException with the identity of the given pack and a dependency
 * sequence that Functional.Prepend builds from an empty sequence and the one dependency.
 */
using System.Linq;
using Microsoft.EnterpriseManagement.Configuration;

namespace Cyleno.MPInstallLib
{
    internal sealed class ThrowHelper
    {
        internal static void ThrowUnresolvedDependencyException(ManagementPack managementPack, MPIdentity dependency)
        {
            throw new UnresolvedDependencyException(new MPIdentity(managementPack), Functional.Prepend<MPIdentity>(Enumerable.Empty<MPIdentity>(), dependency));
        }
    }
}
