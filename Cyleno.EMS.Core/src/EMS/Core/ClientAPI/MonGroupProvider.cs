/*
 * Gives the client API access to the monitoring groups held in a shared WorkingState: listing them
 * (all or filtered by an expression), saving an instance's name, reporting effective collector
 * settings, rebalancing, and creating, removing or renaming groups. Every touch of
 * State.MonitoringGroups happens under the state's ReadWriteLock, with a read lock for listing and
 * settings lookup and a write lock for changes. Rebalance, CreateGroup, RemoveGroup and
 * ChangeGroupName persist with State.Save before the write lock is released. GetEffectiveSetting
 * copies both settings lists under the lock and merges them after releasing it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyleno.EMS.ClientAPI;
using Cyleno.EMS.Common.Logging;
using Cyleno.EMS.Common.Utils;
using Cyleno.EMS.Core.Data.Model;

namespace Cyleno.EMS.Core.ClientAPI
{
    internal sealed class MonGroupProvider : ContractProvider<MonGroupDataContract, MonGroupProvider>, IDataProvider, IProviderMeta, IProviderMethods
    {
        #region Private members
        /// <summary>
        /// Tag passed to every NTrace.post call in this class.
        /// </summary>
        public static readonly Tid TID = new Tid(typeof(MonGroupProvider), "MGDP");

        private WorkingState m_state;
        private ClientSessionImpl m_session;

        #endregion

        #region Constructor(s)

        public MonGroupProvider(WorkingState state, ClientSessionImpl session, IProxyFactory proxyFactory)
            : base(proxyFactory)
        {
            // Only the state is required; the session is stored without a null check.
            Assert.ArgumentNotNull(state, "state");
            m_state = state;
            m_session = session;
        }

        #endregion

        #region Properties

        internal WorkingState State
        {
            get { return m_state; }
        }

        #endregion

        #region ClientAPI

        public ManagementClass GetInstance(ManagementClass inst)
        {
            throw new NotSupportedException();
        }

        #endregion

        #region Base class overrides

        /// <summary>
        /// Makes the base class use this same instance as its data provider.
        /// </summary>
        protected override IDataProvider Provider
        {
            get { return this; }
        }

        #endregion

        #region IDataHandler Members

        public ManagementClass CrateInstance(params object[] args)
        {
            throw new NotSupportedException();
        }

        public void DeleteInstance(ManagementClass instance)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Being an iterator, the read lock (60 s timeout) is taken on the first MoveNext and held
        /// while the caller iterates, released when the loop ends or the enumerator is disposed.
        /// </summary>
        public IEnumerable<ManagementClass> Enumerate()
        {
            using (State.ReadWriteLock.AcquireReadLock(60 * 1000))
            {
                foreach (var monGroup in State.MonitoringGroups)
                {
                    yield return new ManagementData<MonGroupDataContract>(monGroup);
                }
            }
        }

        /// <summary>
        /// Nothing here runs until iteration starts, so a malformed filter expression fails on the
        /// first MoveNext rather than at the call.
        /// </summary>
        public IEnumerable<ManagementClass> Enumerate(string filterExprStr)
        {
            var expressionParser = new ExpressionParser(filterExprStr);
            var expressionExecutor = new ExpressionExcecutor(expressionParser.Parse());

            // One record is reused for every group; its ManagedObject is swapped before each
            // Evaluate, and the match is wrapped afresh, so the record's contents never leave the
            // loop.
            var record = new GenericRecord<MonGroupDataContract>();

            using (State.ReadWriteLock.AcquireReadLock(60 * 1000))
            {
                foreach (var monGroup in State.MonitoringGroups)
                {
                    record.ManagedObject = monGroup;
                    if (expressionExecutor.Evaluate(record))
                    {
                        yield return new ManagementData<MonGroupDataContract>(monGroup);
                    }
                }
            }
        }

        /// <summary>
        /// Only the name can change here, and only for a group found by that name; if none is
        /// found, nothing is modified and the instance is returned as given.
        /// </summary>
        public ManagementClass SaveInstance(ManagementClass dataInstance)
        {
            using (m_state.ReadWriteLock.AcquireWriteLock(MIN_TIMEOUT_MS))
            {
                var proxy = MakeProxy(dataInstance);

                // Case-insensitive: saving under the default group's name, e.g. any casing of it,
                // is rejected with ArgumentException.
                if (string.Compare(proxy.Name, State.MonitoringGroups.DefaultMonitoringGroup.Name, true) == 0)
                {
                    throw new ArgumentException();
                }

                var monGroup = State.MonitoringGroups.FindMonitoringGroup(proxy.Name);

                if (monGroup != null)
                {
                    // Guards against a second group with the same name in another casing before
                    // the name is written.
                    foreach (var mg in State.MonitoringGroups)
                    {
                        if (!ReferenceEquals(mg, monGroup) && string.Compare(mg.Name, proxy.Name, true) == 0)
                        {
                            ThrowHelper.ThrowClApiMonGroupAlreadyExists(proxy.Name);
                        }
                    }

                    monGroup.Name = proxy.Name;
                }
                return dataInstance;
            }
        }

        /// <summary>
        /// Unlike the other lookups, this uses a case-sensitive culture comparison, and
        /// SingleOrDefault throws if more than one group matches.
        /// </summary>
        private MonitoringGroup Bind(ManagementClass mg)
        {
            var proxy = MakeProxy(mg);
            return State.MonitoringGroups.Where(m => (string.Compare(m.Name, proxy.Name) == 0)).SingleOrDefault();
        }

        #endregion

        #region Methods

        [ProviderMethod(Static = true, MethodName = "GetEffectiveSetting")]
        public ManagementData<ObjectSettingDataContract>[] GetEffectiveSetting(
            [ProviderMethodParameter("monGroupName")] string monGroupName)
        {
            NTrace.post(Tid.TidValues.Trace, TID, "GetEffectiveSetting enter. " + monGroupName);

            IEnumerable<CSWrapper> managerSettings, monGroupSettings;
            using (m_state.ReadWriteLock.AcquireReadLock(MIN_TIMEOUT_MS))
            {
                MonitoringGroupCollection monGroups = m_state.MonitoringGroups;
                // Group lookup is case-insensitive ordinal; a missing group is reported through
                // ThrowHelper.
                var monGroup = monGroups.Where(c => string.Equals(c.Name, monGroupName, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();

                if (monGroup == null)
                {
                    ThrowHelper.ThrowClApiMonGroupInstanceNotFound(monGroupName);
                }

                var managerSettingsLevel = SettingsLevelNames.GetName(SettingsLevel.EnterpriseManager);
                var monGroupSettingsLevel = SettingsLevelNames.GetName(SettingsLevel.MonitoringGroup);

                // ToList forces both projections while the read lock is held, so the merge below
                // works on copies rather than on live collections.
                managerSettings = m_state.CollectorSettings.Select(s => new CSWrapper(s, managerSettingsLevel, string.Empty)).ToList();
                monGroupSettings = monGroup.CollectorSettings.Select(s => new CSWrapper(s, monGroupSettingsLevel, monGroup.Name)).ToList();
            }

            // Settings are joined by Name; for a pair, the group's wrapper wins only when its
            // setting is marked Overriden. Example: manager and group both have "A"; with
            // Overriden true the result carries the group's Level and its name as Owner, otherwise
            // the manager's Level and an empty Owner.
            var wrappers = MultiJoin.DropdownJoin<CSWrapper, string>(
                (x, y) => { return y.CollectorSetting.Overriden ? y : x; },
                x => x.CollectorSetting.Name,
                CSWrapper.Comparer,
                managerSettings, monGroupSettings);

            // The array is sized by Count and then filled in the same enumeration order, one
            // ManagementData per merged wrapper.
            var result = new ManagementData<ObjectSettingDataContract>[wrappers.Count()];
            int index = 0;
            foreach (var w in wrappers)
            {
               var mData = new ManagementData<ObjectSettingDataContract>(w.CollectorSetting);
               // Owner and Level are added as extra properties so the caller can tell which level
               // each effective value came from.
               mData["Owner"] = w.Owner;
               mData["Level"] = w.Level;
               
               result[index++] = mData;
            }

            NTrace.post(Tid.TidValues.Trace, TID, "GetEffectiveSetting leave.");

            return result;
        }

        [ProviderMethod(Static = true, MethodName = "Rebalance")]
        public void Rebalance(
            [ProviderMethodParameter("groupNamesArray")] string[] monGroups)
        {
            // The array must be non-empty; individual names that match no group are only traced
            // and skipped, not treated as errors.
            Assert.ArgumentNotNullOrEmpty(monGroups, "groupNamesArray");

            NTrace.post(Tid.TidValues.Trace, TID, "Rebalance enter, Args: groupNamesArray[" + String.Join(",", monGroups) + "]");

            using (m_state.ReadWriteLock.AcquireWriteLock(MIN_TIMEOUT_MS))
            {
                for (int i = 0; i < monGroups.Length; i++)
                {
                    // Names are matched case-insensitively against each group, one lookup per
                    // requested name.
                    var monGroup = State.MonitoringGroups.FirstOrDefault(mg => mg.Name.Equals(monGroups[i], StringComparison.OrdinalIgnoreCase));

                    if (monGroup != null)
                    {
                        NTrace.post(Tid.TidValues.Verbose, TID, () => "Invoke Rebalance for " + monGroup.Name);
                        monGroup.Rebalance();
                    }
                    else
                    {
                        NTrace.post(Tid.TidValues.Trace, TID, "Monitoring group not found. Name: " + monGroups[i]);
                    }
                }

                // Saved once after all requested groups are processed, even when none of them
                // matched.
                State.Save();
            }

            NTrace.post(Tid.TidValues.Trace, TID, "Rebalance leave.");
        }

        /// <summary>
        /// Exposed to clients as "RebalanceAll" although the C# overload is named Rebalance; it
        /// rebalances through the state rather than group by group.
        /// </summary>
        [ProviderMethod(Static = true, MethodName = "RebalanceAll")]
        public void Rebalance()
        {
            NTrace.post(Tid.TidValues.Trace, TID, "RebalanceAll enter.");
            using (m_state.ReadWriteLock.AcquireWriteLock(MIN_TIMEOUT_MS))
            {
                m_state.RebalanceAll();
                m_state.Save();
            }
            NTrace.post(Tid.TidValues.Trace, TID, "RebalanceAll leave.");
        }

        [ProviderMethod(Static = true, MethodName = "CreateGroup")]
        public void CreateGroup([ProviderMethodParameter("groupName")] string groupName)
        {
            Assert.ArgumentNotNullOrEmpty(groupName, "groupName");

            NTrace.post(Tid.TidValues.Trace, TID, "CreateGroup enter, Args: groupName[" + groupName + "]");

            using (m_state.ReadWriteLock.AcquireWriteLock(MIN_TIMEOUT_MS))
            {
                // Duplicate check is case-insensitive, so "web" is refused when "Web" exists; the
                // name is stored exactly as given, without trimming.
                var ifContains = State.MonitoringGroups.Where(mg => string.Equals(mg.Name, groupName, StringComparison.OrdinalIgnoreCase)).Count() > 0;

                if (!ifContains)
                {
                    State.MonitoringGroups.Add(new MonitoringGroup(groupName));
                    State.Save();

                    NTrace.post(Tid.TidValues.Trace, TID, "CreateGroup leave.");
                }
                else
                {
                    ThrowHelper.ThrowClApiMonGroupAlreadyExists(groupName);
                }
            }
        }

        [ProviderMethod(Static = true, MethodName = "RemoveGroup")]
        public void RemoveGroup([ProviderMethodParameter("groupName")] string groupName)
        {
            Assert.ArgumentNotNullOrEmpty(groupName, "groupName");

            NTrace.post(Tid.TidValues.Trace, TID, "RemoveGroup enter, Args: groupName[" + groupName + "]");

            using (m_state.ReadWriteLock.AcquireWriteLock(MIN_TIMEOUT_MS))
            {
                var mg = State.MonitoringGroups.FindMonitoringGroup(groupName);

                if (mg == null)
                {
                    ThrowHelper.ThrowClApiMonGroupInstanceNotFound(groupName);
                }
                // A group can be removed only when empty: no collectors, no topology elements, and
                // no target whose MonitoringGroup equals it; otherwise InvalidOperationException
                // is thrown and nothing changes.
                if (mg.Collectors.Count > 0 ||
                    mg.TopologyElements.Count > 0 ||
                    State.Targets.Where(t => t.MonitoringGroup.Equals(mg)).Count() > 0)
                {
                    throw new InvalidOperationException(Resources.ClApiMonGroupCannotRemoveNonEmptyGroup);
                }

                State.MonitoringGroups.Remove(mg);

                State.Save();

                NTrace.post(Tid.TidValues.Trace, TID, "RemoveGroup leave.");
            }
        }

        [ProviderMethod(Static = true, MethodName = "ChangeGroupName")]
        public void ChangeGroupName(
            [ProviderMethodParameter("groupName")] string groupName,
            [ProviderMethodParameter("newGroupName")] string newGroupName)
        {
            Assert.ArgumentNotNullOrEmpty(groupName, "groupName");
            Assert.ArgumentNotNullOrEmpty(newGroupName, "newGroupName");

            NTrace.post(Tid.TidValues.Trace, TID, "ChangeGroupName enter, Args: groupName[" + groupName + "], newGroupName["+newGroupName+"]");

            // The trimmed name is what gets checked for conflicts and stored, so " Web " is saved
            // as "Web".
            newGroupName = newGroupName.Trim();

            using (m_state.ReadWriteLock.AcquireWriteLock(MIN_TIMEOUT_MS))
            {
                var mg = State.MonitoringGroups.FindMonitoringGroup(groupName);

                if (mg == null)
                {
                    ThrowHelper.ThrowClApiMonGroupInstanceNotFound(groupName);
                }

                // Rejects a new name already used by any group, checked before the rename so the
                // collection never holds two groups found under one name.
                if (State.MonitoringGroups.FindMonitoringGroup(newGroupName) != null)
                {
                    ThrowHelper.ThrowClApiMonGroupAlreadyExists(newGroupName);
                }

                mg.Name = newGroupName;

                State.Save();

                NTrace.post(Tid.TidValues.Trace, TID, "ChangeGroupName leave.");
            }
        }

        #endregion
    }

}
