/*
 * Adds helpers on a management group: one reconnects a dropped connection, and the other finds a
 * management pack by its exact name.
 */
using System;
using System.Linq;

using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.Configuration;

namespace Cyleno.ZentaRia.HyperV
{
	internal	static	class	ManagementGroupExt
	{
		internal	static	void	CheckConnected(this ManagementGroup managementGroup)
		{
			if (!managementGroup.IsConnected)
			{
				managementGroup.Reconnect();
			}
		}

		internal	static	ManagementPack	GetManagementPackByName(this EnterpriseManagementGroup managementGroup, string managementPackName, bool throwIfNotFound = false)
		{
			if (string.IsNullOrWhiteSpace(managementPackName))
				throw new ArgumentNullException("managementPackName");

			// Single quotes in the name are doubled for the criteria string, so a'b becomes
			// Name='a''b'; the first match is taken.
			ManagementPack	managementPack	=	managementGroup
						.ManagementPacks
						.GetManagementPacks(new ManagementPackCriteria(string.Format("Name='{0}'", managementPackName.Replace("'", "''"))))
						.FirstOrDefault();

			// A missing pack returns null, unless throwIfNotFound is set, in which case an
			// ArgumentException is thrown.
			if (managementPack == null)
			{
				if (throwIfNotFound)
					throw new ArgumentException("managementPackName");
			}

			return	managementPack;
		}

	}		//	internal	static	class	ManagementGroupExt
}
