/*
 * Wraps OpsMgr objects of the EMServer class from the base discovery management pack. It exposes
 * their port, resource pool name and license edition as tracked properties. It also gives the
 * principal name of the hosting computer, which is used to match installer objects assigned to
 * this server. Another method looks up the management server pool whose display name equals the
 * resource pool value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Cyleno.ZentaRia.VMware.CollectorManagement.Utils;

using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.Administration;
using Microsoft.EnterpriseManagement.Monitoring;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.ConnectorFramework;
using Microsoft.EnterpriseManagement.Configuration;

namespace Cyleno.ZentaRia.VMware.CollectorManagement
{
	/// <summary>
	/// OpsMgr EMServer projection
	/// 
	/// WARNING: changing of the class may lead to agent incompatability errors coming from OpsMgr infrastructure.
	/// Write accessing member changes may lead to MonitoringObject commit failure!
	/// </summary>
	public sealed class ZentaRiaServerProjection : MonitoringObjectProjection
	{
		internal const string ManagementPackClass = "Cyleno.Virt.Extensions.VMware.EMServer";
		internal const string ManagementPackName = "Cyleno.Virt.Extensions.VMware.BaseDiscovery";

		private string m_hostPrincipalName;

		internal static IEnumerable<ZentaRiaServerProjection> Get(ManagementGroup managementGroup)
		{
			var mp = managementGroup.GetManagementPackByName(ManagementPackName, false);
			var mpClass = managementGroup.EntityTypes.GetClass(ManagementPackClass, mp);
			// The Select is lazy, so each projection is built only as the caller enumerates the
			// reader.
			return managementGroup.EntityObjects.GetObjectReader<MonitoringObject>(mpClass, ObjectQueryOptions.Default)
				.Select<MonitoringObject, ZentaRiaServerProjection>(a => new ZentaRiaServerProjection(a));
		}

		public ZentaRiaServerProjection(MonitoringObject monitoringObject) : base(monitoringObject) { }

		protected override Property[] InitProperties(EnterpriseManagementObject monitoringObject)
		{
			// The order here fixes the indexes used below: 0 is port, 1 is resourcePool and 2 is
			// licEdition.
			return new Property[] {
				new Property("port", monitoringObject, this),
				new Property("resourcePool", monitoringObject, this),
				new Property("licEdition", monitoringObject, this)
			};
		}

		public int Port { get { return GetPropertyValue<int>(0); } }

		public string ResourcePool { get { return GetPropertyValue<string>(1); } }		

		public string LicenseEdition 
		{
			get 
			{
				// The stored value is base64 text whose bytes are read as UTF-16; for example
				// "QQA=" decodes to the bytes 0x41 0x00, which give "A".
				var unicode = GetPropertyValue<string>(2);
				var utf8 = Convert.FromBase64String(unicode);
				return Encoding.Unicode.GetString(utf8);
			} 
		}

		public string HostPrincipalName
		{
			get
			{
				// The name is cached only once it is found; when there is no host, or its
				// principal name is not a string, the relationship query runs again on every call.
				if (m_hostPrincipalName == null)
				{
					var host = GetHostObject();
					if (host != null)
					{
						m_hostPrincipalName = host[null, "PrincipalName"].Value as string;
					}
				}
				return m_hostPrincipalName;
			}
		}

		/// <summary>
		/// Gets client installers, which are assigned the EMServer
		/// </summary>
		public IEnumerable<CollectorInstallerProjection> GetAssignedInstallerObjects()
		{			
			// Installer objects match when their server name equals this server's host principal
			// name, ignoring case.
			return CollectorInstallerProjection.Get(ManagementGroup).Where(installerProjection =>
				String.Equals(installerProjection.GetZentaRiaServerName(), HostPrincipalName, StringComparison.OrdinalIgnoreCase));
		}

		public ManagementServicePool GetResourcePool()
		{
			ManagementServicePool msp = null;
			var pools = ManagementGroup.Administration.GetManagementServicePools();
			var pool = this.ResourcePool;

			// Returns the first pool whose display name equals the ResourcePool value, ignoring
			// case, or null when none matches.
			for (int i = 0; i < pools.Count; i++)
			{
				if (String.Equals(pools[i].DisplayName, pool, 
					StringComparison.OrdinalIgnoreCase))
				{
					msp = pools[i];
					break;
				}
			}
			return msp;
		}
	}



}
