/*
 * Exposes the topology elements of every monitored target to the client API: enumerating them
 * (optionally through a parsed filter expression), looking one up, and running provider methods
 * that balance, unbalance, regroup or store SSH credentials for them. Each element is addressed by
 * a pair of target id and element id, where the target id is matched against the target's
 * connection host. Reads take the shared read lock of the working state and changes take its write
 * lock, then persist through State.Save. The SSH setter with validation first tests the connection
 * through the session's target provider, then hands off to the plain setter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyleno.EMS.ClientAPI;
using Cyleno.EMS.Common.Logging;
using Cyleno.EMS.Common.Utils;
using Cyleno.EMS.Core.Data.Model;
using Cyleno.EMS.Core.ClientAPI;
using SchemaV1 = Cyleno.EMS.Core.Data.Model.SchemaV1;

namespace Cyleno.EMS.Core.ClientAPI
{
    /// <summary>
    /// Client API provider for topology element contracts; the base class builds the contract
    /// proxies used by MakeProxy and the lock timeout MIN_TIMEOUT_MS.
    /// </summary>
    internal class TopologyDataProvider :
        Cyleno.EMS.Core.ClientAPI.ContractProvider<Cyleno.EMS.ClientAPI.TopologyElementDataContract, TopologyDataProvider>,
        Cyleno.EMS.ClientAPI.IDataProvider, Cyleno.EMS.ClientAPI.IProviderMeta, Cyleno.EMS.ClientAPI.IProviderMethods
    {
        /// <summary>
        /// Tid.
        /// </summary>
        public static readonly Cyleno.EMS.Common.Logging.Tid TID = new Cyleno.EMS.Common.Logging.Tid(typeof(TopologyDataProvider), "TDP");

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="state"><see cref="WorkingState"/>.</param>
        /// <param name="proxyFactory"><see cref="IProxyFactory"/>.</param>
        public TopologyDataProvider(WorkingState state, ClientSessionImpl session, Cyleno.EMS.ClientAPI.IProxyFactory proxyFactory)
            : base(proxyFactory)
        {
            // Only the state is checked; session may be null, but then SetHostSshSettingsEx with
            // validate set fails when it asks the session for the target provider.
            Cyleno.EMS.Common.Utils.Assert.ArgumentNotNull(state, "state");
            
            m_state = state;
            m_session = session;
        }

        /// <summary>
        /// State.
        /// </summary>
        internal WorkingState State
        {
            get { return m_state; }
        }

        /// <summary>
        /// Shared working state holding the targets, monitoring groups and the read/write lock that
        /// every method here goes through.
        /// </summary>
        WorkingState m_state;
        /// <summary>
        /// Session used only to reach the TargetDataProvider for SSH connection tests.
        /// </summary>
        ClientSessionImpl m_session;

        // internal overrides.

        protected override IDataProvider Provider
        {
            // The provider hands itself to the base class as the data provider.
            get { return this; }
        }

        /// <summary>
        /// GetInstance.
        /// </summary>
        /// <param name="inst">Instance.</param>
        public Cyleno.EMS.ClientAPI.ManagementClass GetInstance(Cyleno.EMS.ClientAPI.ManagementClass inst)
        {
            // Looks up the target by the contract's target id, then scans all non-container
            // elements of that target linearly.
            TopologyElementDataContract e = MakeProxy(inst);
            Target target = State.Targets.GetTarget(e.TargetId);
            foreach (TopologyElement te in target.Topology.GetTopologyElements(TopologyFilter.Builtin.EnumerateAllExceptContainer))
            {
                // String.Compare without options is a culture-sensitive, case-sensitive
                // comparison; a result of zero means the ids are equal.
                if (String.Compare(te.ID, e.ElementId) == 0)
                    return new Cyleno.EMS.ClientAPI.ManagementData<TopologyElementDataContract>(te);
            }
            // No element with that id in the target: null is returned rather than an exception.
            return null;
        }

        /// <summary>
        /// SaveInstance.
        /// </summary>
        /// <param name="dataInstance">Object.</param>
        public Cyleno.EMS.ClientAPI.ManagementClass SaveInstance(
            Cyleno.EMS.ClientAPI.ManagementClass dataInstance
            )
        {
            // The write lock is held for the whole save and released by the using block even if
            // saving throws.
            using (State.WriteLock())
            {
                SaveInstanceInternal(dataInstance);
                // The same instance that was passed in is returned.
                return dataInstance;
            }
        }

        /// <summary>
        /// CrateInstance.
        /// </summary>
        public Cyleno.EMS.ClientAPI.ManagementClass CrateInstance(params object[] args)
        {
            // Instances can't be created through this provider; topology elements come from the
            // targets' topologies.
            throw new NotSupportedException();
        }

        /// <summary>
        /// DeleteInstance.
        /// </summary>
        public void DeleteInstance(Cyleno.EMS.ClientAPI.ManagementClass instance)
        {
            // Deletion is refused as well; elements can only be changed through the provider
            // methods.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Enumerate.
        /// </summary>
        /// <param name="filterExprStr">Filter.</param>
        public IEnumerable<Cyleno.EMS.ClientAPI.ManagementClass> Enumerate(
            string filterExprStr
            )
        {
            // The filter text is parsed once into an expression that the executor then evaluates
            // for every element.
            var parser = new ExpressionParser(filterExprStr);
            var filter = parser.Parse();
            var exec = new ExpressionExcecutor(filter);

            // One record is reused for every element; its fields are overwritten before each
            // evaluation, so the executor must not keep it between calls.
            var record = new Record();

            // holding table lock during all enumeration process - can not call yield return inside lock!
            using (ILock rlk = ((IReadConsumer)State.ReadWriteLock).AcquireReadLock(60000))
            {
                // Because this is an iterator, the read lock is taken on the first MoveNext and
                // released only when the caller finishes or disposes the enumeration, so a slow
                // consumer keeps writers waiting.
                foreach (Target target in State.Targets)
                {
                    // The host name acts as the target id, so a filter on TargetId compares
                    // against the connection host.
                    string targetId = target.ConnectionSettings.Host;
                    foreach (TopologyElement i in target.Topology.GetTopologyElements(TopologyFilter.Builtin.EnumerateAllExceptContainer))
                    {
                        record.ManagedObject = i;
                        record.TargetId = targetId;
                        // Elements the filter rejects are skipped; nothing is yielded for them.
                        if (!exec.Evaluate(record))
                            continue;
                        yield return (new Cyleno.EMS.ClientAPI.ManagementData<TopologyElementDataContract>(i));
                    }
                }
            }
        }

        /// <summary>
        /// Enumerate.
        /// </summary>
        public IEnumerable<Cyleno.EMS.ClientAPI.ManagementClass> Enumerate()
        {
            // holding table lock during all enumeration process - can not call yield return inside lock!
            using (ILock rlk = ((IReadConsumer)State.ReadWriteLock).AcquireReadLock(60000))
            {
                // Same walk as the filtered overload with no filter: every non-container element
                // of every target, with the read lock held until the caller ends the enumeration.
                foreach (Target target in State.Targets)
                {
                    foreach (TopologyElement i in target.Topology.GetTopologyElements(TopologyFilter.Builtin.EnumerateAllExceptContainer))
                    {
                        yield return (new Cyleno.EMS.ClientAPI.ManagementData<TopologyElementDataContract>(i));
                    }
                }
            }
        }

        /// <summary>
        /// Record.
        /// </summary>
        private sealed class Record : Cyleno.EMS.ClientAPI.GenericRecord<TopologyElementDataContract>
        {
            /// <summary>
            /// Extra filterable field, set per target by the filtered Enumerate.
            /// </summary>
            internal string TargetId
            {
                get;
                set;
            }

            /// <summary>
            /// "TargetId" is answered from this record; every other name goes to the base record,
            /// which reads from the managed object.
            /// </summary>
            public override object GetValue(string name)
            {
                switch (name)
                {
                    case "TargetId":
                        return TargetId;
                }

                return base.GetValue(name);
            }
        }

        /// <summary>
        /// Convert to TopologyElement.
        /// </summary>
        /// <param name="topoElements"></param>
        private TopologyElement[] ConvertToTopologyElement(Cyleno.EMS.ClientAPI.ManagementClass[] topoElements, Dictionary<string, Target> targetDict)
        {
            // The result has one slot per input, in the same order; unresolved inputs leave null
            // in their slot so callers can filter them out.
            TopologyElement[] result = new TopologyElement[topoElements.Length];

            for (int i = 0; i < topoElements.Length; i++)
            {
                TopologyElement topElem = null;
                Target target = null;
                TopologyElementDataContract dataElement = MakeProxy(topoElements[i]);

                topElem = null;

                // The target dictionary is keyed by host ignoring case, so "HostA" and "hosta"
                // resolve to the same target.
                if (!targetDict.TryGetValue(dataElement.TargetId, out target))
                {
                    // A missing target is logged and the element skipped, not thrown, so the rest
                    // of the batch still runs.
                    NTrace.post(NTrace.Level.Error, TID, () => string.Format("Referenced target not found. Target: {0}", dataElement.TargetId));
                    result[i] = null;
                    continue;
                }

                var dataStore = target.Topology.TopoElementsTable;

                // Lookup by element id in the target's element table; for example three inputs
                // where only the second has an unknown id give [e0, null, e2].
                if (!dataStore.TryGetValue(dataElement.ElementId, out topElem))
                {
                    NTrace.post(NTrace.Level.Error, TID, () => string.Format("Element {0} not found. Target: {1}", dataElement.ID, dataElement.TargetId));
                    result[i] = null;
                    continue;
                }

                result[i] = topElem;
            }

            return result;
        }

        /// <summary>
        /// Convert to TopologyElement.
        /// </summary>
        private TopologyElement ConvertToTopologyElement(TopologyElementDataContract topoElement)
        {
            TopologyElement topElem = null;

            // Linear search for the first target whose host equals the contract's target id,
            // ignoring case.
            Target target = State.Targets.FirstOrDefault(targ => topoElement.TargetId.Equals(targ.ConnectionSettings.Host, StringComparison.OrdinalIgnoreCase));

            if (target != null)
            {
                if (!target.Topology.TopoElementsTable.TryGetValue(topoElement.ElementId, out topElem))
                {
                    NTrace.post(NTrace.Level.Error, TID, () => string.Format("Element {0} not found. Target: {1}", topoElement.ID, topoElement.TargetId));
                    return null;
                }
            }
            else
            {
                NTrace.post(NTrace.Level.Error, TID, () => string.Format("Referenced target not found. Target: {0}", topoElement.TargetId));
                return null;
            }

            // Null is returned both for an unknown target and for an unknown element, each with
            // its own error trace.
            return topElem;
        }

        /// <summary>
        /// Disable monitoring.
        /// </summary>
        /// <param name="elementsArray">Topology Elements.</param>
        [ProviderMethod(MethodName = "DisableMonitoring", Static = true)]
        public void DisableMonitoring(
            [ProviderMethodParameter("elementsArray")]Cyleno.EMS.ClientAPI.ManagementClass[] elementsArray
            )
        {
            // A null array is rejected; an empty array still takes the lock and saves.
            if (elementsArray == null)
                throw new ArgumentNullException("elementsArray");

            NTrace.post(NTrace.Level.Info, TID, "DisableMonitoring enter, Args: elementsArray[" + elementsArray.Length + "]");
            
            // The write lock covers the lookup, the change and the save so the state can't change
            // between them.
            using (ILock wlk = ((IWriteConsumer)State.ReadWriteLock).AcquireWriteLock(MIN_TIMEOUT_MS))
            {
                // ToDictionary throws if two targets have hosts that differ only by case, since
                // the key comparer ignores case.
                TopologyElement[] elements = ConvertToTopologyElement(elementsArray, State.Targets.ToDictionary(targ => targ.ConnectionSettings.Host, StringComparer.OrdinalIgnoreCase));
                // The element list is built only if info tracing is active, because it is passed
                // as a lambda.
                NTrace.post(NTrace.Level.Info, TID, () => string.Join(",", elements.Where(el => el != null).Select(e => e.ToString()).ToArray()));

                // Unresolved entries are dropped before unbalancing; they were already logged by
                // the conversion.
                State.UnBalance(elements.Where(el => el != null));

                // Save runs even when no element resolved.
                State.Save();
            }

            NTrace.post(NTrace.Level.Verbose, TID, "DisableMonitoring leave.");
        }


        /// <summary>
        /// Balance.
        /// </summary>
        /// <param name="elementsArray">Topology Elements.</param>
        [ProviderMethod(MethodName = "Balance", Static = true)]
        public void Balance(
            [ProviderMethodParameter("elementsArray")]Cyleno.EMS.ClientAPI.ManagementClass[] elementsArray
            )
        {
            if (elementsArray == null)
                throw new ArgumentNullException("elementsArray");

            NTrace.post(NTrace.Level.Info, TID, "Balance enter, Args: elementsArray[" + elementsArray.Length + "]");

            using (ILock wlk = ((IWriteConsumer)State.ReadWriteLock).AcquireWriteLock(MIN_TIMEOUT_MS))
            {
                // Same resolution as DisableMonitoring, but the resolved elements are balanced
                // instead of unbalanced.
                TopologyElement[] elementsToBalance = ConvertToTopologyElement(elementsArray, State.Targets.ToDictionary(targ => targ.ConnectionSettings.Host, StringComparer.OrdinalIgnoreCase));
                NTrace.post(NTrace.Level.Info, TID, () => string.Join(",", elementsToBalance.Where(el => el != null).Select(e => e.ToString()).ToArray()));

                // Nulls from unresolved inputs are filtered out before State.Balance sees the
                // list.
                State.Balance(elementsToBalance.Where(el => el != null));

                State.Save();
            }

            NTrace.post(NTrace.Level.Verbose, TID, "Balance leave.");
        }

        /// <summary>
        /// GetSshConnections.
        /// </summary>
        [ProviderMethod(MethodName = "GetHostSshSettings", Static = false)]
        public string[] GetSshConnections(Cyleno.EMS.ClientAPI.ManagementClass self)
        {
            if (self == null)
                throw new ArgumentNullException("self");
            // Default result is an empty array when nothing is reported.
            string[] result = EmptyArray<string>.Instance;
            TopologyElementDataContract te = MakeProxy(self);

            NTrace.post(NTrace.Level.Info, TID, "GetHostSshSettings enter, " + te.Name + ":" + te.ElementId + "]");

            // Only a read lock is needed because the attributes are just read.
            using (ILock rlk = ((IReadConsumer)State.ReadWriteLock).AcquireReadLock(MIN_TIMEOUT_MS))
            {
                TopologyElement topoEl = ConvertToTopologyElement(te);

                // An unresolved element is reported to the client as instance not found.
                if (topoEl == null)
                    ThrowHelper.ThrowClApiInstanceNotFound(te.ID);

                // Missing attributes fall back to null for the user and 0 for the port.
                string user = SchemaV1.Host.Attributes.SshUser.Get(topoEl, null);
                // The password slot is an empty string; the stored encrypted password is not
                // returned to the client.
                string passw = string.Empty;
                int port = SchemaV1.Host.Attributes.SshPort.Get(topoEl, 0);

                // When filled, the result is [user, password slot, port as text], for example
                // ["admin", "", "22"].
                if (user != null || passw != null || port != 0)
                    result = new string[] { user, passw, port.ToString() };
            }

            NTrace.post(NTrace.Level.Verbose, TID, "GetHostSshSettings leave.");

            return result;
        }

        /// <summary>
        /// SetSshConnections.
        /// </summary>
        [ProviderMethod(MethodName = "SetHostSshSettings", Static = false)]
        public void SetSshConnections(
            Cyleno.EMS.ClientAPI.ManagementClass self,
            [ProviderMethodParameter("user")]string user, [ProviderMethodParameter("password")]string password, [ProviderMethodParameter("port")]int port
            )
        {
            if (self == null)
                throw new ArgumentNullException("self");
            // A user that is empty or only whitespace is rejected; null is allowed and means clear
            // the settings.
            if (user != null && String.IsNullOrWhiteSpace(user))
                throw new ArgumentException("user");

            TopologyElementDataContract te = MakeProxy(self);

            NTrace.post(NTrace.Level.Info, TID, "SetHostSshSettings enter, " + te.Name + ":" + te.ElementId + "]");
            NTrace.post(NTrace.Level.Info, TID, "Args: , user:" + user + ", port: " + port);

            using (ILock wlk = ((IWriteConsumer)State.ReadWriteLock).AcquireWriteLock(MIN_TIMEOUT_MS))
            {
                TopologyElement topoEl = ConvertToTopologyElement(te);

                if (topoEl == null)
                    ThrowHelper.ThrowClApiInstanceNotFound(te.ID);

                // NOTE: we should always keep previous password to avoid from erase
                // password field while user updates account without certain password
                string storedPasw = null;
                // With a user but no password, the stored encrypted password is kept so an account
                // update doesn't erase it.
                if (user != null && password == null)
                    storedPasw = SchemaV1.Host.Attributes.SshPasw.Get(topoEl, null);

                // Values are ordered user, password, port to match SshAttrNames index by index; a
                // new password is stored encrypted.
                object[] values = new object[] { user, storedPasw ?? Security.Encrypt(password), port };
                int changed = 0;

                // A null user removes all three SSH attributes; changed becomes 1 only if at least
                // one attribute was actually there.
                if (user == null)
                {
                    for (int i = 0; i < SshAttrNames.Length; i++)
                        changed |= topoEl.Attributes.Remove(SshAttrNames[i]) ? (1) : (0);
                }
                else
                {
                    // Setting always counts as a change, so the state is saved whenever a user is
                    // given.
                    changed = 1;
                    for (int i = 0; i < SshAttrNames.Length; i++)
                        topoEl.Attributes.Set(SshAttrNames[i], values[i]);
                }

                // Clearing attributes that weren't set skips the save.
                if (changed > 0)
                    State.Save();
            }

            NTrace.post(NTrace.Level.Verbose, TID, "SetHostSshSettings leave.");
        }

        /// <summary>
        /// Attribute names in the order user, password, port; the values array in SetSshConnections
        /// must keep this order.
        /// </summary>
        static readonly string[] SshAttrNames = new string[] { SchemaV1.Host.Attributes.SshUser.Name, SchemaV1.Host.Attributes.SshPasw.Name, SchemaV1.Host.Attributes.SshPort.Name };

        /// <summary>
        /// SetHostSshSettingsEx.
        /// </summary>
        [ProviderMethod(MethodName = "SetHostSshSettingsEx", Static = false)]
        public void SetSshConnections(
            Cyleno.EMS.ClientAPI.ManagementClass self,
            [ProviderMethodParameter("user")]string user, [ProviderMethodParameter("password")]string password, [ProviderMethodParameter("port")]int port,
            [ProviderMethodParameter("validate")]bool validate
            )
        {
            // Same argument rules as the plain setter, checked here before any connection test.
            if (self == null)
                throw new ArgumentNullException("self");

            if (user != null && String.IsNullOrWhiteSpace(user))
                throw new ArgumentException("user");

            NTrace.post(NTrace.Level.Info, TID, "SetHostSshSettingsEx enter");

            TopologyElementDataContract te = MakeProxy(self);

            // Validation runs before any lock is taken; the write lock is only taken later by the
            // plain setter.
            if (validate)
            {
                TopologyElement topoEl = ConvertToTopologyElement(te);

                //Taking the old password if not specified
                string testPassword = password;
                // The stored password is kept encrypted; the test takes it as entered.
                string storedPasw = null;
                // With a user but no new password, the stored password is used for the test; if
                // the element can't be resolved, the null password is tested as given.
                if (user != null && password == null && topoEl != null)
                    storedPasw = SchemaV1.Host.Attributes.SshPasw.Get(topoEl, null);
                // The stored password is decrypted so the test gets plain text.
                if (storedPasw != null)
                    testPassword = Security.Decrypt(storedPasw);

                // The element name is used as the host to connect to; a null or empty result means
                // the test passed.
                string error = m_session.GetProvider<TargetDataProvider>().TestSshConnection(te.Name, port, user, testPassword);
                // A failed test ends the call with a method fault carrying the error text, so
                // nothing is stored.
                if (!String.IsNullOrEmpty(error))
                    ThrowHelper.ThrowClApiMethodFault("SetHostSshSettingsEx", new Exception(error));
            }

            // Stores the settings through the plain setter, which re-resolves the element under
            // its own write lock.
            SetSshConnections(self, user, password, port);

            NTrace.post(NTrace.Level.Verbose, TID, "SetHostSshSettingsEx leave.");
        }

        /// <summary>
        /// SetMonitoringGroup binds specified topology elements to specified monitoring group.
        /// </summary>
        /// <param name="monitoringTarget"></param>
        /// <param name="topologyElements"></param>
        /// <param name="monGroup"></param>
        [ProviderMethod(MethodName = "SetMonitoringGroup", Static = true)]
        public void SetMonitoringGroup(
            [ProviderMethodParameter("monitoringTarget")]string monitoringTarget,
            [ProviderMethodParameter("topologyElements")]string[] topologyElements,
            [ProviderMethodParameter("monGroup")]string monGroup
            )
        {
            NTrace.post(NTrace.Level.Info, TID, "SetMonitoringGroup enter");

            // Group assignment, balancing and saving all happen under one write lock.
            using (ILock wlk = ((IWriteConsumer)State.ReadWriteLock).AcquireWriteLock(MIN_TIMEOUT_MS))
            {
                // The monitoring target is picked by host ignoring case; an unknown host is
                // reported as a missing monitoring target.
                Target target = State.Targets.FirstOrDefault(targ => targ.ConnectionSettings.Host.Equals(monitoringTarget, StringComparison.OrdinalIgnoreCase));
                if (target == null)
                {
                    ThrowHelper.ThrowClApiMonitoringTargetInstanceNotFound(monitoringTarget);
                }

                // The group is matched by name ignoring case; an unknown name is reported as a
                // missing monitoring group.
                MonitoringGroup monitoringGroup = State.MonitoringGroups.FirstOrDefault(mg => mg.Name.Equals(monGroup, StringComparison.OrdinalIgnoreCase));
                if (monitoringGroup == null)
                {
                    ThrowHelper.ThrowClApiMonGroupInstanceNotFound(monGroup);
                }

                // Element ids are looked up only in the chosen target's table; unknown ids are
                // dropped without a trace or error.
                TopologyElement[] elems =
                    topologyElements
                    .Select(el =>
                        {
                            TopologyElement topElem;

                            //This function will return false, but do not care
                            //Because if not found, we will return null, filtered out by the next .Where(...)
                            target.Topology.TopoElementsTable.TryGetValue(el, out topElem);
                            return topElem;
                        }
                    )
                    .Where(el => el != null)
                    .ToArray();
                for (int index = 0; index < elems.Length; ++index)
                {
                    // Each resolved element is bound to the group, replacing any group it had.
                    elems[index].MonitoringGroup = monitoringGroup;
                    //We should balance enabled DatastoreGroup which is not balanced yet
                    if (target.Enabled && elems[index].GetDataType() == DataType.DatastoreContainer && elems[index].Collector == null)
                    {
                        // Only on an enabled target, and only a datastore container with no
                        // collector yet, is the element balanced right away.
                        State.Balance(elems[index]);
                    }
                }

                // The state is saved even if no element id resolved.
                State.Save();
            }

            NTrace.post(NTrace.Level.Verbose, TID, "SetMonitoringGroup leave.");
        }
    }
}
