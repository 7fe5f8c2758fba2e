/*
 * Shared helpers: an array length that treats null as zero, and an identity function used as an
 * attribute value adapter.
 */
using System;
using VimApi50;


namespace Cyleno.EMS.VMwareMonitor.DataModel
{
    internal static class Helpers
    {
        internal static int ArrayGetLengthOrZero(Array source)
        {
            return source == null ? 0 : source.Length;
        }

        internal static T Dummy<T>(T source)
        {
            return source;
        }
    }
}
