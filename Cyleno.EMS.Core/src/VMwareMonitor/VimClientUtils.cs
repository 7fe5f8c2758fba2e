using System.Text;

namespace Cyleno.EMS.VMwareMonitor.VMware
{
    public static class VimClientUtils
	{
		/// <summary>
		/// Keeps at most four dot-separated parts and drops non-digit characters in each, for
		/// example "4.1.0" gives 4.1.0.
		/// </summary>
		public static System.Version VimApiVer2Version(string apiVersionStr)
		{
			//Matrix
			//Product-    Server Version-                             API version-
			//VC 4.0	Virtual Center Server 4.0      4.0.0
			//VC 4.0     Virtual Center Server 4.1 Express   / 4.0  4.0.0
			//VC 4.0     Virtual Center Server 4.1 Essentials/4.0   4.0.0
			//VC 4.0     Virtual Center Server 4.0 U1       4.0.0
			//VC 4.0     Virtual Center Server 4.0 U2       4.0.0
			//VC 4.0     Virtual Center Server 4.0 U3       4.0.0
			//VC 4.0     Virtual Center Server 4.0 U4       4.0.0
			//VC 4.1     Virtual Center Server 4.1          4.1.0
			//VC 4.1     Virtual Center Server 4.1 Express  4.1.0
			//VC 4.1     Virtual Center Server 4.1 Essentials   4.1.0
			//VC 4.1     Virtual Center Server 4.1 U1       4.1.0
			//VC 2.5     Virtual Center Server 2.5          2.5.0
			//VC 2.5     Virtual Center Server 2.5 U6       2.5.0

			string [] versionParts = new string [4];
			
			StringBuilder digStr = new StringBuilder(4);
			int versionIndex = 0;
			
			for (int strIndex = 0; versionIndex < versionParts.Length && strIndex < apiVersionStr.Length; versionIndex++, strIndex++ )
			{
				while (strIndex < apiVersionStr.Length && '.' != apiVersionStr [strIndex])
				{
					if (char.IsDigit(apiVersionStr [strIndex]))
					{
						digStr.Append (apiVersionStr [strIndex]);
					}
					strIndex++;
				}
				versionParts [versionIndex] = digStr.ToString ();
				digStr.Clear ();
			}

			// Throws when a part is empty or only one part is present, for example with "" or "4".
			return new System.Version(string.Join(".", versionParts, 0, versionIndex));
		}	
    }
}
