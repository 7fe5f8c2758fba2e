/*
 * Probe that, once at start, asks CollectorInstallerTaskScheduler for a task for the configured
 * installer object. When the scheduler returns one, the probe posts it as a single output data
 * item. The data item writes the task name, the previous product status and both product versions
 * as XML elements.
 */
using System;
using System.Xml;
using Microsoft.EnterpriseManagement.HealthService;

namespace Cyleno.ZentaRia.VMware.CollectorManagement.Modules
{
	/// <summary>
	/// Schedules the install or uninstall task of a collector installer object at start, and
	/// posts the task when one is due.
	/// Configuration: &lt;Configuration&gt;&lt;CollectorInstallerId/&gt;&lt;/Configuration&gt;.
	/// </summary>
	[MonitoringModule(ModuleType.Probe)]
	[ModuleOutput(true)]
	public sealed class CollectorInstallerTaskSchedulerProbe : CollectorManagementModule<CollectorInstallerTaskDataItem>
	{
		private readonly Guid m_collectorInstallerId;

		public CollectorInstallerTaskSchedulerProbe(ModuleHost<CollectorInstallerTaskDataItem> moduleHost, XmlReader config, byte[] prevState)
			: base(moduleHost, config)
		{
			m_collectorInstallerId = GetConfigValue("CollectorInstallerId", Guid.Parse);
		}

		public override void Start()
		{
			CollectorInstallerTask task;
			using (var scheduler = new CollectorInstallerTaskScheduler(this))
				task = scheduler.ScheduleTask(m_collectorInstallerId);

			// A null task means nothing is due, and then the probe posts no output.
			if (task != null)
				Host.PostOutputDataItem(new CollectorInstallerTaskDataItem(task));
		}

		public override void Shutdown()
		{
		}
	}

	[MonitoringDataType]
	public sealed class CollectorInstallerTaskDataItem : DataItemBase
	{
		public CollectorInstallerTaskDataItem(CollectorInstallerTask task)
		{
			Task = task;
		}

		public CollectorInstallerTask Task { get; private set; }

		public override string DataItemTypeName
		{
			// The type name is the data item's full namespace-qualified class name.
			get { return "Cyleno.ZentaRia.VMware.CollectorManagement.Modules.CollectorInstallerTaskDataItem"; }
		}

		protected override void GenerateItemXml(XmlWriter writer)
		{
			writer.WriteElementString("TaskName", Task.TaskName);
			writer.WriteElementString("PreviousProductStatus", Task.PreviousProductStatus);
			// Convert.ToString turns a null version into an empty string, so the element is still
			// written.
			writer.WriteElementString("DeployableProductVersion", Convert.ToString(Task.DeployableProductVersion));
			writer.WriteElementString("CurrentProductVersion", Convert.ToString(Task.CurrentProductVersion));
		}
	}
}
