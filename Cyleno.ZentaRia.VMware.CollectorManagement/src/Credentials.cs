using System;
using System.Security;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Cyleno.ZentaRia.VMware.CollectorManagement.Utils;

namespace Cyleno.ZentaRia.VMware.CollectorManagement
{
	/// <summary>
	/// Represents security principal object
	/// </summary>
	public class Credentials : IDisposable
	{
		public readonly string UserName;
		public readonly string Domain;
		public readonly SecureString Password;
		
		public Credentials(string userName, string domain, SecureString psw)
		{
			// Only the user name is required; a null password is accepted and makes IsValid false.
			if (userName == null)
				throw new ArgumentNullException("userName");
			UserName = userName;
			Domain = domain;
			Password = psw;
		}

		public bool IsValid { get { return Password != null; } }

		public string GetUserWithDomainPrefix()
		{
			// For example, domain "CORP" and user "svc" give "CORP\svc", and a null or empty
			// domain gives just "svc".
			return (String.IsNullOrEmpty(Domain)) ? UserName : Domain + "\\" + UserName;
		}

		private static void SplitDamainUserName(string domainUserPair, out string domain, out string userName)
		{
			domain = null;
			userName = null;
			// "CORP\svc" splits into domain "CORP" and user "svc", and a part made only of
			// whitespace becomes null; parts after a second backslash are ignored.
			var parts = domainUserPair.Split(new char[] { '\\' });
			if (parts.Length == 1)
			{
				userName = (String.IsNullOrWhiteSpace(parts[0])) ? null : parts[0];
				return;
			}
			domain = (String.IsNullOrWhiteSpace(parts[0])) ? null : parts[0];
			userName = (String.IsNullOrWhiteSpace(parts[1])) ? null : parts[1];
		}

		internal string GetPasswordStringCopy()
		{
			if (Password == null)
				return null; 
			IntPtr p = IntPtr.Zero;
			try
			{
				// The unmanaged Unicode copy is zeroed and freed in the finally block even if the
				// conversion throws; the managed string that is returned is not cleared.
				p = Marshal.SecureStringToGlobalAllocUnicode(Password);
				return Marshal.PtrToStringUni(p);
			}
			finally
			{   //DO NOT MISS !
				Marshal.ZeroFreeGlobalAllocUnicode(p);
			}			
		}

		public void Dispose()
		{
			DisposeHelper.NullSafeDispose(Password);
		}
	}
}
