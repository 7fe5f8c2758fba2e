/*
 * Returns the stored items of a requested reference type T.
 */
using System.Collections.Generic;
using System.Linq.Expressions;

namespace Cyleno.EMS.Core
{
    public interface IQueryableSet
    {
        IEnumerable<T> Query<T>() where T : class;
    }
}
