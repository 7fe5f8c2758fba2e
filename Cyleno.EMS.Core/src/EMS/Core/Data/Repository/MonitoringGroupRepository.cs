/*
 * Loads monitoring groups from their table and keeps one instance per row ID in a cache, so
 * repeated lookups of a group return the same object. GetById and GetAllInternal go through
 * CashedDeserialize, while Resolve, which collectors use as their group resolver, checks the cache
 * before querying the table. The cache lasts as long as the repository, and until ClearCashe is
 * called a cached object is returned even if its row has changed since.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Cyleno.EMS.Core.Data.Repository
{
    using Cyleno.EMS.Core.Data.Model;

    class MonitoringGroupRepository : RepositoryBase<MonitoringGroup>, IDependencyResolver<MonitoringGroup>
    {
        /// <summary>
        /// Maps row ID to the group object built from that row.
        /// </summary>
        private Dictionary<int, MonitoringGroup> m_cashe = new Dictionary<int,MonitoringGroup>();
        public MonitoringGroupRepository(IDbContext context)
            : base(context)
        {
        }

        public void ClearCashe()
        {
            m_cashe.Clear();
        }

        protected override System.Data.DataTable GetTable()
        {
            return Context.DataSet.MonitoringGroup;
        }

        protected override void UpdateDbEntry(DataRow row, MonitoringGroup entity)
        {
            row["Name"] = entity.Name;
        }

        public MonitoringGroup GetById(int dbId)
        {
            var table = GetTable();
            // For example, dbId 7 gives the filter "ID = 7"; when no row matches, the method
            // returns null instead of throwing.
            var row = table.Select(string.Format("ID = {0}", dbId)).FirstOrDefault();
            return row == null ? null : CashedDeserialize(row);
        }

        protected override List<MonitoringGroup> GetAllInternal()
        {
            DataRow[] rows = SelectAll();
            List<MonitoringGroup> monitoringGroupCollection = new List<MonitoringGroup>(rows.Length);
            for(int i = 0; i < rows.Length; ++ i)
            {
                monitoringGroupCollection.Add(CashedDeserialize(rows[i]));
            }
            return monitoringGroupCollection;
        }

        private MonitoringGroup CashedDeserialize(DataRow monGroupRow)
        {
            MonitoringGroup result;
            int id = GetRowID(monGroupRow);

            if (!m_cashe.TryGetValue(id,out result))
            {
                result = Deserialize(monGroupRow);
                // Deserialize sets DbId from the same GetRowID, so the key stored here equals the
                // id that was looked up.
                m_cashe.Add(result.DbId, result);
            }
            return result;
        }

        private MonitoringGroup Deserialize(DataRow monGroupRow)
        {
            MonitoringGroup item = new MonitoringGroup();
            int id = GetRowID(monGroupRow);
            // DbId carries the row ID, which is both the cache key and how updates find the row.
            item.DbId = id;
            item.Name = (string)monGroupRow["Name"];
            return item;
        }

        public MonitoringGroup Resolve(int dbid)
        {
            MonitoringGroup result;
            if(!m_cashe.TryGetValue(dbid, out result))
            {
                // A cache miss falls back to the same ID filter that GetById uses, and the result
                // is added to the cache for later calls.
                DataRow row = GetTable().Select(string.Format("ID = {0}", dbid)).FirstOrDefault();
                result = Deserialize(row);
                m_cashe.Add(result.DbId, result);
            }
            return result;
        }
    }
}
