using Cyleno.EMS.ClientAPI;

namespace Cyleno.Psves
{
    /// <summary>
    /// Represents key function.  This function extracts the
    /// key from a <typeparamref name="T"/> object.
    /// </summary>
    /// <typeparam name="T">Server-side type to access through CylenoEnterpriseClientApi</typeparam>
    public interface ISelector<T> where T : class, IContract
    {
        /// <summary>
        /// The key that Match compares a server object against.
        /// </summary>
        object Key { get; }
        bool Match(T obj);
    }
}
