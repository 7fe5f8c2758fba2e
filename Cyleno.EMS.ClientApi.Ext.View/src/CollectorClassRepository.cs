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
	///     Collector class instances.
	/// </summary>
	public sealed class CollectorClassRepository : IClassRepositoryReader<RalvovelCollector>
	{
		// Internal object for retrieving Collector instances
		private readonly ConnectionSession _session;
		/// <summary>
		/// The connector is created on first use rather than in the constructor, so building the
		/// repository makes no server call; the lazy wrapper does no locking, so share one instance
		/// across threads only with outside synchronisation.
		/// </summary>
		private readonly LazyNotThreadSafe<ProviderConnector<CollectorDataContract>> _collectorRepository;

		/// <summary>
		///     Initializes a new instance of the CollectorClassRepository class
		/// </summary>
		/// <param name="session">A valid RalvovelClientSession established connection.</param>
		public CollectorClassRepository(ConnectionSession session)
		{
			if (session == null)
			{
				throw new ArgumentNullException(nameof(session));
			}

			_session = session;
			_collectorRepository =
				new LazyNotThreadSafe<ProviderConnector<CollectorDataContract>>(
					() => { return _session.GetConnector<CollectorDataContract>(); });
		}

		/// <summary>
		///     Creates a specialized instance incapsulating the posibility to collect logs from monitoring servers collectors.
		/// </summary>
		/// <returns>An instance of the ExportLogWorker class</returns>
		public ExportLogWorker ExportLog()
		{
			return new ExportLogWorker(_session);
		}

		/// <summary>
		///     Gets a Collector class instance.
		/// </summary>
		/// <param name="guid">A guid of the Collector class instance to retrieve.</param>
		/// <returns>Returns the require instance of a Collector class.</returns>
		public RalvovelCollector GetCollector(string guid)
		{
			ThrowHelper.CheckArgumenNotEmptyOrNull(guid, nameof(guid));

			var connector = _collectorRepository.Value;
			// The id is encoded before it goes into the quoted filter, so a quote inside it cannot
			// end the literal. SingleOrDefault throws if the server returns more than one match
			// for the id.
			RalvovelCollector found =
				connector.Enumerate("Id='" + StringLiteralEncoder.Encode(guid ?? string.Empty) + "'")
					.Select(td => new RalvovelCollector(_session, td))
					.SingleOrDefault();

			// No match is reported as an exception rather than a null return.
			if (found == null)
			{
				ThrowHelper.ThrowClApiCollectorInstanceNotFound(guid);
			}

			return found;
		}

		/// <summary>
		///     Gets a list of all Collector class instances.
		/// </summary>
		/// <returns>A list of all Collector class instances.</returns>
		public IList<RalvovelCollector> ReadAll()
		{
			// Each call enumerates the provider again; the list is a snapshot, not a live view.
			var connector = _collectorRepository.Value;
			return
				connector.Enumerate()
					.Select(td => new RalvovelCollector(_session, td))
					.ToList();
		}
	}
}
