/*
 * Stores the host, port and credentials used to reach each target, keeping the password encrypted
 * in the table. Reading decrypts the password through Security.Decrypt and rebuilds a
 * ConnectionSettings with no proxy. Writing takes the target ID from the entity and encrypts a
 * copy of the password string.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Cyleno.EMS.Common.Utils;
using Cyleno.EMS.Core.Data.Model;

namespace Cyleno.EMS.Core.Data.Repository
{
    public class ConnectionSettingsRepository : RepositoryBase<ConnectionSettings>
    {
        public ConnectionSettingsRepository(IDbContext context)
            : base(context)
        {
        }

        protected override System.Data.DataTable GetTable()
        {
            return Context.DataSet.ConnectionSetting;
        }

        protected override List<ConnectionSettings> GetAllInternal()
        {
            DataRow[] rows = SelectAll();
            var list = new List<ConnectionSettings>(rows.Length);
            for(int i = 0; i < rows.Length; ++ i)
            {
                var setting = Convert(rows[i]);
                // The row ID is attached after conversion so that an update writes to the same
                // row.
                setting.DbId = GetRowID(rows[i]);
                list.Add(setting);
            }
            return list;
        }

        public ConnectionSettings GetByTargetId(int targetId)
        {
            var filter = String.Format("Target_ID = '{0}'", targetId);
            DataRow[] rows = Select(filter);
            // If several rows share the target, only the first is used; if there are none, the
            // call throws ArgumentException.
            var row = rows.FirstOrDefault();
            if (row == null)
            {
                throw new ArgumentException("targetId");
            }
            var setting = Convert(row);
            setting.DbId = GetRowID(row);
            return setting;
        }

        private ConnectionSettings Convert(System.Data.DataRow connectionSettingsRow)
        {
            string host = (string)connectionSettingsRow["Host"];
            Int32 port = (Int32)connectionSettingsRow["Port"];
           
            string username = (string)connectionSettingsRow["User"];
            // The column holds ciphertext, which Security.Decrypt turns back into the plain
            // password before the credential is built.
            string password = Security.Decrypt((string)connectionSettingsRow["Password"]);

            // The proxy is not kept in the table, so every loaded setting has a null WebProxyInfo.
            return new ConnectionSettings(host, port, (WebProxyInfo)null, Credential.Create(username, password));
        }

        protected override void UpdateDbEntry(DataRow row, ConnectionSettings entity)
        {
            row["Target_ID"] = entity.GetTargetId();
            row["Host"] = entity.Host;
            row["Port"] = entity.Port;
            row["User"] = entity.Credential.Username;
            // Encrypting here pairs with the Decrypt in Convert, so a saved password comes back
            // unchanged on the next load.
            row["Password"] = Security.Encrypt(entity.Credential.GetPasswordStringCopy());
        }
    }
}
