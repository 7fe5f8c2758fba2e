#region

using System;
using System.Collections.Generic;
using System.Linq;
using Cyleno.EMS.ClientAPI;

#endregion

namespace Cyleno.EMS.ClientApi.Ext.View
{
	/// <summary>
	///     This class is an assistent which allows a user to get 
	///     Target class instances.
	/// </summary>
	public sealed class TargetClassRepository : IClassRepositoryReader<RalvovelTarget>
	{
		// Internal object for retrieving Target instances
		private readonly ConnectionSession _session;
		/// <summary>
		/// Created on first access through the session passed to the constructor; no locking is
		/// done.
		/// </summary>
		private readonly LazyNotThreadSafe<ProviderConnector<TargetDataContract>> _targetRepository;

		/// <summary>
		///     Initializes a new instance of the TargetClassRepository class
		/// </summary>
		/// <param name="session">A valid RalvovelClientSession established connection.</param>
		public TargetClassRepository(ConnectionSession session)
		{
			if (session == null)
			{
				throw new ArgumentNullException(nameof(session));
			}

			_session = session;
			_targetRepository = new LazyNotThreadSafe<ProviderConnector<TargetDataContract>>(
				() => { return session.GetConnector<TargetDataContract>(); });
		}

		/// <summary>
		///     Executes the 'Balance' provider method.
		/// </summary>
		/// <param name="nodes">The node array which data holds monitoring targets management interfaces.</param>
		public void Balance(IList<ITopologyNode> nodes)
		{
			// A fresh invoker is built per call, so the provider's static method list is looked up
			// each time. The argument name elementsArray must match a parameter of the server's
			// Balance method, or the invoker throws. A null nodes list throws before any call is
			// made.
			new DynamicInvoker<TopologyElementDataContract>(_session)
				.Scripting.Balance(
					elementsArray:
					nodes
						.Select(n => n.Node.DataInstance)
						.ToArray()
					);
		}

		/// <summary>
		///     Gets a monitoing target based on provided host name.
		/// </summary>
		/// <param name="hostName">A host name of the monitoring target</param>
		/// <returns>An interface which allows to access to the requested monitoring target properies and methods.</returns>
		public RalvovelTarget GetByHostName(string hostName)
		{
			ThrowHelper.CheckArgumenNotEmptyOrNull(hostName, nameof(hostName));

			// SingleOrDefault throws if two targets report the same host name; no match goes to
			// the not-found exception.
			RalvovelTarget target =
				_targetRepository.Value.Enumerate("HostName='" + StringLiteralEncoder.Encode(hostName ?? string.Empty) + "'")
					.Select(td => new RalvovelTarget(_session, td))
					.SingleOrDefault();
			if (target == null)
			{
				ThrowHelper.ThrowClApiMonitoringTargetInstanceNotFound(hostName);
			}
			return target;
		}

		/// <summary>
		///     Gets list of all registered monitoring targets.
		/// </summary>
		/// <returns>A list of RalvovelTarget instances which incapsulates the monitoring target management capabilities.</returns>
		public IList<RalvovelTarget> ReadAll()
		{
			// Each call re-enumerates the targets and returns a new list.
			var connector = _targetRepository.Value;
			return
				connector.Enumerate()
					.Select(td => new RalvovelTarget(_session, td))
					.ToList();
		}
	}
}
