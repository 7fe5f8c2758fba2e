/*
 * Routes health alerts to policies chosen by object type, periodically fires each stored object's
 * current event again, and drops objects that no longer exist. GenerateAlert builds an alert, lets
 * the caller fill in its arguments and hands it to ReportAlert, which picks the policy by the
 * alert's target type. On each heartbeat, PropagateHealthState walks every policy's stored objects
 * behind an overlap barrier. Repeat timeouts can be changed at run time through configuration
 * handlers registered in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyleno.EMS.Common.Logging;
using Cyleno.EMS.Common.Threading;
using Cyleno.EMS.Common.Utils;
using Cyleno.EMS.Core.Data.Model;
using Cyleno.EMS.Core.Licensing;

namespace Cyleno.EMS.Core.HealthManagement
{
    public sealed class HealthReporter : IHealthReporter, IQuartzSubscriber
    {
        public HealthReporter(ILicenseDispatcher licenseDispatcher, IQueryableSet queryableSet, ConfigObserver configObserver, params PolicyInstance[] polisyList)
        {
            Assert.ArgumentNotNull(queryableSet, "queryableSet");
            Assert.ArgumentNotNull(configObserver, "configObserver");
            Assert.ArgumentNotNull(licenseDispatcher, "licenseDispatcher");

            m_queryableSet = queryableSet;
            m_configObserver = configObserver;
            m_licenseDispatcher = licenseDispatcher;

            // Policies are keyed by the object type they handle, so two policies for the same type
            // make Dictionary.Add throw ArgumentException. Only policies with a configuration
            // option name get a handler; the license policies return null and keep their
            // constructor timeout.
            foreach (var policyObj in polisyList)
            {
                m_policyBank.Add(policyObj.PolicyObjectType, policyObj);

                if (policyObj.RepeatTimeoutOptionName != null)
                {
                    m_configObserver.AddHandler<PolicyInstance>(
                        policyObj.RepeatTimeoutOptionName, ChangeRepeatTimeuot, policyObj);
                }
            }
        }

        public void GenerateAlert<T>(string ObjectName, Action<T> InitProc = null)
            where T : Alert, new()
        {
            var obj = Alert.MakeAlert<T>(ObjectName);
            if (InitProc != null)
            {
                InitProc(obj);
            }

            ReportAlert(obj);
        }

        internal void ReportAlert(Alert alert)
        {
            // The reporter is attached before processing so that alerts can read ActualLicense
            // when their event fires.
            alert.Reporter = this;

            PolicyInstance policy;
            if (m_policyBank.TryGetValue(alert.TargetObjectType, out policy))
            {
                policy.ProcessAlert(alert);
            }
            else
            {
                throw new InvalidOperationException("No policy for alert " + alert.ToString());
            }
        }

        internal License ActualLicense
        {
            get
            {
                return m_licenseDispatcher.ActualLicense;
            }
        }

        public void QuartzHeartbeat(long tick)
        {
            // When RunProtect returns false, the heartbeat only writes an overlap trace.
            if (!m_barrier.RunProtect(PropagateHealthState))
            {
                NTrace.post(2, TID, "QuartzHeartbeat overlap.");
            }
        }

        #region implementation
        public static readonly Tid TID = new Tid(typeof(HealthReporter), "HRSRV");

        private IQueryableSet m_queryableSet;
        private ConfigObserver m_configObserver;
        private ILicenseDispatcher m_licenseDispatcher;

        private OverlapBarrier m_barrier = new OverlapBarrier();
        private Dictionary<Type, PolicyInstance> m_policyBank = new Dictionary<Type, PolicyInstance>();

        void ChangeRepeatTimeuot(Data.Model.IEMSetting setting, PolicyInstance policy)
        {
            try
            {
                // The setting value is unboxed to int and passed through the policy's range check.
                // If either step throws, the error is traced and the policy keeps its previous
                // timeout.
                policy.RepeatUnhealthyTimeoutMin = (int)setting.Value;
                NTrace.post(4, TID,
                    () => $"ChangeRepeatTimeuot, PolicyObjectType: {policy.PolicyObjectType.FullName}, new value {policy.RepeatUnhealthyTimeoutMin}");
            }
            catch(Exception ex)
            {
                NTrace.post(1, TID, $"Failed to change repeat timeout for {policy}. Error: {ex}");
            }
        }

        void PropagateHealthState()
        {
            try
            {
                var timeNow = DateTime.UtcNow;
                var objectToRemove = new List<ObjectHealthState>();

                foreach (var policy in m_policyBank.Values)
                {
                    foreach (ObjectHealthState objState in policy.GetStoredObjects())
                    {
                        //CheckAlive
                        if (!objState.CheckAlive(m_queryableSet))
                        {
                            //Объект мертв, дальнейшие действия с ним не требуются
                            objectToRemove.Add(objState);
                            continue;
                        }

                        TimeSpan timeout = TimeSpan.FromMinutes(policy.RepeatUnhealthyTimeoutMin);

                        // This fires once the time since the last state change or repeat reaches
                        // the timeout. For example, with a 5 minute timeout and a change 7 minutes
                        // ago, 5 - 7 = -2 minutes, which is at most zero, so the current alert's
                        // event fires again. ObjectHealthState.FireEvent then resets the
                        // timestamp, so the event repeats roughly once per timeout, for healthy
                        // states as well.
                        if (timeout.Subtract(timeNow.Subtract(objState.LastStateChangedUtc)) <= TimeSpan.Zero)
                        {
                            objState.FireEvent();
                        }
                    }

                    //Удалить мертвые объекты которые нас больше не интересуют
                    policy.RemoveObjectHealthState(objectToRemove.ToArray());
                    // Dead objects are removed after each policy's loop, and the list is cleared
                    // because it is reused for the next policy.
                    objectToRemove.Clear();
                }
            }
            catch(Exception ex)
            {
                // Any exception ends the whole pass for this heartbeat and is only traced, so the
                // remaining policies are not visited until the next tick.
                NTrace.post(1, TID, ex.ToString());
            }
        }
        #endregion implementation
    }
}
