/*
 * Broadcasts each State snapshot to every subscribed observer, synchronously, in subscription
 * order, on the calling thread. Subscribe adds an observer once and returns a token whose Dispose
 * removes it from the shared list.
 */
using System;
using System.Collections.Generic;

namespace zenleVan
{
    public class StateTracker : IObservable<State>
    {
        private List<IObserver<State>> _Observers;
        
        public StateTracker()
        {
            _Observers = new List<IObserver<State>>();
        }

        /// <summary>
        /// Subscribing the same observer twice returns a second token; disposing either one removes
        /// the observer.
        /// </summary>
        public IDisposable Subscribe(IObserver<State> observer)
        {
            if (!_Observers.Contains(observer))
                _Observers.Add(observer);
            return new Unsubscriber(_Observers, observer);
        }

        public void TrackState(State loc)
        {
            // A snapshot of the list is enumerated, so an observer may unsubscribe during
            // OnNext without disturbing the enumeration.
            foreach (var observer in _Observers.ToArray())
                observer.OnNext(loc);
        }

        private class Unsubscriber : IDisposable
        {
            private List<IObserver<State>> _observers;
            private IObserver<State> _observer;

            public Unsubscriber(List<IObserver<State>> observers, IObserver<State> observer)
            {
                this._observers = observers;
                this._observer = observer;
            }

            /// <summary>
            /// Clearing both fields makes any later Dispose on this token a no-op.
            /// </summary>
            public void Dispose()
            {
                if (_observer != null)
                {
                    _observers.Remove(_observer);
                    _observer = null;
                    _observers = null;
                }
            }
        }
    }
}
