/*
 * Writes a host principal name into the PrincipalName property of a projection's management
 * object. A null projection or a blank name is rejected before the object is touched.
 */
using System;

using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;

namespace Cyleno.ZentaRia.HyperV
{
	internal	static	class	DiscoveryObjectProjectionBaseExt
	{
		internal	static	void	SetHostedComputerPrincipalName(this DiscoveryObjectProjectionBase projectionBase, string hostedComputerPrincipalName)
		{
			if (projectionBase == null)
				throw new ArgumentNullException("projectionBase");

			if (string.IsNullOrWhiteSpace(hostedComputerPrincipalName))
				throw new ArgumentNullException("hostedComputerPrincipalName");

			// The object's class must define PrincipalName; when the lookup yields null, the call
			// throws InvalidOperationException and sets nothing.
			EnterpriseManagementSimpleObject	enterpriseManagementSimpleObject	=	projectionBase.ManagementObject[null, "PrincipalName"];
			if (enterpriseManagementSimpleObject == null)
				throw new InvalidOperationException();

			enterpriseManagementSimpleObject.Value	=	hostedComputerPrincipalName;
		}	//	internal	static	void	SetHostedComputerPrincipalName(this DiscoveryObjectProjectionBase projectionBase, string hostedComputerPrincipalName)
	}
}
