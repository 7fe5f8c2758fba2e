/*
 * Stores a single SCOM gateway setting in the context's ScomGateway table, treating the first row
 * as the only gateway. GetGateway reads that row into an entity, decrypting the password, or
 * returns an empty gateway when the table has no rows. SetGateway overwrites that row's fields or
 * inserts a row through Save. Passwords are encrypted with Security before they are written to the
 * row.
 */
using System;
using System.Collections.Generic;
using Cyleno.EMS.Core.Data.Model;
using Cyleno.EMS.Common.Utils;
using System.Data;
using System.Linq;

namespace Cyleno.EMS.Core.Data.Repository
{
    public class ScomGatewayRepository: RepositoryBase<ScomGateway>
    {
        public ScomGatewayRepository(IDbContext context):
            base(context)
        {
        }

        protected override DataTable GetTable()
        {
            return Context.DataSet.ScomGateway;
        }
        private ScomGateway Convert(DataRow row)
        {
            bool enabled = (bool)row["Enabled"];
            string host = (string)row["Host"];
            string user = (string)row["User"];
            string password = Security.Decrypt((string)row["Password"]);
            return new ScomGateway(enabled, host, user, password);
        }
        protected override void UpdateDbEntry(DataRow row, ScomGateway entity)
        {
            row["Enabled"] = entity.Enabled;
            row["Host"] = entity.Host;
            row["User"] = entity.User;
            row["Password"] = Security.Encrypt(entity.Password);
        }
        protected override List<ScomGateway> GetAllInternal()
        {
            // Listing is not offered here; GetAll on this repository always throws.
            throw new NotSupportedException();
        }
        public ScomGateway GetGateway()
        {
            DataRow[] rows = GetTable().Select();
            DataRow row = rows.FirstOrDefault();
            if (row == null)
                return new ScomGateway();
            // The built entity keeps DbId -1, because Convert does not copy the row's ID.
            return Convert(row);
        }
        public void SetGateway(ScomGateway entity)
        {
            DataRow[] rows = GetTable().Select();
            DataRow row = rows.FirstOrDefault();
            // With no row yet, Save inserts one and gives the entity its new ID.
            if (row == null)
                Save(entity);
            else
                UpdateDbEntry(row, entity);
        }
	}
}
