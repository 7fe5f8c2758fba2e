/*
 * Dispatches changes of EMSettings entries to subscribers. The constructor registers with the
 * settings, and AddHandler stores a Handler under a setting name and returns it as an IDisposable
 * subscription. Notify calls every handler stored under the changed setting's Name synchronously
 * on the caller's thread. Disposing a subscription removes it through RemoveSubscriber; disposing
 * the observer unregisters it and drops all subscriptions at once.
 */
using System;
using Cyleno.EMS.Common.Utils;
using Cyleno.EMS.Core.Data.Model;

namespace Cyleno.EMS.Core
{
    using Cyleno.EMS.Core.Helpers;
    using Cyleno.EMS.Common.Logging;
    
    public sealed class ConfigObserver: IObserver<IEMSetting>, IDisposable
    {
        EMSettings m_settings;
        /// <summary>
        /// A multi-map, so several handlers may listen to the same setting name.
        /// </summary>
        MultiDictionary<string, IHandler> m_handlerList = new MultiDictionary<string,IHandler>();

        public ConfigObserver(EMSettings settings)
        {
            Assert.ArgumentNotNull(settings, "settings");
            m_settings = settings;
            m_settings.Register(this);
        }

        public IDisposable AddHandler(string configItemName, Action<IEMSetting, object> handler, object state = null)
        {
            // Delegates to the generic overload with T = object, so the state comes back typed as
            // object.
            return AddHandler<object>(configItemName, handler, state);
        }

        public IDisposable AddHandler<T>(string configItemName, Action<IEMSetting, T> handler, T state)
            where T : class
        {
            if (string.IsNullOrEmpty(configItemName))
            {
                throw new System.ArgumentException("configItemName");
            }
            if (handler == null)
            {
                throw new System.ArgumentException("handler");
            }
            // The handler keeps a back reference to this observer so that its Dispose can remove
            // it from m_handlerList.
            Handler<T> newHandler = new Handler<T>(this, configItemName, handler, state);
            m_handlerList.Add(configItemName, newHandler);
            return newHandler;
        }

        public void Notify(IEMSetting subject)
        {
            IHandler[] handlers;
            if (m_handlerList.TryGetValue(subject.Name, out handlers))
            for (int i = 0; i < handlers.Length; ++i)
            {
                // A handler that throws ends the loop, and the exception reaches Notify's caller;
                // names with no handlers are ignored.
                handlers[i].Invoke(subject);
            }
        }

        bool RemoveSubscriber<T>(string configItemName, Handler<T> handler)
            where T: class
        {
            // Read into a local because Dispose sets m_handlerList to null; after that, disposing
            // a subscription just returns false.
            var handlerList = m_handlerList;
            return handlerList != null && handlerList.Delete(configItemName, handler);
        }

        #region IDisposable Members

        public void Dispose()
        {
            try
            {
                if (m_settings != null)
                {
                    m_settings.UnRegister(this);
                }
                m_settings = null;
                if (m_handlerList != null)
                {
                    m_handlerList.Clear();
                }
                m_handlerList = null;
            }
            catch (Exception exc)
            {
                // Errors during teardown are logged, not rethrown.
                NTrace.Error(GetType().FullName, exc.ToString());
            }
        }

        #endregion

        interface IHandler : IDisposable
        {
            void Invoke(IEMSetting subject);
        }

        sealed class Handler<T> : IHandler
            where T: class
        {
            public string               Key;
            public Action<IEMSetting,T> Action;
            public T                    StateArg;
            public ConfigObserver       Observer;

            public Handler(ConfigObserver observer, string key, Action<IEMSetting, T> action, T stateArg)
            {
                Key = key;
                Action = action;
                StateArg = stateArg;
                Observer = observer;
            }

            #region IHandler Members

            public void Invoke(IEMSetting subject)
            {
                // Read once into a local; after Dispose, Action is null and the call is skipped.
                var action = Action;
                if (action != null)
                {
                    action(subject, StateArg);
                }
            }

            #endregion

            #region IDisposable Members

            public void Dispose()
            {
                string key = Key;
                var observer = Observer;
                // Fields are cleared before removal, so a later Invoke does nothing and a second
                // Dispose finds no observer and stops.
                Key = null;
                Action = null;
                StateArg = null;
                Observer = null;
                if (observer != null)
                {
                    observer.RemoveSubscriber(key, this);
                }
            }

            #endregion
        }
    }
}
