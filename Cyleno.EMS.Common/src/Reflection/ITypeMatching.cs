/*
 * Type matching through Match calls that chain, since each returns ITypeMatching.
 */
using System;

namespace Cyleno.EMS.Common.Reflection
{
    public interface ITypeMatching
    {
        ITypeMatching Match<T>( Action<T> action );

        bool IsMatched();

        void MatchNotFound( Action<object> action );
    }
}
