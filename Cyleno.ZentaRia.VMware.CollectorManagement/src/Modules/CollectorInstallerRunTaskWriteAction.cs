/*
 * Write action that reads its settings from the module configuration: the installer object id, the
 * task name, the product and starter paths, the timeout and an account. It then runs the named
 * task once in Start, through a CollectorInstallerRunTask that is disposed afterwards. Shutdown
 * disposes of the credentials.
 */
using System;
using System.Xml;
using Microsoft.EnterpriseManagement.HealthService;

namespace Cyleno.ZentaRia.VMware.CollectorManagement.Modules
{
	/// <summary>
	/// Runs the install or uninstall task of a collector installer object at start, through the
	/// task starter helper, under the Run As account of the configuration.
	/// Configuration: &lt;Configuration&gt;&lt;CollectorInstallerId/&gt;&lt;TaskName/&gt;&lt;ProductPath/&gt;
	/// &lt;StarterPath/&gt;&lt;TimeoutSeconds/&gt;&lt;UserName/&gt;&lt;Domain/&gt;&lt;Password/&gt;&lt;/Configuration&gt;.
	/// </summary>
	[MonitoringModule(ModuleType.WriteAction)]
	[ModuleOutput(false)]
	public sealed class CollectorInstallerRunTaskWriteAction : CollectorManagementModule<DataItemBase>
	{
		private readonly Guid m_collectorInstallerId;
		private readonly string m_taskName;
		private readonly string m_productPath;
		private readonly string m_starterPath;
		private readonly int m_timeoutSeconds;
		private readonly Credentials m_credentials;

		public CollectorInstallerRunTaskWriteAction(ModuleHost<DataItemBase> moduleHost, XmlReader config, byte[] prevState)
			: base(moduleHost, config)
		{
			m_collectorInstallerId = GetConfigValue("CollectorInstallerId", Guid.Parse);
			m_taskName = GetConfigValue("TaskName");
			m_productPath = GetConfigValue("ProductPath");
			m_starterPath = GetConfigValue("StarterPath");
			m_timeoutSeconds = GetConfigValue("TimeoutSeconds", Int32.Parse);
			// The password becomes a read-only SecureString, or null when the Password element is
			// left out. A missing Domain is passed as null.
			m_credentials = GetConfigValue("UserName", userName => new Credentials(userName, GetConfigValue("Domain"), ToSecureString(GetConfigValue("Password"))));
		}

		public override void Start()
		{
			using (var runTask = new CollectorInstallerRunTask(this) {
				TargetObjectId = m_collectorInstallerId,
				ProductPath = m_productPath,
				StarterPath = m_starterPath,
				Credentials = m_credentials,
				TimeoutSeconds = m_timeoutSeconds
			}) {
				// The task runs synchronously inside Start, so Start returns only after this call
				// ends, and the using block disposes of the run task even if the call throws.
				runTask.ExecuteTask(m_taskName);
			}
		}

		public override void Shutdown()
		{
			m_credentials.Dispose();
		}
	}
}
