/*
 * Loads the collection settings stored for one level and object into a CollectionSettings bag, and
 * maps a setting back onto its row when saved. GetSettings builds a filter from the level, fetches
 * the matching rows through the base Select, and copies each row's name, value and flags into the
 * bag. Each setting is tagged with its row ID so a later update can find its row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Cyleno.EMS.Core.Data.Model;

namespace Cyleno.EMS.Core.Data.Repository
{
    class CollectionSettingRepository : RepositoryBase<ICollectionSetting>
    {
        public CollectionSettingRepository(IDbContext context)
            : base(context)
        {
        }

        protected override List<ICollectionSetting> GetAllInternal()
        {
            // Listing every row is refused, so these settings can only be read per level through
            // GetSettings.
            throw new NotSupportedException();
        }

        public CollectionSettings GetSettings(SettingsLevel level, int object_ID)
        {
            CollectionSettings values = new CollectionSettings(level);

            // Collecting specific settings for 
            // 1) specific monitoring server - when (level == SettingsLevel.MonitoringServer)
            // 2) group of monitoring servers - when (level == SettingsLevel.MonitoringGroup)
            // 3) enterprise manager               when (level == SettingsLevel.EnterpriseManager)

            // 3) enterprise manager settings filter
            string filter;
            // The enterprise manager level has a single scope, so only the level is matched and
            // object_ID is ignored.
            if (level == SettingsLevel.EnterpriseManager)
            {
                filter = String.Format("Level = '{0}'", level);
            }
            else
            {
                // The enum formats as its name, so level MonitoringGroup with object_ID 5 gives
                // "Level = 'MonitoringGroup' AND Object_ID = 5".
                filter = String.Format("Level = '{0}' AND Object_ID = {1}", level, object_ID);
            }

            DataRow[] rows = Select(filter);

            foreach (DataRow row in rows)
            {
                // The casts need non-null cells of exactly these types; a DBNull Value, Enabled or
                // Overriden cell throws InvalidCastException.
                ICollectionSetting setting = values.Set((string)row["Name"], (int)row["Value"], (Boolean)row["Enabled"], (Boolean)row["Overriden"]);
                setting.DbId = GetRowID(row);
            }

            return values;
        }

        protected override void UpdateDbEntry(DataRow row, ICollectionSetting entity)
        {
            row["Object_ID"] = entity.Object_ID;
            row["Name"] = entity.Name;
            row["Level"] = entity.Level;
            row["Value"] = entity.Value;
            row["Enabled"] = entity.Enabled;
            row["Overriden"] = entity.Overriden;
        }

        protected override System.Data.DataTable GetTable()
        {
            return Context.DataSet.CollectionSetting;
        }
    }
}
