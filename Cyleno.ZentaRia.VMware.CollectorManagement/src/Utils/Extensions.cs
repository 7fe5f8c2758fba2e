/*
 * Extension helpers: a null-propagating selector and a lookup of a management pack by its name.
 */
using System;
using System.Linq;
using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.Configuration;

namespace Cyleno.ZentaRia.VMware.CollectorManagement.Utils
{
	internal static class Extensions
	{
		public static TResult IfNotNull<T, TResult>(this T obj, Func<T, TResult> selector) where T : class
		{
			// For a null object the selector is not called and the result is default, for example
			// null for a reference type or 0 for int.
			return obj == null ? default(TResult) : selector(obj);
		}

		/// <summary>
		/// Returns null for a pack that is not imported, unless throwIfNotFound is set.
		/// </summary>
		public static ManagementPack GetManagementPackByName(this EnterpriseManagementGroup managementGroup, string managementPackName, bool throwIfNotFound)
		{
			// Single quotes are doubled, so a name like a'b becomes Name='a''b' in the criteria.
			var managementPack = managementGroup.ManagementPacks
				.GetManagementPacks(new ManagementPackCriteria(String.Format("Name='{0}'", managementPackName.Replace("'", "''"))))
				.FirstOrDefault();

			if (managementPack == null && throwIfNotFound)
				throw new ArgumentException("managementPackName");

			return managementPack;
		}
	}
}
