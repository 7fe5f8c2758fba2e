/*
 * Equality comparers for presentation data objects and sequences of them. The generic base settles
 * the same-reference and null cases, then passes each non-null pair to EqualsInternal, which each
 * subclass sends on to the deep comparison in DataModelRocks.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.EnterpriseManagement.Presentation.DataAccess;

namespace Cyleno.MP.Toolkit
{
    /// <summary>An equality comparer with one instance; two nulls are equal, a null and a value are not.</summary>
    public abstract class GenericEqualityComparer<T, TComparer> : IEqualityComparer<T>
        where TComparer : GenericEqualityComparer<T, TComparer>, new()
    {
        public static readonly TComparer Instance = new TComparer();

        public bool Equals(T x, T y)
        {
            if (ReferenceEquals(x, y))
                return true;
            if (x == null || y == null)
                return false;
            return EqualsInternal(x, y);
        }

        protected abstract bool EqualsInternal(T x, T y);

        public abstract int GetHashCode(T obj);
    }

    public sealed class DataObjectEqualityComparer : GenericEqualityComparer<IDataObject, DataObjectEqualityComparer>
    {
        protected override bool EqualsInternal(IDataObject x, IDataObject y)
        {
            return x.IsEquals(y);
        }

        public override int GetHashCode(IDataObject obj)
        {
            // IsEquals requires equal type names, so equal objects always get equal hashes; every
            // object of one type shares a bucket.
            return obj.Type.Name.GetHashCode();
        }
    }

    public sealed class DataObjectCollectionEqualityComparer : GenericEqualityComparer<IEnumerable<IDataObject>, DataObjectCollectionEqualityComparer>
    {
        protected override bool EqualsInternal(IEnumerable<IDataObject> x, IEnumerable<IDataObject> y)
        {
            return DataModelRocks.SequenceEquals(x, y);
        }

        public override int GetHashCode(IEnumerable<IDataObject> obj)
        {
            // SequenceEquals requires equal counts, so this agrees with Equals; it enumerates the
            // whole sequence each time.
            return obj.Count();
        }
    }
}
