/*
 * Looks up a key through a chain of composition-engine data contexts. The walk starts at the given
 * context and climbs through each ParentDataContext until it finds a context that holds the key
 * with a value the caller's predicate accepts. If a value is found but rejected, the search does
 * not stop; it goes on upward.
 */
using Microsoft.EnterpriseManagement.CompositionEngine;
using System;

namespace Cyleno.Visualization.Library.Controls.Utils
{
    internal static class DataContextExtensions
    {
        internal static bool TryGetValueRecursive<T>(
            this DataContext dataContext,
            string key,
            out T val,
            Func<T, bool> match)
        {
            if (dataContext == null)
            {
                throw new ArgumentNullException("dataContext");
            }

            val = default(T);
            if (match == null)
            {
                // With no predicate, the first context that contains the key wins.
                match = _ => true;
            }

            while(dataContext != null)
            {
                if (TryGetValue<T>(dataContext, key, out val))
                {
                    if (match(val))
                    {
                        return true;
                    }
                }

                dataContext = dataContext.ParentDataContext;
            }

            // Reset here because val may still hold a value the predicate rejected.
            val = default(T);
            return false;
        }

        private static bool TryGetValue<T>(DataContext dataContext, string key, out T val)
        {
            val = default(T);

            var result = dataContext.ContainsKey(key);

            if (result)
            {
                // The cast throws if the stored value is not a T; nothing here catches it.
                val = (T)dataContext[key];
            }

            return result;
        }
    }
}
