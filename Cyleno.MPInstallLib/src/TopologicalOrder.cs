using System.Collections.Generic;
using System.Linq;

namespace Cyleno.MPInstallLib
{
    /// <summary>
    /// Orders the entries of a scope so that each comes after the entries its packs reference.
    /// </summary>
    internal static class TopologicalOrder
    {
        /// <summary>
        /// An entry depends on another when a reference of one of its packs resolves to a pack of
        /// the other (same Id, equal or higher version). Entries keep their order where no
        /// dependency decides it. Throws CyclicDependencyException on a cycle.
        /// </summary>
        internal static List<InstallMP> Calculate(List<InstallMP> managementPacks)
        {
            var ordered = new List<InstallMP>(managementPacks.Count);
            var visiting = new HashSet<InstallMP>();
            foreach (var managementPack in managementPacks)
            {
                Visit(managementPack, managementPacks, visiting, ordered);
            }
            return ordered;
        }

        static void Visit(InstallMP managementPack, List<InstallMP> managementPacks, HashSet<InstallMP> visiting, List<InstallMP> ordered)
        {
            if (ordered.Contains(managementPack))
            {
                return;
            }
            visiting.Add(managementPack);
            foreach (var containedManagementPack in managementPack.ContainedManagementPacks)
            {
                foreach (var reference in containedManagementPack.References.Values)
                {
                    var referenceIdentity = new MPIdentity(reference.Id, reference.Version, reference.Name, reference.KeyToken);
                    foreach (var dependency in managementPacks.Where(e => e != managementPack && referenceIdentity.Resolve(e.ContainedManagementPacks) != null))
                    {
                        if (visiting.Contains(dependency))
                        {
                            throw new CyclicDependencyException(new MPIdentity(containedManagementPack), dependency.Identity);
                        }
                        Visit(dependency, managementPacks, visiting, ordered);
                    }
                }
            }
            visiting.Remove(managementPack);
            ordered.Add(managementPack);
        }
    }
}
