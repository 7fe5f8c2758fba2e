/*
 * Ordered collection of SynchroItem with no repeats, since Add drops items already present by
 * Equals; the operators build new Sets and leave both operands unchanged.
 */
using System.Collections;

namespace ixtaNex.SynchronizationFramework
{

    public class Set : CollectionBase
    {
        /// <summary>
        /// Union keeps set1's order, then adds set2's items not yet present; with {a,b} and {b,c}:
        /// | gives {a,b,c}, - gives {a}, + gives {b}, ^ gives {a,c}.
        /// </summary>
        public static Set operator |(Set set1, Set set2)
        {
            Set union = new Set();
            foreach (SynchroItem tempItem in set1.List)
            {
                union.Add(tempItem);
            }

            foreach (SynchroItem tempItem in set2.List)
            {
                union.Add(tempItem);
            }

            return union;
        }

        public static Set operator -(Set set1, Set set2)
        {
            Set mintus = new Set();
            foreach (SynchroItem tempItem in set1.List)
            {
                if (!set2.List.Contains(tempItem))
                {
                    mintus.Add(tempItem);
                }
            }

            return mintus;
        }

        /// <summary>
        /// The + operator is intersection, not union; Contains is a linear search, so each operator
        /// takes time in proportion to the product of the two sizes.
        /// </summary>
        public static Set operator +(Set set1, Set set2)
        {
            Set intersection = new Set();
            foreach (SynchroItem tempItem in set1.List)
            {
                if (set2.List.Contains(tempItem))
                {
                    intersection.Add(tempItem);
                }
            }

            return intersection;
        }

        public static Set operator ^(Set set1, Set set2)
        {
            return (set1 - set2) | (set2 - set1);
        }

        public void Add(SynchroItem item)
        {
            if (List.Contains(item))
            {
                return;
            }

            List.Add(item);
        }

        public void AddRange(IEnumerable collection)
        {
            foreach (SynchroItem item in collection)
            {
                Add(item);
            }
        }

        public void Remove(SynchroItem item)
        {
            List.Remove(item);
        }
    }
}
