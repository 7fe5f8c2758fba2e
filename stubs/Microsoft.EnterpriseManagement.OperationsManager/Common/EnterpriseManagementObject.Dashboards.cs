// Stand-in for the Operations Manager SDK (dashboard data providers, 021): objects compare by id;
// the properties a query retrieves; a tree of items; the result sets of the data warehouse.
using System;
using System.Collections.Generic;
using Microsoft.EnterpriseManagement.Configuration;

namespace Microsoft.EnterpriseManagement.Common
{
    public partial class EnterpriseManagementObject
    {
        /// <summary>Two reads of the same object are equal.</summary>
        public override bool Equals(object obj)
        {
            var other = obj as EnterpriseManagementObject;
            return other != null && !IsNew && !other.IsNew ? other.Id == Id : ReferenceEquals(this, obj);
        }

        public override int GetHashCode()
        {
            return IsNew ? base.GetHashCode() : Id.GetHashCode();
        }
    }

    public partial class ObjectQueryOptions
    {
        readonly List<ManagementPackProperty> _propertiesToRetrieve = new List<ManagementPackProperty>();

        /// <summary>Objects here are read with all their values; the list only records the request.</summary>
        public void AddPropertyToRetrieve(ManagementPackProperty property)
        {
            _propertiesToRetrieve.Add(property);
        }
    }

    public class HierarchyNode<T>
    {
        internal HierarchyNode(T item, IList<HierarchyNode<T>> childNodes)
        {
            Item = item;
            ChildNodes = childNodes;
        }

        public T Item { get; private set; }
        public IList<HierarchyNode<T>> ChildNodes { get; private set; }
    }

    /// <summary>The rows a stored procedure of the data warehouse returned.</summary>
    public class ResultSet
    {
        internal ResultSet(IEnumerable<object[]> rows)
        {
            Results = new List<Result>();
            foreach (var row in rows)
                Results.Add(new Result(row));
        }

        public IList<Result> Results { get; private set; }
    }

    public class Result
    {
        internal Result(object[] values)
        {
            Values = values;
        }

        public object[] Values { get; private set; }

        public object this[int index]
        {
            get { return Values[index]; }
        }
    }
}
