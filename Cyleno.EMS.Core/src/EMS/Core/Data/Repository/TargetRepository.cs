/*
 * Maps rows of the Target table in the context's data set to Target objects and writes them back.
 * Each row's monitoring-group id is resolved through an injected resolver, or through a
 * MonitoringGroupRepository the repository creates when none is given, while the collector id
 * stays a plain nullable number.
 */
using System.Collections.Generic;
using Cyleno.EMS.Common.Utils;
using Cyleno.EMS.Core.Data.Model;

namespace Cyleno.EMS.Core.Data.Repository
{
    class TargetRepository : RepositoryBase<Target>
    {
        IDependencyResolver<MonitoringGroup> m_mgDependency;

        /// <summary>
        /// Builds its own MonitoringGroupRepository over the same context as the resolver.
        /// </summary>
        public TargetRepository(IDbContext context)
            : base(context)
        {
            m_mgDependency = new MonitoringGroupRepository(Context);
        }

        /// <summary>
        /// Used by RepositoryFacade.GetAll to pass in its shared monitoring group repository.
        /// </summary>
        public TargetRepository(IDbContext context, IDependencyResolver<MonitoringGroup> resolver)
            : base(context)
        {
            m_mgDependency = resolver;
        }

        protected override System.Data.DataTable GetTable()
        {
            return this.Context.DataSet.Target;
        }

        /// <summary>
        /// Reads every row; Collector_ID and MonitoringGroup_ID may be DBNull and map to null,
        /// while a DBNull in the other columns makes the direct casts throw InvalidCastException.
        /// </summary>
        protected override System.Collections.Generic.List<Target> GetAllInternal()
        {
            var targets = new System.Collections.Generic.List<Target>();
            var rows = this.GetTable().Select();
            foreach (var row in rows)
            {
                var target = new Target();
                // The Type column holds the platform's name, the same text UpdateDbEntry writes
                // with GetName.
                target.Platform = EnumExt.Parse<VirtualizationPlatform>((string)row["Type"]);
                target.AutoBalance = (bool)row["AutoBalance"];
                target.Available = (bool)row["Available"];
                target.Notes = (string)row["Notes"];
                target.Version = (string) row["Version"];
                target.DbId = GetRowID(row);
                target.CollectorDbId = row.IsNull("Collector_ID") ? (int ?)null : (int)row["Collector_ID"];
                // Each non-null group id goes through the resolver, so targets with the same id
                // get whatever object that resolver returns for it.
                target.MonitoringGroup = row.IsNull("MonitoringGroup_ID") ? null : m_mgDependency.Resolve( (int)row["MonitoringGroup_ID"] );

                targets.Add(target);
            }
            return targets;
        }

        protected override void UpdateDbEntry(System.Data.DataRow row, Target entity)
        {
            row["Type"] = entity.Platform.GetName();
            row["AutoBalance"] = entity.AutoBalance;
            row["Available"] = entity.Available;
            row["Notes"] = entity.Notes;
            row["Version"] = entity.Version;
            // The collector id is written from the Collector object, or from CollectorDbId when
            // the target was loaded without its Collector set.
            row["Collector_ID"] = entity.CollectorDbId.HasValue ? entity.CollectorDbId : (object)System.DBNull.Value;
            // Stores the group's DbId, or DBNull when no group is assigned, the inverse of the
            // read in GetAllInternal.
            row["MonitoringGroup_ID"] = entity.MonitoringGroup == null ? (object)System.DBNull.Value : (object)entity.MonitoringGroup.DbId;
        }
    }
}
