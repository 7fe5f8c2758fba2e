namespace Cyleno.EMS.Core.Data.Repository
{
    /// <summary>Defines typed repository (for <see cref="IDataEntity"/> types only).</summary>
    /// <typeparam name="T">The type that implements <see cref="IDataEntity"/></typeparam>
    public interface IRepository<T> where T : IDataEntity
    {
        /// <summary>Gets all entities of the client.</summary>
        /// <remarks>Order is not specified.</remarks>
        /// <returns>List of entities.</returns>
        System.Collections.Generic.List<T> GetAll();

        /// <summary>Stores an entity.</summary>
        /// <remarks>Analog of UPDATE in SQL.</remarks>
        /// <param name="entity">The entity to save.</param>
        void Save(T entity);

        /// <summary>Removes an entity.</summary>
        /// <remarks>Analog of DELETE in SQL.</remarks>
        /// <param name="entity">The entity to delete.</param>
        void Delete(T entity);
    }
}
