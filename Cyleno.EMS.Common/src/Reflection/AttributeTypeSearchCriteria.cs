/*
 * Accepts a type only when it carries at least one AttrType attribute declared directly on it;
 * inherited attributes are not counted.
 */
using System;

namespace Cyleno.EMS.Common.Reflection
{
    public class AttributeTypeSearchCriteria<AttrType> : ITypeSearchCriteria
    {
        public bool Match( Type type )
        {
            object[] attributes = type.GetCustomAttributes( typeof( AttrType ), false );
            if( attributes.Length <= 0 ) return false;

            return true;
        }
    }
}
