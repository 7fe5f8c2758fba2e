/*
 * Value kinds with Unknown at -1 and Null at 0, so a default ValType is Null.
 */
using Cyleno.EMS.ClientAPI;

namespace Cyleno.EMS.ClientAPI
{
    public enum ValType
    {
        Unknown = -1,
        Null = 0,
        Bool = 1,
        Numeric = 2,
        Str = 3,
        Float = 4
    }
}
