/*
 * Array helpers for swapping two elements, rendering a one-dimensional array as "[a, b]" with
 * nested arrays rendered recursively, and splitting such text back into trimmed strings. The
 * reverse is flat. StringToArray does not rebuild nesting, and element text containing commas is
 * split apart.
 */
using System;

namespace Cyleno.EMS.Common.Utils
{
    public static class ArrayExt
    {
        public static void Swap<T>( T[] array, int i, int j )
        {
            // Uses the array indexer directly, so bad indexes throw from it, and i equal to j
            // leaves the array unchanged.
            T tmp = array[i]; array[i] = array[j]; array[j] = tmp;
        }

        public static string ArrayToString( this Array array )
        {
            ArrayToStringHelper converter = new ArrayToStringHelper( array );

            return converter.Format();
        }

        public static string[] StringToArray( this string array )
        {
            StringToArrayHelper converter = new StringToArrayHelper( array );

            return converter.Format();
        }

        public static T[] ToArray<T>( params T[] arr )
        {
            return arr;
        }
    }

    internal class ArrayToStringHelper
    {
        private readonly Array  arrayToString;
        private System.Text.StringBuilder formattedArray = new System.Text.StringBuilder();

        public ArrayToStringHelper( Array array )
        {
            Assert.ArgumentNotNull( array, "array" );
            Assert.ArrayOneDimensional( array );

            arrayToString = array;
        }

        public string Format()
        {
            return Format( arrayToString );
        }

        public string Format( Array array )
        {

            System.Text.StringBuilder s = new System.Text.StringBuilder();

            //bracket for array string start
            s.Append( "[" );

            // GetValue works for any element type, boxing value types; each non-array element,
            // including null, is rendered by StringExt.Save.
            for( int counter = 0; counter < array.Length; counter++ )
            {

                object value = array.GetValue( counter );
                // Nested arrays recurse, so an element that is itself an array appears as its own
                // bracketed list, e.g. "[x, [y, z]]".
                if( value != null && value.GetType().IsArray )
                    s.Append( Format( value as Array ) );
                else
                    s.Append( StringExt.Save( value ) );

                s.Append( ", " );
            }

            //Remove last comma if length of our string more than two,
            //because if string shorter it mean that we doesn't have any element in our array
            //remove comma and whitespace(len == 2)
            if( s.Length >= 2 )
                s.Length -= 2;

            // An empty array yields "[]", because the lone "[" is shorter than two characters and
            // is not trimmed.
            s.Append( "]" );


            return s.ToString();
        }
    }

    internal class StringToArrayHelper
    {
        private readonly string arrayStr;
        private System.Text.StringBuilder formattedArray = new System.Text.StringBuilder();

        public StringToArrayHelper( string array )
        {
            Assert.ArgumentNotNull( array, "array" );

            arrayStr = array;
        }

        public string[] Format()
        {
            // Trim removes every leading and trailing bracket, so "[[a, b]]" becomes "a, b", while
            // "[]" and "" give an empty array.
            string s = arrayStr.Trim( '[', ']' );
            if( s.Length == 0 )
                return new string[0];
            // Splitting "a, , b" gives three entries, and the middle one is empty after trimming.
            string[] arrayValues = s.Split( ',' );

            for( int counter = 0; counter < arrayValues.Length; counter++ )
            {
                arrayValues[ counter ] = arrayValues[ counter ].Trim();
            }

            return arrayValues;
        }

    }

}
