using System;
using System.Collections.Generic;
using System.Linq;
using Cyleno.EMS.ClientAPI;

#region

#endregion

namespace Cyleno.EMS.ClientApi.Ext.View
{
	/// <summary>
	///     A class allowing a user to access HyperVServer objects.
	/// </summary>
	public sealed class HypervServerRepository : IClassRepositoryReader<RalvovelHypervServer>
	{
		private readonly ConnectionSession _session;
		/// <summary>
		/// The connector is requested from the session on first access and reused afterwards; the
		/// lazy wrapper does no locking.
		/// </summary>
		private readonly LazyNotThreadSafe<ProviderConnector<HyperVServerDataContract>> _repository;

		/// <summary>
		///     Initializes new instance of the HypervServerRepository class.
		/// </summary>
		/// <param name="session">HypervServer repository will be connected to the monitoring server using provided session.</param>
		public HypervServerRepository(ConnectionSession session)
		{
			if (session == null)
			{
				throw new ArgumentNullException(nameof(session));
			}
			_session = session;
			_repository = new LazyNotThreadSafe<ProviderConnector<HyperVServerDataContract>>(
				() => { return _session.GetConnector<HyperVServerDataContract>(); });
		}

		/// <summary>
		///     Provides the capabilty to get specific HypervServer class instance identified by id passed as an argument.
		/// </summary>
		/// <param name="id">The Guid identifier of the HypervServer instance.</param>
		/// <returns>Returns an instance of the class HypervServer.</returns>
		public RalvovelHypervServer GetHypervServerById(string id)
		{
			ThrowHelper.CheckArgumenNotEmptyOrNull(id, nameof(id));

			var connector = _repository.Value;

			// SingleOrDefault throws if more than one server matches the id; no match falls
			// through to the not-found exception below.
			RalvovelHypervServer found =
				connector.Enumerate("Id='" + StringLiteralEncoder.Encode(id ?? string.Empty) + "'")
					.Select(td => new RalvovelHypervServer(_session, td))
					.SingleOrDefault();
			if (found == null)
			{
				ThrowHelper.ThrowClApiHypervServerInstanceNotFound(id);
			}
			return found;
		}

		/// <summary>
		///     Queries for the list of HyperVServer according to specified criteria.
		/// </summary>
		/// <param name="vmm">The name of the VMM server if empty or null then all servers from all VMMs will be returned.</param>
		/// <param name="cluster">
		///     The name of the cluster if empty or null then all HyperV servers from all
		///     clusters will be returned.
		/// </param>
		/// <returns>A list of HyperVServers retrieved from the monitoring server.</returns>
		public IList<RalvovelHypervServer> GetHypervServers(string vmm, string cluster)
		{
			var connector = _repository.Value;

			// A null name becomes an empty literal, so the filter is sent as Vmm='' or Cluster=''
			// rather than leaving that condition out. Both values are encoded so quotes cannot
			// break the filter.
			IList<RalvovelHypervServer> result =
				connector.Enumerate("Vmm='" + StringLiteralEncoder.Encode(vmm ?? string.Empty) + "' AND Cluster='" + StringLiteralEncoder.Encode(cluster ?? string.Empty) + "'")
					.Select(td => new RalvovelHypervServer(_session, td))
					.ToList();
			return result;
		}

		/// <summary>
		///     Queries for the list of HyperVServers according to specified criteria.
		/// </summary>
		/// <param name="vmm">The VMM name whos servers required to return.</param>
		/// <returns>A list of retrieved HyperVServer.</returns>
		public IList<RalvovelHypervServer> GetHypervServers(string vmm)
		{
			// A null vmm is sent as the empty literal Vmm='' and is not treated as "no filter".
			var connector = _repository.Value;

			IList<RalvovelHypervServer> result =
				connector.Enumerate("Vmm='" + StringLiteralEncoder.Encode(vmm ?? string.Empty) + "'")
					.Select(td => new RalvovelHypervServer(_session, td))
					.ToList();
			return result;
		}

		/// <summary>
		///     Queries for all servers managed by monitoring server.
		/// </summary>
		/// <returns>A list of HyperVServers retrieved by monitoring server.</returns>
		public IList<RalvovelHypervServer> ReadAll()
		{
			// Unlike the filtered overloads, this sends no filter expression at all.
			var connector = _repository.Value;

			return connector.Enumerate().Select(td => new RalvovelHypervServer(_session, td)).ToList();
		}
	}
}
