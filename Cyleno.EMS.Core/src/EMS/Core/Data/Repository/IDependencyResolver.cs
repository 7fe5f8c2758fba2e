namespace Cyleno.EMS.Core.Data.Repository
{
    /// <summary>
    /// Resolves dependencies into an object that is constructing.
    /// This is a service locator based on the repository factory.
    /// </summary>
    /// <typeparam name="T">Type of numerated object.</typeparam>
    internal interface IDependencyResolver<T>
    {
        /// <summary>
        /// Resolves dependency and returns numerated object.
        /// </summary>
        /// <param name="dbid">The identifier of the object.</param>
        /// <returns></returns>
        T Resolve(int dbid);
    }
}
