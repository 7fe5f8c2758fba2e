/*
 * Null-safe string conversion: Save turns null into "<NULL>", and SaveConcat joins values through
 * it with no separator.
 */
namespace Cyleno.EMS.Common.Utils
{
    public static partial class StringExt
    {
        /// <summary>
        /// ToString that never throws on null.
        /// </summary>
        public static string Save( this object value )
        {
            return value == null ? "<NULL>" : value.ToString();
        }

        /// <summary>
        /// For example, ("a", null, 3) gives "a&lt;NULL&gt;3", and no values give an empty string.
        /// </summary>
        public static string SaveConcat( params object[] values )
        {
            System.Text.StringBuilder s = new System.Text.StringBuilder();
            foreach( object value in values )
            {
                s.Append( Save( value ) );
            }
            return s.ToString();
        }
    }
}
