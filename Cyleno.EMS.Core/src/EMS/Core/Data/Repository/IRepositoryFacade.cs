namespace Cyleno.EMS.Core.Data.Repository
{
    /// <summary>Defines a data access repository.</summary>
    /// <remarks>
    /// Repository provides access to the retrieving and storing in database entities.<br />
    /// Allows to do deferred changes by ConfigExpression.<br />
    /// No need in AcceptChanges and RejectChanges.<br />
    /// For ORM saving and loading.
    /// </remarks>
    public interface IRepositoryFacade
    {
        /// <summary>
        /// Returns all entities of the specified type.
        /// </summary>
        /// <typeparam name="T">Type of entity.</typeparam>
        /// <returns></returns>
        System.Collections.Generic.IEnumerable<T> GetAll<T>();

        /// <summary>
        /// Save changes to the database.
        /// </summary>
        /// <param name="entity"></param>
        void Save(object entity);

        /// <summary>Marks an entity for deletion from the database.</summary>
        /// <param name="entity">The entity to delete.</param>
        void Delete(object entity);
    }
}
