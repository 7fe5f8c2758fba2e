/*
 * Maps collectors between their table rows and Collector objects, linking each one to its
 * monitoring group through a resolver. Loading first converts the row's plain columns, then
 * resolves the group from the MonitoringGroup_ID column. Saving writes the group's DbId back, or a
 * database null when the collector has no group.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Cyleno.EMS.Core.Data.Model;

namespace Cyleno.EMS.Core.Data.Repository
{
    class CollectorRepository : RepositoryBase<Collector>
    {
        private IDependencyResolver<MonitoringGroup> m_mgResolver;

        public CollectorRepository(IDbContext context)
            : base(context)
        {
            // Without an injected resolver, the repository builds its own
            // MonitoringGroupRepository on the same context, and that repository keeps its own
            // group cache.
            m_mgResolver = new MonitoringGroupRepository(Context);
        }

        public CollectorRepository(IDbContext context, IDependencyResolver<MonitoringGroup> monGroupResolver)
            : base(context)
        {
            m_mgResolver = monGroupResolver;
        }

        protected override DataTable GetTable()
        {
            return Context.DataSet.Collector;
        }

        protected override void UpdateDbEntry(DataRow row, Collector entity)
        {
            row["Name"] = entity.Name;
            row["GUID"] = entity.Guid;
            // The cast to object gives both branches a common type, so a collector with no group
            // stores DBNull.
            row["MonitoringGroup_ID"] = entity.MonitoringGroup == null ? DBNull.Value : (object)entity.MonitoringGroup.DbId;
            row["Available"] = entity.Available;
            row["Version"] = entity.Version;
            row["InstallDir"] = entity.InstallDir;
        }

        protected override List<Collector> GetAllInternal()
        {
            DataRow[] rows = SelectAll();
            List<Collector> lst = new List<Collector>(rows.Length);
            for(int i = 0; i < rows.Length; ++ i)
            {
                DataRow row = rows[i];
                var collector = Convert(row);
                // A null MonitoringGroup_ID leaves the collector ungrouped instead of calling the
                // resolver.
                collector.MonitoringGroup = row.IsNull("MonitoringGroup_ID") ? null : m_mgResolver.Resolve((int)row["MonitoringGroup_ID"]);
                lst.Add(collector);
            }
            return lst;
        }

        private Collector Convert(DataRow dataRow)
        {
            var collector = new Collector((string)dataRow["Name"], (string)dataRow["GUID"], (Boolean)dataRow["Available"], (string)dataRow["Version"], (string)dataRow["InstallDir"]);
            // The row ID lets a later UpdateDbEntry locate this collector's row.
            collector.DbId = GetRowID(dataRow);
            return collector;
        }
    }
}
