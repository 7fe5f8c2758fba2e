/*
 * Implements save, delete and list over a DataTable that each subclass supplies, with the subclass
 * also mapping entities to rows. Every public operation runs under the context's lock, so
 * repositories sharing one context do not interleave their changes. Save creates a new row or
 * finds the existing one by its ID filter, copies the entity's fields into it, adds it if new, and
 * then stores the row's ID back in the entity.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Cyleno.EMS.Core.Data.Repository
{
    public abstract class RepositoryBase<T> : RepositoryAvailabilityUnit, IRepository<T>
		where T : IDataEntity
	{
		private IDbContext _dbcontext;

        public override Type GetRepositoryObjectsType()
        {
            return typeof(T);
        }

        public RepositoryBase(IDbContext context)
        {
            _dbcontext = context;
        }
        protected IDbContext Context
        {
            get
            {
                return _dbcontext;
            }
        }
        protected int GetRowID(DataRow row)
        {
            // The ID column must hold an int; the cast throws for any other type.
            return (int)row[EntityBase.PREDEFINED_ID_NAME];
        }
		public List<T> GetAll()
		{
            lock (this.Context.Lock)
            {
                return GetAllInternal();
            }
		}
        public void Save(T entity)
        {
            lock (this.Context.Lock)
            {
                DataRow row = null;
                if (entity.IsNew())
                    row = GetTable().NewRow();
                else
                {
                    string selectID = EntityBase.SelectEntity(entity);
                    // FirstOrDefault yields null when no row carries this entity's id.
                    row = GetTable().Select(selectID).FirstOrDefault();
                }
                UpdateDbEntry(row, entity);
                // IsNew is asked again because DbId has not changed yet; only a freshly created
                // row is added to the table.
                if (entity.IsNew())
                    GetTable().Rows.Add(row);
                // A new entity takes the ID of its added row, so IsNew turns false from here on.
                entity.DbId = GetRowID(row);
            }
        }

        public void Delete(T entity)
        {
            lock (this.Context.Lock)
            {
                DataRow row = GetTable().Select(EntityBase.SelectEntity(entity)).FirstOrDefault();
                if (row != null)
                {
                    // DataRow.Delete acts inside the DataTable; if no row matches, the entity is
                    // left as it was.
                    row.Delete();
                    // Resetting to -1 marks the entity as new, so a later Save inserts a fresh
                    // row.
                    entity.DbId = EntityBase.UNBOUND_DBID_VALUE;
                }
            }
        }
        protected DataRow[] Select(string filterExpr)
        {
            return GetTable().Select(filterExpr);
        }
        protected DataRow[] SelectAll()
        {
            return GetTable().Select();
        }
        protected abstract List<T> GetAllInternal();
		protected abstract DataTable GetTable();
		protected abstract void UpdateDbEntry(DataRow row, T entity);
    }
}
