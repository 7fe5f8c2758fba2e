namespace Cyleno.EMS.Core
{
    /// <summary>
    /// Project-local contract, distinct from System.IObservable.
    /// </summary>
    public interface IObservable<T>
    {
        /// <summary> Subscribe event recepient </summary>
        void Register(IObserver<T> anObserver);
        /// <summary> Unsubscribe event recepient </summary>
        void UnRegister(IObserver<T> anObserver);
    }
}
