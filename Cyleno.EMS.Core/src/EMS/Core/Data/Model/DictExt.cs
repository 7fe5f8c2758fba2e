/*
 * Deep-copies a dictionary whose values implement ICloneable, keeping the original's key comparer
 * and capacity. Each non-null value is replaced by its Clone result, and null values stay null.
 * CollectionSettings uses this so each instance owns separate setting objects.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Cyleno.EMS.Core.Config;

namespace Cyleno.EMS.Core.Data.Model
{
	internal static class DictExt
	{
		public static Dictionary<TKey, TValue> DeepClone<TKey, TValue>(this Dictionary<TKey, TValue> original)
			where TValue: ICloneable
		{
			var clone = new Dictionary<TKey, TValue>(original.Count, original.Comparer);
			foreach (KeyValuePair<TKey, TValue> entry in original)
			{
				if (entry.Value != null)
				{
					clone.Add(entry.Key, (TValue)entry.Value.Clone());
				}
				else
				{
					clone.Add(entry.Key, default(TValue));
				}
			}
			return clone;
		}
	}
}
