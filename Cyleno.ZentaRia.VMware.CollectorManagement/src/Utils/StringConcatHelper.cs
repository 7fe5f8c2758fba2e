/*
 * Joins the values' string forms; null values add nothing.
 */
using System;

namespace Cyleno.ZentaRia.VMware.CollectorManagement.Utils
{
	internal static class StringConcatHelper
	{
		public static string Concat(params object[] values)
		{
			return String.Concat(values);
		}
	}
}
