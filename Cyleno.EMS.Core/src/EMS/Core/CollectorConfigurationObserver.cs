/*
 * Routes change notifications from one or more CollectorSettings to per-setting callbacks. The
 * constructor registers this observer with every given settings object, and AddHandler binds one
 * action to a setting name. Notify looks up the changed setting's Name and passes the matching
 * action to ThreadPoolHelper.QueueUserWorkItem instead of running it inline. Dispose unregisters
 * from all settings and drops every handler.
 */
using System;
using System.Linq;
using Cyleno.EMS.Common.Logging;
using Cyleno.EMS.Common.Utils;
using Cyleno.EMS.Core.Data.Model;
using Cyleno.EMS.Core.Helpers;

namespace Cyleno.EMS.Core
{
    public sealed class CollectorConfigurationObserver : IObserver<ICollectorSetting>, IDisposable
    {
        /// <summary>
        /// Kept so Dispose can unregister from the same objects the constructor registered with; it
        /// is null after Dispose.
        /// </summary>
        CollectorSettings[] m_settings;
        System.Collections.Generic.Dictionary<string, Action<ICollectorSetting>> m_handlerList = new System.Collections.Generic.Dictionary<string, Action<ICollectorSetting>>();

        public CollectorConfigurationObserver(params CollectorSettings[] settings)
        {
            Assert.ArgumentNotNull(settings, "settings");
            m_settings = settings;
            // An empty argument list is accepted and registers with nothing.
            m_settings.ToList().ForEach(m => m.Register(this));
        }

        public void AddHandler(string configItemName, Action<ICollectorSetting> handler)
        {
            // Dictionary.Add throws ArgumentException for a name already present, so call
            // RemoveHandler first to replace a handler.
            m_handlerList.Add(configItemName, handler);
        }

        public bool RemoveHandler(string configItemName)
        {
            Action<ICollectorSetting> handler;
            if (m_handlerList.TryGetValue(configItemName, out handler))
            {
                m_handlerList.Remove(configItemName);
                return true;
            }
            return false;
        }

        public void Notify(ICollectorSetting subject)
        {
            Action<ICollectorSetting> handler;
            // Names with no handler are ignored.
            if (m_handlerList.TryGetValue(subject.Name, out handler))
            {
                ThreadPoolHelper.QueueUserWorkItem(handler, subject);
            }
        }

        #region IDisposable Members

        public void Dispose()
        {
            try
            {
                if (m_settings != null)
                    m_settings.ToList().ForEach(m => m.UnRegister(this));

                m_settings = null;
                if (m_handlerList != null)
                {
                    m_handlerList.Clear();
                }
                m_handlerList = null;
            }
            catch (Exception exc)
            {
                // Failures while unregistering are logged, not rethrown.
                NTrace.Error(GetType().FullName, exc.ToString());
            }
        }

        #endregion
    }
}
