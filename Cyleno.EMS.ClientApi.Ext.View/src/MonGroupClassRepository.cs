#region

using System;
using System.Collections.Generic;
using System.Linq;
using Cyleno.EMS.ClientAPI;

#endregion

namespace Cyleno.EMS.ClientApi.Ext.View
{
	/// <summary>
	///     This class represents a repository of monitoring groups,
	///     which allows to manage (add, rename and remove) the MonGroup class instances.
	/// </summary>
	public sealed class MonGroupClassRepository : IClassRepositoryReader<RalvovelMonGroup>
	{
		private readonly RalvovelClientSession _session;
		private readonly ProviderConnector<MonGroupDataContract> _monGroupConnector;

		/// <summary>
		///     Creates a new instance of the MonGroupClassRepository class.
		/// </summary>
		/// <param name="session">A valid {@link RalvovelClientSession} instance.</param>
		public MonGroupClassRepository(RalvovelClientSession session)
		{
			if (session == null)
			{
				throw new ArgumentNullException(nameof(session));
			}
			_session = session;
			// Unlike the other repositories, the connector is requested eagerly, so constructing
			// this class already calls the session.
			_monGroupConnector = session.GetConnector<MonGroupDataContract>();
		}

		/// <summary>
		///     Retrieves a RalvovelMonGroup instance according to a provided monitoring group
		///     name.
		/// </summary>
		/// <param name="monGroupName">Name of the monitoring group needed to get info about.</param>
		/// <returns>An instance of the RalvovelMonGroup if the requested monitoring group was found or null otherwise.</returns>
		public RalvovelMonGroup GetByName(string monGroupName)
		{
			ThrowHelper.CheckArgumenNotEmptyOrNull(monGroupName, nameof(monGroupName));

			// FirstOrDefault, not SingleOrDefault: if several groups share the name, the first one
			// returned wins without an error. No null coalescing here, because the name is passed
			// to the encoder as given.
			RalvovelMonGroup found =
				_monGroupConnector.Enumerate("Name='" + StringLiteralEncoder.Encode(monGroupName) + "'")
					.Select(c => new RalvovelMonGroup(_session, c))
					.FirstOrDefault();
			// A missing group throws, so callers never get the null that the summary describes.
			if (found == null)
			{
				ThrowHelper.ThrowClApiMonGroupInstanceNotFound(monGroupName);
			}
			return found;
		}

		/// <summary>
		///     Provides the functionality which allows to get the list of all existing monitoring groups.
		/// </summary>
		/// <returns>List of RalvovelMonGroup class instances, which represent the existing monitoring groups.</returns>
		public IList<RalvovelMonGroup> ReadAll()
		{
			// Each call enumerates the server again and returns a fresh list.
			return _monGroupConnector.Enumerate().Select(c => new RalvovelMonGroup(_session, c)).ToList();
		}
	}
}
