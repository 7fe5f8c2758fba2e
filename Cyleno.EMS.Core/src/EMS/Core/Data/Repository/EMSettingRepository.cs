/*
 * Reads and writes the flat enterprise-manager settings as name/value strings. GetSettings copies
 * every row of the EMSetting table into an EMSettings bag with its row ID, and UpdateDbEntry
 * writes a setting's name and value back.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace Cyleno.EMS.Core.Data.Repository
{
    using Cyleno.EMS.Core.Data.Model;

    public class EMSettingRepository : RepositoryBase<IEMSetting>
    {
        public EMSettingRepository(IDbContext context)
            : base(context)
        {
        }

        protected override List<IEMSetting> GetAllInternal()
        {
            // Listing is refused; settings are read only as a whole through GetSettings.
            throw new NotSupportedException();
        }

        public EMSettings GetSettings()
        {
            EMSettings values = new EMSettings();

            // There is no filter, because these settings have no level or object, so every row
            // belongs to the one bag.
            DataRow[] rows = GetTable().Select();

            foreach(DataRow row in rows)
            {
                IEMSetting setting = values.SetStringValue((string)row["Name"], (string)row["Value"]);
                setting.DbId = GetRowID(row);
            }

            return values;
        }

        protected override void UpdateDbEntry(DataRow row, IEMSetting entity)
        {
            row["Name"] = entity.Name;
            row["Value"] = entity.Value;
        }

        protected override System.Data.DataTable GetTable()
        {
            return Context.DataSet.EMSetting;
        }
    }
}
