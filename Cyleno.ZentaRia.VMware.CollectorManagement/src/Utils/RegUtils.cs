using System;
using Microsoft.Win32;

namespace Cyleno.ZentaRia.VMware.CollectorManagement.Utils
{
	internal static class RegUtils
	{
		/// <summary>
		/// Opens the key in the 64-bit view on a 64-bit system; null when the key does not exist.
		/// The caller disposes of the key.
		/// </summary>
		public static RegistryKey OpenRegKey(RegistryHive hive, string path, bool writable)
		{
			var view = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Default;
			using (var baseKey = RegistryKey.OpenBaseKey(hive, view))
				return baseKey.OpenSubKey(path, writable);
		}
	}
}
