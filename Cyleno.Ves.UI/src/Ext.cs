/*
 * Paging shapes for a grid data store. ExtStoreParams carries the requested window and sort order,
 * and ExtStoreResult returns one page of items with a total count.
 */
using System.Collections.Generic;

namespace Cyleno.Ves.UI
{
	public class ExtStoreParams
	{
		public int start;
		public int limit;
		public string sort;
		public string dir;
	}
	public class ExtStoreResult<T>
	{
		public ExtStoreResult()
		{
		}
		public ExtStoreResult(T[] items)
		{
			this.items = items;
			this.totalCount = items.Length;
		}
		public ExtStoreResult(List<T> items)
		{
			this.items = items.ToArray();
			this.totalCount = items.Count;
		}
		/// <summary>
		/// Use this when items is one page of a larger set, for example 25 rows with totalCount
		/// 300.
		/// </summary>
		public ExtStoreResult(List<T> items, int totalCount)
		{
			this.totalCount = totalCount;
			this.items = items.ToArray();
		}
		public int totalCount;
		public T[] items;
	}
}
