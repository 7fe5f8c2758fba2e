/*
 * Wraps a source type and reports whether it can be cast to a target type, given generically or as
 * a Type, by building a new TypeCastChecker on each call.
 */
using System;

namespace Cyleno.EMS.Common.Reflection
{
    public class CastSpecificator
    {
        private Type _type;

        internal CastSpecificator(Type type)
        {
            _type = type;
        }

        public bool To<T>()
        {
            return new TypeCastChecker(_type, typeof(T)).IsCastable();
        }

        public bool To(Type type)
        {
            return new TypeCastChecker(_type, type).IsCastable();
        }
    }
}
