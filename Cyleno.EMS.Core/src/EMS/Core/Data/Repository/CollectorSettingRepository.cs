/*
 * Loads the string-valued collector settings stored for one level and object into a
 * CollectorSettings bag, and writes a setting back onto its row. GetSettings filters rows by
 * level, and by object ID below the enterprise manager level. It stores each row's name, value and
 * override flag, and tags the setting with its row ID so updates can find the row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Cyleno.EMS.Core.Data.Model;

namespace Cyleno.EMS.Core.Data.Repository
{
    public class CollectorSettingRepository : RepositoryBase<ICollectorSetting>
    {
        public CollectorSettingRepository(IDbContext context)
            : base(context)
        {
        }

        protected override List<ICollectorSetting> GetAllInternal()
        {
            // Listing every row is refused, so these settings can only be read per level through
            // GetSettings.
            throw new NotSupportedException();
        }

        public CollectorSettings GetSettings(SettingsLevel level, int object_ID)
        {
            CollectorSettings values = new CollectorSettings(level);

            // Collecting specific settings for 
            // 1) specific collector - when (level == SettingsLevel.Collector)
            // 2) group of collectors - when (level == SettingsLevel.MonitoringGroup)
            // 3) enterprise manager  - when (level == SettingsLevel.EnterpriseManager)

            // 3) enterprise manager settings filter
            string filter;
            // At the enterprise manager level there is one scope, so object_ID plays no part in
            // the filter.
            if(level == SettingsLevel.EnterpriseManager)
            {
                filter = String.Format("Level = '{0}'", level);
            }
            else
            {
                // For example, level Collector with object_ID 12 gives "Level = 'Collector' AND
                // Object_ID = 12", because the enum formats as its name.
                filter = String.Format("Level = '{0}' AND Object_ID = {1}", level, object_ID);
            }

            DataRow[] rows = Select(filter);

            foreach(DataRow row in rows)
            {
                // Values stay strings here and there is no Enabled column; a DBNull Value or
                // Overriden cell fails the cast.
                ICollectorSetting setting = values.SetStringValue((string)row["Name"], (string)row["Value"], (Boolean)row["Overriden"]);
                setting.DbId = GetRowID(row);
            }

            return values;
        }

        protected override void UpdateDbEntry(DataRow row, ICollectorSetting entity)
        {
            row["Object_ID"] = entity.Object_ID;
            row["Name"] = entity.Name;
            row["Level"] = entity.Level;
            row["Value"] = entity.Value;
            row["Overriden"] = entity.Overriden;
        }

        protected override System.Data.DataTable GetTable()
        {
            return Context.DataSet.CollectorSetting;
        }
    }
}
