/*
 * Builds a VimApi50 ManagedObjectReference from a reference value and a managed object type name,
 * with no checks on either.
 */
using VimApi50;

namespace Cyleno.EMS.VMwareMonitor.VMware
{
    internal static class MorFactory
    {
        public static ManagedObjectReference Create(string refer, string type)
        {
            return new ManagedObjectReference
            {
                Value = refer,
                type = type
            };
        }
    }
}
