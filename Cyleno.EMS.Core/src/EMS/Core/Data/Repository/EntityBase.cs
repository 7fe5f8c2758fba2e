/*
 * Gives every entity a database id that stays at -1 until it is bound to a row, and builds the row
 * filter used to find it.
 */
namespace Cyleno.EMS.Core.Data.Repository
{
    /// <summary>
	/// Класс-помощник для реализации интерфейса <see cref="IDataEntity"/>
	/// </summary>		
	public abstract class EntityBase : IDataEntity
    {
        public const string PREDEFINED_ID_NAME = "ID";
        public const int UNBOUND_DBID_VALUE = -1;

        private int _dbid = UNBOUND_DBID_VALUE;

        public static string SelectEntity(IDataEntity entiry)
        {
            // For an id of 5 this yields "ID = 5", a DataTable.Select filter on the ID column.
            return PREDEFINED_ID_NAME + " = " + entiry.DbId.ToString();
        }
        public int DbId
        {
            get { return _dbid; }
            set { _dbid = value; }
        }
        public bool IsNew()
        {
            return this.DbId == UNBOUND_DBID_VALUE;
        }
    }
}
