/*
 * Reflection helpers for calling a public instance method by name, wrapping a type into a
 * CastSpecificator, and a plain "is" test. TypeCastChecker decides castability by collecting a
 * type's base chain together with the interfaces of each level. It then looks the expected type up
 * in that list.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Cyleno.EMS.Common.Reflection
{
    public static class TypeHelper
    {
        /// <summary>
        /// Binding is limited to public instance methods, so static or non-public members are not
        /// found, and the default binder picks an overload from the runtime types of methodArgs.
        /// </summary>
        public static void InvokeMethod( object target, string methodName, params object[] methodArgs )
        {
            Utils.Assert.ArgumentNotNull( target, "target" );
            Utils.Assert.ArgumentNotNull( methodName, "methodName" );

            target.GetType()
                  .InvokeMember( methodName,
                                 BindingFlags.Instance | BindingFlags.Public | BindingFlags.InvokeMethod,
                                 null,
                                 target,
                                 methodArgs );
        }
        public static CastSpecificator CanCast<T>()
        {
            return new CastSpecificator( typeof( T ) );
        }

        /// <summary>
        /// Extension method; obj must not be null, because GetType is called on it.
        /// </summary>
        public static CastSpecificator CanCast( this object obj )
        {
            return new CastSpecificator( obj.GetType() );
        }

        public static bool IsSubclass<T>( object objectInstance )
        {
            return objectInstance is T;
        }
    }

    internal class TypeCastChecker
    {
        public TypeCastChecker( Type actual, Type expected )
        {
            m_actualType = actual;
            m_expectedType = expected;
        }

        public bool IsCastable()
        {
            if( m_actualType == m_expectedType )
                return true;

            // For class D : B, IB the list is [D, IB, B, object], so an expected type of B, IB or
            // object yields true. Conversions outside the inheritance chain are not considered.
            Type[] types = GetTypeHierarchy( m_actualType );
            return ( Array.IndexOf( types,
                                  m_expectedType ) >= 0 );
        }


        private Type[] GetTypeHierarchy( Type typeToExamine )
        {
            // Create a dynamically sizable list to hold the type and it’s base types.
            List<Type> types = new List<Type>();

            // First add the derived classes then move our way up the hierarchy.
            for( Type bt = typeToExamine; bt != null; bt = bt.BaseType )
            {
                types.Add( bt );
                Type[] interfaces = bt.GetInterfaces();

                foreach( Type intf in interfaces )
                {
                    // GetInterfaces on a derived type also returns the interfaces of its bases, so
                    // this check keeps each interface in the list once.
                    if( types.IndexOf( intf ) < 0 )
                    {
                        types.Add( intf );
                    }
                }
            }

            return types.ToArray();
        }

        private Type m_actualType;
        private Type m_expectedType;
    }
}
