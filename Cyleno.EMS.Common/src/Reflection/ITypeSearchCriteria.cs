/*
 * A test that Match applies to one Type, answering true or false.
 */
using System;

namespace Cyleno.EMS.Common.Reflection
{
    public interface ITypeSearchCriteria
    {
        bool Match( Type type );
    }
}
