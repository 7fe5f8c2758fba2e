/*
 * Wraps one Assembly, either loaded from a file path or passed in, and finds types in it by a
 * linear scan of GetTypes. SearchType returns the first type a criteria object accepts, and
 * SearchTypeByName returns the first type whose full name is exactly equal. Both return null when
 * nothing matches. The hash code follows the text from ToString.
 */
using System;
using System.IO;
using System.Reflection;

namespace Cyleno.EMS.Common.Reflection
{
    public class AssemblyHelper
    {
        private readonly Assembly _assembly;

        public AssemblyHelper( string fileName )
        {
            Utils.Assert.ArgumentNotNullOrEmpty( fileName, "fileName" );

            // The name is made absolute against the current directory and checked for existence
            // before loading, because Assembly.LoadFile takes an absolute path.
            string full_path = InitializeFullPath( fileName );
            _assembly        = Assembly.LoadFile( full_path );
        }

        public AssemblyHelper( Assembly assembly )
        {
            Utils.Assert.ArgumentNotNull( assembly, "assembly" );

            _assembly = assembly;
        }

        public Type SearchType( ITypeSearchCriteria searchCriteria )
        {
            // The first match in GetTypes order wins, so with several matching types the result
            // depends on that order.
            foreach( Type type in _assembly.GetTypes() )
            {
                if( searchCriteria.Match( type ) )
                {
                    return type;
                }
            }

            return null;
        }

        public Type SearchTypeByName( string typeFullName )
        {
            foreach( Type type in _assembly.GetTypes() )
            {
                if( type.FullName == typeFullName )
                {
                    return type;
                }
            }

            return null;
        }

        public override string ToString()
        {
            if( _assembly != null ) return _assembly.FullName;

            return "<NULL>";
        }

        /// <summary>
        /// Two helpers for the same assembly hash alike, since both hash its full name.
        /// </summary>
        public override int GetHashCode()
        {
            return this.ToString().GetHashCode();
        }

        private string InitializeFullPath( string fileName )
        {
            string full_path = System.IO.Path.GetFullPath( fileName );

            if( !File.Exists( full_path ) )
            {
                Utils.ThrowHelper.ThrowFileNotFound( full_path );
            }

            return full_path;
        }
    }
}
