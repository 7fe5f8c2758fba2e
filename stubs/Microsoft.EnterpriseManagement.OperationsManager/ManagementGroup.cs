// Stand-in for the Operations Manager SDK's connection to a management group: each connection
// opens the in-memory management group (ManagementGroupStore) that the server name selects and
// offers the SDK's service objects over it. Credentials are taken and not checked.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using Microsoft.EnterpriseManagement.Monitoring;

namespace Microsoft.EnterpriseManagement
{
    public class ManagementGroupConnectionSettings
    {
        public ManagementGroupConnectionSettings(string serverName)
        {
            ServerName = serverName;
        }

        public string ServerName { get; set; }
        public string Domain { get; set; }
        public string UserName { get; set; }
        public SecureString Password { get; set; }
    }

    public abstract partial class EnterpriseManagementGroup : IDisposable
    {
        internal readonly ManagementGroupStore Store;
        bool _disposed;

        internal EnterpriseManagementGroup(ManagementGroupConnectionSettings connectionSettings)
        {
            ConnectionSettings = connectionSettings;
            Store = ManagementGroupStore.Open(connectionSettings.ServerName);
            ManagementPacks = new ManagementPackManagement(this);
            EntityTypes = new EntityTypeManagement(this);
            EntityObjects = new EntityObjectManagement(this);
            Administration = new AdministrationManagement(this);
            TypeCache = new TypeCacheManagement();
        }

        public ManagementGroupConnectionSettings ConnectionSettings { get; private set; }
        public Guid Id { get { return Store.Id; } }
        public string Name { get { return Store.Name; } }
        public bool IsConnected { get { return !_disposed; } }
        public ManagementPackManagement ManagementPacks { get; private set; }
        public EntityTypeManagement EntityTypes { get; private set; }
        public EntityObjectManagement EntityObjects { get; private set; }
        public AdministrationManagement Administration { get; private set; }
        public TypeCacheManagement TypeCache { get; private set; }

        /// <summary>
        /// Reconnect here only clears the closed mark that Dispose sets, whereas the SDK's
        /// Reconnect opens the connection to the server again.
        /// </summary>
        public void Reconnect()
        {
            _disposed = false;
        }

        /// <summary>
        /// Dispose here only marks the connection closed, so IsConnected turns false, whereas the
        /// SDK's Dispose closes its connection to the server.
        /// </summary>
        public void Dispose()
        {
            _disposed = true;
        }

        /// <summary>Objects read through this connection are copies of the stored records.</summary>
        internal T Read<T>(ManagementGroupStore.ObjectRecord record) where T : Common.EnterpriseManagementObject
        {
            return (T)(Common.EnterpriseManagementObject)new MonitoringObject((ManagementGroup)this, record);
        }

        internal List<T> Read<T>(Func<ManagementGroupStore.ObjectRecord, bool> predicate) where T : Common.EnterpriseManagementObject
        {
            lock (Store)
                return Store.Objects.Where(predicate).Select(Read<T>).ToList();
        }
    }

    public partial class ManagementGroup : EnterpriseManagementGroup
    {
        public ManagementGroup(string serverName)
            : this(new ManagementGroupConnectionSettings(serverName))
        {
        }

        public ManagementGroup(ManagementGroupConnectionSettings connectionSettings)
            : base(connectionSettings)
        {
        }
    }
}
