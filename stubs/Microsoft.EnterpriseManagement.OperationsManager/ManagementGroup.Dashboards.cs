// Stand-in for the Operations Manager SDK (dashboard data providers, 021): a connection's
// monitoring, operational data, reporting (data warehouse) and resource services, and connections
// made for an imported class (ManagementPackClass.ManagementGroup).
using System.Collections.Generic;
using System.Linq;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.Monitoring;
using Microsoft.EnterpriseManagement.Warehouse;

namespace Microsoft.EnterpriseManagement
{
    public abstract partial class EnterpriseManagementGroup
    {
        MonitoringManagement _monitoring;
        OperationalDataManagement _operationalData;
        ReportingManagement _reporting;
        ResourceManagement _resources;

        /// <summary>Another connection to the management group of the store.</summary>
        internal EnterpriseManagementGroup(ManagementGroupStore store)
        {
            ConnectionSettings = new ManagementGroupConnectionSettings(null);
            Store = store;
            ManagementPacks = new ManagementPackManagement(this);
            EntityTypes = new EntityTypeManagement(this);
            EntityObjects = new EntityObjectManagement(this);
            Administration = new AdministrationManagement(this);
            TypeCache = new TypeCacheManagement();
        }

        public MonitoringManagement Monitoring
        {
            get { return _monitoring ?? (_monitoring = new MonitoringManagement(this)); }
        }

        public OperationalDataManagement OperationalData
        {
            get { return _operationalData ?? (_operationalData = new OperationalDataManagement(this)); }
        }

        public ReportingManagement Reporting
        {
            get { return _reporting ?? (_reporting = new ReportingManagement(this)); }
        }

        public ResourceManagement Resources
        {
            get { return _resources ?? (_resources = new ResourceManagement(this)); }
        }
    }

    public partial class ManagementGroup
    {
        internal ManagementGroup(ManagementGroupStore store) : base(store)
        {
        }
    }

    public sealed class ReportingManagement
    {
        readonly EnterpriseManagementGroup _group;

        internal ReportingManagement(EnterpriseManagementGroup group)
        {
            _group = group;
        }

        public DataWarehouse GetDataWarehouse()
        {
            return new DataWarehouse(_group);
        }
    }

    public sealed class ResourceManagement
    {
        readonly EnterpriseManagementGroup _group;

        internal ResourceManagement(EnterpriseManagementGroup group)
        {
            _group = group;
        }

        /// <summary>The data of an image resource of an imported pack.</summary>
        public System.IO.Stream GetResourceData(System.Guid resourceId)
        {
            lock (_group.Store)
                foreach (var pack in _group.Store.Packs)
                    foreach (var image in pack.MonitoringElements.OfType<ManagementPackImage>())
                        if (image.Id == resourceId)
                            return new System.IO.MemoryStream(image.Data, false);
            throw new ObjectNotFoundException("Resource " + resourceId + " is not imported.");
        }
    }
}
