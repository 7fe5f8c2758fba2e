namespace Cyleno.EMS.Core.Data.Repository
{
    /// <summary>
    /// Repository context interface.<br/>
    /// Allows to save and load dataset to or from database with internal locks.<br/>
    /// </summary>
    public interface IDbContext
    {
        /// <summary>
        /// Access to it should be synchronized on Lock.
        /// </summary>
        Database.EMDataSet DataSet { get; }

        /// <summary>
        /// Creates turn of action persistency.
        /// </summary>
        /// <returns></returns>
        ConfigExpression Configure();

        /// <summary>
        /// Applies actions to dataset.
        /// </summary>
        /// <remarks>Throws an exception if there are table constraints errors.</remarks>
        void AcceptChanges();

        /// <summary>
        /// Rejects changes in dataset.
        /// </summary>
        void RejectChanges();

        /// <summary>Save dataset to database.</summary>
        void Save();

        /// <summary>Load dataset from database.</summary>
        void Load();

        /// <summary>Returns an object for thread synchronization on access to the dataset.</summary>
        object Lock { get; }
    }
}
