using System;
using Cyleno.ZentaRia.VMware.CollectorManagement.Modules;
using Cyleno.ZentaRia.VMware.CollectorManagement.Utils;
using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.Monitoring;

namespace Cyleno.ZentaRia.VMware.CollectorManagement
{
	/// <summary>
	/// Abstract class represents basic behaviours required for executing of any OpsMgr rule or task:
	/// 1. Any logging should be accumulate in memory and written to OpsMgr event log by Flush() method call
	/// 2. ManagementGroup associated with the module may be connected to by protected method 
	/// 3. Derived classes may have simplified object access trough OpsMgr ManagementGroup API using
	/// GetProjection helpers
	/// </summary>
	
	public abstract class HostModuleUnit : IDisposable
	{
		private IModule _hostModule;
		private LoggingScope _loggingScope;
		private ManagementGroup _managementGroup;

		/// <summary>
		/// The logging scope is created once here, and everything written through ModuleLogWrite
		/// collects in it until a flush.
		/// </summary>
		public HostModuleUnit(IModule hostModule)
		{
			if (hostModule == null)
				throw new ArgumentNullException("hostModule");
			_hostModule = hostModule;
			_loggingScope = hostModule.LoggingContext.CreateScope();
		}

		protected IModule HostModule { get { return _hostModule; } }

		/// <summary>
		/// Connects on first use only; later calls reuse the same management group.
		/// </summary>
		protected ManagementGroup GetManagementGroup()
		{
			if (_managementGroup == null)
				ConnectManagementGroup();
			return _managementGroup;
		}		
		
		/// <summary>
		/// Wraps the SDK's not-found error in a typed exception that names the requested projection
		/// type.
		/// </summary>
		protected TProjection GetProjection<TProjection>(Guid projectionEntityId) where  TProjection : MonitoringObjectProjection
		{
			try
			{
				return MonitoringObjectProjection.GetById<TProjection>(GetManagementGroup(), projectionEntityId);
			}
			catch (ObjectNotFoundException ex)
			{
				throw new OperationsManagerObjectNotFoundException(ex, typeof(TProjection));
			}
		}

		/// <summary>
		/// Returns this so that calls can be chained.
		/// </summary>
		protected HostModuleUnit ModuleLogWrite(string message, params string[] args)
		{
			if (args != null && args.Length > 0)
				_loggingScope.AppendLine(message, args);
			else
				_loggingScope.AppendLine(message);
			return this;
		}

		protected void ModuleLogFlush()
		{
			_loggingScope.Flush();
		}

		private void ConnectManagementGroup()
		{
			try
			{
				// Always connects to the local management server.
				_managementGroup = new ManagementGroup("localhost");
			}
			catch (Exception ex)
			{
				throw new ManagementServerConnectionException(ex);
			}			
		}

		/// <summary>
		/// The management group is disposed first, then the logging scope is flushed, so
		/// accumulated log lines are written even when no connection was made.
		/// </summary>
		public void Dispose()
		{
			DisposeHelper.NullSafeDispose(_managementGroup);
			_loggingScope.Flush();
		}
	}
}
