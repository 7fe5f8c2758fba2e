namespace Cyleno.EMS.Core
{
    /// <summary>
    /// Project-local contract, distinct from System.IObserver.
    /// </summary>
    public interface IObserver<T>
    {
        /// <summary> Event callback </summary>
        void Notify(T subject);
    }
}
