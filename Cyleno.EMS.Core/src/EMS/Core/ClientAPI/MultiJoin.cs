/*
 * Combines several sequences of rows into one row per key. First, every table is replaced by its
 * union with all the others, using Comparer to drop duplicates. Then the widened tables are
 * inner-joined one after another on KeySelector, and OnJoinMergeRow merges each matching pair of
 * rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyleno.EMS.Core.ClientAPI
{
    static class MultiJoin
    {
        public static IEnumerable<T> DropdownJoin<T, Key>(Func<T, T, T> OnJoinMergeRow, 
                                                          Func<T, Key> KeySelector, 
                                                          IEqualityComparer<T> Comparer, 
                                                          params IEnumerable<T>[] tables)
        {
            if (OnJoinMergeRow == null)
                throw new ArgumentNullException("OnJoinMergeRow");
            if (KeySelector == null)
                throw new ArgumentNullException("KeySelector");
            if (Comparer == null)
                throw new ArgumentNullException("Comparer");
            if (tables == null)
                throw new ArgumentNullException("tables");
            // At least two tables are needed, because the first join takes both tables[0] and
            // tables[1].
            if (tables.Length < 2)
                throw new ArgumentException();

            // сначала объедоняем таблицы в независимости от ключа
            for(int i = 0; i < tables.Length; i++)
            for (int ii = 0; ii < tables.Length; ii++)
            if( i != ii)
                 tables[i] = tables[i].Union(tables[ii], Comparer);

            
            // Example: inputs {A} and {B} with different keys both become {A,B} after the union
            // pass, so this join yields merge(A,A) and merge(B,B).
            IEnumerable<T> union = tables[0].Join(tables[1], KeySelector, KeySelector, OnJoinMergeRow);

            for (int i = 2; i < tables.Length; ++i)
                union = union.Join(tables[i], KeySelector, KeySelector, OnJoinMergeRow);
             
            return union;
        }
    }
}
