using System;
using System.Threading;
using System.Xml;
using Microsoft.EnterpriseManagement.HealthService;

namespace Cyleno.ZentaRia.VMware.CollectorManagement.Modules
{
	/// <summary>
	/// Discovers the collector installer objects of an EM server, at start and then every interval.
	/// Configuration: &lt;Configuration&gt;&lt;ZentaRiaServerId/&gt;&lt;IntervalSeconds/&gt;&lt;/Configuration&gt;.
	/// </summary>
	[MonitoringModule(ModuleType.DataSource)]
	[ModuleOutput(false)]
	public sealed class CollectorInstallerDiscoveryDataSource : CollectorManagementModule<DataItemBase>
	{
		private readonly Guid m_zentariaServerId;
		private readonly int m_intervalSeconds;
		private readonly object m_shutdownLock = new object();
		private bool m_shutdown;
		private Timer m_timer;

		public CollectorInstallerDiscoveryDataSource(ModuleHost<DataItemBase> moduleHost, XmlReader config, byte[] prevState)
			: base(moduleHost, config)
		{
			m_zentariaServerId = GetConfigValue("ZentaRiaServerId", Guid.Parse);
			m_intervalSeconds = GetConfigValue("IntervalSeconds", Int32.Parse);
		}

		public override void Start()
		{
			lock (m_shutdownLock)
			{
				if (!m_shutdown)
					m_timer = new Timer(Discover, null, 0, m_intervalSeconds * 1000);
			}
		}

		/// <summary>
		/// Waits for a discovery that is running.
		/// </summary>
		public override void Shutdown()
		{
			lock (m_shutdownLock)
			{
				m_shutdown = true;
				if (m_timer != null)
					m_timer.Dispose();
			}
		}

		private void Discover(object state)
		{
			lock (m_shutdownLock)
			{
				if (m_shutdown)
					return;

				try
				{
					using (var discovery = new CollectorInstallerDiscovery(this))
						discovery.PerformDiscovery(m_zentariaServerId);
				}
				catch (Exception error)
				{
					// An error on the timer thread would end the agent: it is logged, and the next
					// interval tries again.
					LogEvent(error.Message, LogScriptEventSeverity.Error);
				}
			}
		}
	}
}
