/*
 * Flag enums meant for bitwise combination; for example In | Out is 6 and Retval | Optional is 9.
 */
using System;

namespace Cyleno.EMS.ClientAPI.MethodCalling
{
    [Flags]
    public enum TypeQualifier
    {
        None = 0,
        Managed = 1,
        Array = 2
    }

    [Flags]
    public enum ArgumentQualifiers
    {
        None = 0,
        Retval = 1,
        In = 2,
        Out = 4,
        Optional = 8
    }
}
