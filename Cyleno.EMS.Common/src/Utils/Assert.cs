/*
 * Argument guards that throw ArgumentException-family exceptions when a value is null, empty,
 * whitespace, out of range or a multi-dimensional array, and return normally otherwise. Message
 * texts come from the Resources strings, formatted with the argument name.
 */
using System;

namespace Cyleno.EMS.Common.Utils
{
    public static class Assert
    {
        /// <summary>
        /// Always throws; both ArgumentNotNullOrEmpty overloads use it so they raise the same
        /// exception.
        /// </summary>
        public static void RaiseArgumentNullOrEmptyException( string argumentName )
        {
            throw new ArgumentException( string.Format( Resources.ArgNotNullOrEmpty, argumentName ) );
        }

        /// <summary>
        /// MUST BE USED ONLY FOR REFERENCE PARAMETERS.
        /// </summary>
        public static void ArgumentNotNull( object arg, string argumentName )
        {
            if( arg == null ) throw new ArgumentNullException( argumentName );
        }

        public static void ArgumentNotNullOrEmpty( string arg, string argumentName )
        {
            if( string.IsNullOrEmpty( arg ) ) RaiseArgumentNullOrEmptyException( argumentName );
        }

        public static void ArgumentNotNullOrEmpty<T>( T[] array, string argumentName )
        {
            // A zero-length array is treated the same as null.
            if( array == null || array.Length <= 0 ) RaiseArgumentNullOrEmptyException( argumentName );
        }

        public static void ArgumentNotNullEmptyOrWhiteSpace( string arg, string argumentName )
        {
            if( string.IsNullOrWhiteSpace( arg ) )
                throw new ArgumentNullException( string.Format( Resources.ArgNotNullEmptyOrWhiteSpace, argumentName ) );
        }

        public static void ArgumentGreaterThanZero( int arg, string argumentName )
        {
            // Zero is rejected here, whereas ArgumentGreaterOrEqualZero accepts it.
            if( arg <= 0 )
                throw new ArgumentOutOfRangeException( argumentName, arg, Resources.ArgGreaterThanZero );
        }

        public static void ArgumentGreaterOrEqualZero( int arg, string argumentName )
        {
            if( arg < 0 )
                throw new ArgumentOutOfRangeException( argumentName, arg, Resources.ArgGreaterOrEqualZero );
        }

        public static void ArgumentInRange( int arg, int rangeLoverBound, int rangeUpperBound, string argumentName )
        {
            // Both bounds are inclusive, e.g. range 1..10 accepts 1 and 10 and rejects 0 and 11.
            if( ( arg < rangeLoverBound ) || ( arg > rangeUpperBound ) )
            {
                throw new ArgumentOutOfRangeException( string.Format( Resources.ArgOutOfInRange, argumentName, rangeLoverBound, rangeUpperBound ) );
            }
        }

        internal static void ArrayOneDimensional( Array array )
        {
            // Only rank is checked, so a jagged array passes because its outer array has rank 1.
            if( array.Rank != 1 ) throw new ArgumentException( Resources.ArgArrayMustBeOneDimensional );
        } 
    }
}
