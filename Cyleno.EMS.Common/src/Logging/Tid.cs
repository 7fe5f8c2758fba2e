namespace Cyleno.EMS.Common.Logging
{
    /// <summary>
    /// Free tag, can to write anything in FullName and ShortName, allows to store Tid upper than +- type capability
    /// </summary>
    public sealed class Tid<T> : ITid
    {
        public static Tid<T> Instance
        {
            get => TidInstance;
        }

        static Tid()
        {
            TidInstance = new Tid<T>();
        }

        Tid()
        {
            FullName = typeof( T ).FullName;

            ShortName = FullName;
            int pos = -1;
            // Uses "> 0" so a name that begins with '.' is kept whole; "A.B.C" gives "C".
            if( ( pos = ShortName.LastIndexOf( '.' ) ) > 0 )
            {
                ShortName = ShortName.Substring( pos + 1 );
            }
        }
        
        public string FullName { get; private set; }
        public string ShortName { get; private set; }

        public override string ToString()
        {
            return this.FullName;
        }


        static Tid<T> TidInstance;
    }


    /// <summary>
    /// Trace category. Usually used in context of type, but this trace category will not be limited
    /// by accessibility of the internal types of declaring assemblies.
    /// Freedom of XTid classes pollutes XTid pools.
    /// </summary>
    public sealed partial class Tid
    {
        public Tid( System.Type type, string shortName = null )
        {
            _type = type;
            _shortName = shortName;
            if( string.IsNullOrEmpty( _shortName ) )
            {
                // An empty or null shortName falls back to the type's simple name.
                _shortName = _type.Name ?? @"<NULL>";
            }
        }

        public string SName => _shortName;
        public string FName => _type.FullName;

        private System.Type _type;
        private string _shortName;
    }
}
