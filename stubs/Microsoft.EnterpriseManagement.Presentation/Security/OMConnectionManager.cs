// Stand-in for the console's connection manager: a session ticket names the management server,
// and its connection is the SDK stand-in's management group of that server.
using System.Collections.Generic;

namespace Microsoft.EnterpriseManagement.Presentation.Security
{
    public interface IOMConnectionManager
    {
        ManagementGroup GetConnection(string connectionSessionTicket);
    }

    /// <summary>One connection per ticket, opened at its first use.</summary>
    public class OMConnectionManager : IOMConnectionManager
    {
        readonly Dictionary<string, ManagementGroup> _connections = new Dictionary<string, ManagementGroup>();

        public ManagementGroup GetConnection(string connectionSessionTicket)
        {
            lock (_connections)
            {
                ManagementGroup connection;
                if (!_connections.TryGetValue(connectionSessionTicket ?? "", out connection))
                    _connections.Add(connectionSessionTicket ?? "", connection = new ManagementGroup(connectionSessionTicket));
                return connection;
            }
        }
    }
}
