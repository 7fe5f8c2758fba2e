/*
 * Exposes the Hyper-V server topology to the client API as a read-only data provider, and adds
 * static provider methods for the SCOM gateway settings, the monitoring state and discovery.
 * Enumeration walks the HyperVServer nodes of the HVInfrastructure supplied by the locator while
 * holding its read lock, and wraps each server's data contract, optionally filtered by a parsed
 * expression. SetMonitoringState splits the requested servers by ownership and changes them in
 * ascending ResourceCount order under the infrastructure's write lock. It packs one result code
 * per server through ResultCode. Gateway settings live in the shared WorkingState.
 * SetMonitoringState and DiscoverHyperVData hand caught exceptions to ThrowHelper together with a
 * numeric code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyleno.ZentaRia.HyperV.Topology;
using Cyleno.EMS.ClientAPI;
using Cyleno.EMS.Core;
using Cyleno.EMS.Core.HyperV;
using Cyleno.EMS.Core.Data.Model;
using Cyleno.EMS.Common.Utils;
using Cyleno.EMS.Common.Logging;
using Microsoft.EnterpriseManagement;
using ThrowHelper = Cyleno.EMS.Core.ThrowHelper;

namespace Cyleno.ZentaRia.HyperV.Topology.ClApi
{
   sealed class HyperVDataProvider : Cyleno.EMS.Core.ClientAPI.ContractProvider<HyperVServerDataContract, HyperVDataProvider>, Cyleno.EMS.ClientAPI.IDataProvider
   {
      /// <summary>
      /// Operation outcomes stored in the upper 16 bits of each SetMonitoringState result code.
      /// </summary>
      public enum OpResult : int
      {
         OperationSuccess = 0,
         ErrorUnknownFault = 1,
         ErrorObjectNotFound = 2,
         ErrorOperationAborted = 3
      }

      /// <summary>
      /// Packs one server's outcome into an Int32: bits 16-31 hold the OpResult, bits 8-15 the
      /// monitoring status before the change, and bits 0-7 the status after it.
      /// </summary>
      private struct ResultCode
      {
         private Int32 Code;

         public static Int32 MakeResultCode(OpResult opResult, MonitoringStatus prevStatus,
            MonitoringStatus currStatus)
         {
            // Each part is masked before shifting, so an out-of-range status cannot spill into a
            // neighbouring field. For example, ErrorOperationAborted (3) with statuses whose
            // numeric values are 1 and 2 gives (3 << 16) | (1 << 8) | 2 = 0x00030102.
            return (((Int32)opResult & 0xFFFF) << 16) | (((Int32)prevStatus & 0xFF) << 8) 
               | ((Int32)currStatus & 0xFF);
         }

         public ResultCode(Int32 code)
         {
            Code = code;
         }

         [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1021:AvoidOutParameters", MessageId = "0#")]
         public Int32 SetOpResult(OpResult opResult)
         {
            // Returns a new value and leaves Code unchanged. The OpResult bits are ORed in without
            // clearing the old ones, so a success code (0 in the upper bits) becomes exactly the
            // given result.
            return Code | ((Int32)opResult << 16);
         }
      }

      public static readonly Tid<HyperVDataProvider> TID = Tid<HyperVDataProvider>.Instance;

      /// <summary>
      /// Fault codes that DiscoverHyperVData passes to ThrowHelper. ErrorConnectionFault is bit 24
      /// (0x1000000), set apart from the small sequential values.
      /// </summary>
      const Int32 ErrorUnknownFault = 1;
      const Int32 ErrorDiscoveryClassNotFound = 2;
      const Int32 ErrorManagementPackNotFound = 3;
      const Int32 ErrorOperationTimeout = 4;
      const Int32 ErrorConnectionFault = 0x1000000;

      /// <summary>
      /// Source of the HVInfrastructure; it is read again on each call rather than cached.
      /// </summary>
      private IHyperVDataLocator m_hypervLocator;
      /// <summary>
      /// Shared state holding the SCOM gateway settings and the lock that guards them.
      /// </summary>
      private WorkingState m_state;

      internal HyperVDataProvider(IHyperVDataLocator hypervLocator, WorkingState state, Cyleno.EMS.ClientAPI.IProxyFactory proxyFactory): base(proxyFactory)
      {
         m_state = state;
         m_hypervLocator = hypervLocator;
      }

      /// <seealso cref="Cyleno.EMS.ClientAPI.IDataProvider.CrateInstance"/>
      public ManagementClass CrateInstance(params Object[] args)
      {
         // Instances cannot be created, deleted, saved or fetched one by one through this
         // provider; only enumeration and the provider methods work.
         throw new NotSupportedException();
      }

      /// <seealso cref="Cyleno.EMS.ClientAPI.IDataProvider.DeleteInstance"/>
      public void DeleteInstance(ManagementClass instance)
      {
         throw new NotSupportedException();
      }

      /// <seealso cref=" Cyleno.EMS.ClientAPI.IDataProvider.SaveInstance"/>
      public ManagementClass SaveInstance(ManagementClass dataInstance)
      {
         throw new NotSupportedException();
      }

      /// <seealso cref="Cyleno.EMS.ClientAPI.IDataProvider.GetInstance"/>
      public ManagementClass GetInstance(ManagementClass inst)
      {
         throw new NotSupportedException();
      }

      /// <seealso cref="Cyleno.EMS.ClientAPI.IDataProvider.Enumerate()"/>
      public IEnumerable<ManagementClass> Enumerate()
      {
         // As an iterator, this runs only when enumeration starts. The read lock is then held
         // across every yield until the caller finishes or disposes the enumerator.
         HVInfrastructure hvInfrastructure = m_hypervLocator.HyperVInfrastructureData;
         using (hvInfrastructure.ReadLock(false))
         {
            foreach (HyperVServer dcl in hvInfrastructure.TraverseSubNodes(HVNodeType.HyperVServer))
            {
               // Each yielded item wraps the server's live data contract object.
               yield return new ManagementData<HyperVServerDataContract>(dcl.HyperVServerDataContract);
            }
         }
      }

      /// <seealso cref="Cyleno.EMS.ClientAPI.IDataProvider.Enumerate(String)"/>
      public IEnumerable<ManagementClass> Enumerate(String filter)
      {
         // Like the unfiltered overload, this body runs lazily, so the trace and the parsing of
         // the filter happen on the first MoveNext rather than at the call.
         NTrace.post(NTrace.Level.Debug, TID, "Enumerate, filter: " + filter);
         HVInfrastructure hvInfrastructure = m_hypervLocator.HyperVInfrastructureData;
         ExpressionExcecutor filterExec = new ExpressionExcecutor(new ExpressionParser(filter).Parse());
         // One record is reused for all servers; ManagedObject is reassigned before each Evaluate,
         // so the evaluation sees only the current server.
         GenericRecord<HyperVServerDataContract> record = new GenericRecord<HyperVServerDataContract>();
         using (hvInfrastructure.ReadLock(false))
         {
            foreach (HyperVServer dcl in hvInfrastructure.TraverseSubNodes(HVNodeType.HyperVServer))
            {
               record.ManagedObject = dcl.HyperVServerDataContract;
               if (filterExec.Evaluate(record))
                  yield return new ManagementData<HyperVServerDataContract>(dcl.HyperVServerDataContract);
            }
         }
      }

      /// <seealso cref="Cyleno.EMS.Core.ClientAPI.ContractProvider{T,S}.Provider"/>
      protected override Cyleno.EMS.ClientAPI.IDataProvider Provider
      {
         // The provider and the contract provider are the same object.
         get { return this; }
      }

      internal WorkingState State
      {
         get { return m_state; }
      }

      [Cyleno.EMS.ClientAPI.ProviderMethod(MethodName = ZentaRiaSchema.CP_GetScomGateway_Name, Static = true)]
      public ManagementData<ScomGatewayContract> GetScomGateway()
      {
         NTrace.post(NTrace.Level.Verbose, TID, "GetScomGateway enter");

         ManagementData<ScomGatewayContract> gateway;
         // The snapshot of State.ScomGateway is wrapped while the write lock is held, with
         // MIN_TIMEOUT_MS as the lock timeout.
         using (State.ReadWriteLock.AcquireWriteLock(MIN_TIMEOUT_MS))
         {
            gateway = new ManagementData<ScomGatewayContract>(State.ScomGateway);
         }
         return gateway;

      }

      [Cyleno.EMS.ClientAPI.ProviderMethod(MethodName = ZentaRiaSchema.CP_SaveScomGateway_Name, Static = true)]
      public void SaveScomGateway([Cyleno.EMS.ClientAPI.ProviderMethodParameter(ZentaRiaSchema.CP_SaveScomGateway_Param_Enabled)]Boolean enabled,
          [Cyleno.EMS.ClientAPI.ProviderMethodParameter(ZentaRiaSchema.CP_SaveScomGateway_Param_Host)]String host,
          [Cyleno.EMS.ClientAPI.ProviderMethodParameter(ZentaRiaSchema.CP_SaveScomGateway_Param_User)]String user,
          [Cyleno.EMS.ClientAPI.ProviderMethodParameter(ZentaRiaSchema.CP_SaveScomGateway_Param_Password)]String password)
      {
         // The password is left out of the trace.
         NTrace.post(NTrace.Level.Verbose, TID, "SaveScomGateway enter, Args: enabled[" + enabled + "], host[" + host 
            + "], user[" + user + "]");

         ScomGateway scomSettings;
         if (enabled)
         {
            // A null password when enabling means "keep the stored one", so the current gateway
            // password is read under the lock and reused.
            if (password == null)
            {
               using (State.ReadWriteLock.AcquireWriteLock(MIN_TIMEOUT_MS))
               {
                  password = State.ScomGateway.Password;
               }
            }

            // The credential supplies the domain and user name separately to the SCOM connection
            // settings.
            ManagementGroupConnectionSettings connectionSettings = new ManagementGroupConnectionSettings(host);
            System.Net.NetworkCredential credentials = Credential.GetNetworkCredential(user);
            connectionSettings.Domain = credentials.Domain;
            connectionSettings.UserName = credentials.UserName;
            connectionSettings.Password = SecureStringExt.Create(password);
            // Constructing the ManagementGroup connects to the given host with these credentials,
            // so an unreachable host or bad login throws here and the new settings are never
            // stored. The connection object itself is discarded.
            new ManagementGroup(connectionSettings);

            scomSettings = new ScomGateway(enabled, host, user, password);
         }
         else
         {
            // Disabling changes only the flag and keeps the previously stored host, user and
            // password, so the arguments passed in are ignored.
            ScomGateway oldSettings = State.ScomGateway;
            scomSettings = new ScomGateway(enabled, oldSettings.Host, oldSettings.User,
                oldSettings.Password);
         }

         // The settings object is replaced as a whole under the write lock.
         using (State.ReadWriteLock.AcquireWriteLock(MIN_TIMEOUT_MS))
         {
            State.ScomGateway = scomSettings;
         }

         NTrace.post(NTrace.Level.Verbose, TID, "SaveScomGateway leave.");
      }

      [Cyleno.EMS.ClientAPI.ProviderMethod(MethodName = ZentaRiaSchema.CP_SetMonitoringState_Name, Static = true)]
      public Int32[] SetMonitoringState(
         [Cyleno.EMS.ClientAPI.ProviderMethodParameter(ZentaRiaSchema.CP_SetMonitoringState_Param_HyperVServers)]String[] hypervServers,
         [Cyleno.EMS.ClientAPI.ProviderMethodParameter(ZentaRiaSchema.CP_SetMonitoringState_Param_EnableMonitoring)]Boolean enableMonitoring)
      {
         Assert.ArgumentNotNullOrEmpty(hypervServers, "hypervServers");
         NTrace.post(NTrace.Level.Verbose, TID, "SetMonitoringState enter, Args: [" + String.Join(", ", hypervServers) 
            + "]," + enableMonitoring);

         HVInfrastructure hvInfrastructure = m_hypervLocator.HyperVInfrastructureData;
         // One result per requested name, indexed in the same order as hypervServers.
         Int32[] results = new Int32[hypervServers.Length];
         try
         {
            using (hvInfrastructure.ReadLock(true))
            {
               List<KeyValuePair<Int32, HyperVServer>> upgradeServers = new List<KeyValuePair<Int32, HyperVServer>>();
               List<KeyValuePair<Int32, HyperVServer>> fillServers = new List<KeyValuePair<Int32, HyperVServer>>();
               Int32 counter = 0;
               // counter tracks the position of each item that GetHyperVServers yields, so a null
               // item, meaning no server matched that name, is recorded as ErrorObjectNotFound at
               // the matching index.
               foreach (HyperVServer hyvs in hvInfrastructure.GetHyperVServers(hypervServers))
               {
                  if (hyvs == null)
                  {
                     results[counter] = ResultCode.MakeResultCode(OpResult.ErrorObjectNotFound, MonitoringStatus.None, MonitoringStatus.None);
                  }
                  else
                  {
                     KeyValuePair<Int32, HyperVServer> pair = new KeyValuePair<Int32, HyperVServer>(counter, hyvs);
                     // Servers that already hold ownership go into upgradeServers, and the others
                     // go into fillServers, which are processed later and can hit license limits.
                     if (pair.Value.HasOwnership)
                        upgradeServers.Add(pair);
                     else
                        fillServers.Add(pair);
                  }
                  counter++;
               }

               // Both lists are sorted by ascending ResourceCount, so servers with fewer resources
               // are handled first.
               upgradeServers.Sort((KeyValuePair<Int32, HyperVServer> x, KeyValuePair<Int32, HyperVServer> y) =>
                  {
                     return x.Value.ResourceCount - y.Value.ResourceCount;
                  });

               fillServers.Sort((KeyValuePair<Int32, HyperVServer> x, KeyValuePair<Int32, HyperVServer> y) =>
               {
                  return x.Value.ResourceCount - y.Value.ResourceCount;
               });

               using (hvInfrastructure.WriteLock(true))
               {
                  // Owned servers are changed with false as the second EnableMonitoring argument,
                  // and their changes are committed before any fill server is touched. A later
                  // license abort therefore does not undo them.
                  foreach (KeyValuePair<Int32, HyperVServer> pair in upgradeServers)
                  {
                     MonitoringStatus prevStatus = pair.Value.MonitoringStatus;
                     MonitoringStatus currStatus = pair.Value.EnableMonitoring(enableMonitoring, false);
                     results[pair.Key] = ResultCode.MakeResultCode(OpResult.OperationSuccess, prevStatus, currStatus);
                  }

                  hvInfrastructure.CommitChanges();

                  Boolean hasLicenseIssues = true;
                  foreach (KeyValuePair<Int32, HyperVServer> pair in fillServers)
                  {
                     MonitoringStatus prevStatus = pair.Value.MonitoringStatus;
                     // Fill servers pass true, and the returned status reveals a license limit
                     // (Exceed or Expired).
                     MonitoringStatus currStatus = pair.Value.EnableMonitoring(enableMonitoring, true);
                     if (currStatus == MonitoringStatus.Exceed || currStatus == MonitoringStatus.Expired)
                     {
                        // license error, abort
                        Int32 i = 0;
                        results[pair.Key] = ResultCode.MakeResultCode(OpResult.ErrorOperationAborted, prevStatus, currStatus);
                        for (; i < fillServers.Count; i++)
                        {
                           Int32 k = fillServers[i].Key;
                           if (results[k] == 0)
                              results[k] = ResultCode.MakeResultCode(OpResult.ErrorOperationAborted, prevStatus, currStatus);
                           else
                              results[k] = new ResultCode(results[k]).SetOpResult(OpResult.ErrorOperationAborted);
                        }
                        // hasLicenseIssues stays true only when no abort happened.
                        hasLicenseIssues = false;
                        break;
                     }
                     else
                        results[pair.Key] = ResultCode.MakeResultCode(OpResult.OperationSuccess, prevStatus, currStatus);
                  }

                  // Fill changes are committed only if the loop ran to completion and the list was
                  // not empty; otherwise RejectChanges is called, including when fillServers is
                  // empty.
                  if (hasLicenseIssues && fillServers.Count > 0)
                     hvInfrastructure.CommitChanges();
                  else
                     hvInfrastructure.RejectChanges();
               }
            }
            NTrace.post(NTrace.Level.Verbose, TID, "SetMonitoringState leave.");
         }
         catch (Exception ex)
         {
            // Any failure, including a lock timeout, is reported with code 0 under the
            // SetMonitoringState method name.
            ThrowHelper.ThrowClApiMethodFault(ZentaRiaSchema.CP_SetMonitoringState_Name, ex, 0);
         }
         return results;
      }

      [Cyleno.EMS.ClientAPI.ProviderMethod(MethodName = ZentaRiaSchema.CP_DiscoverHyperVData_Name, Static = true)]
      public Object[] DiscoverHyperVData(
         [Cyleno.EMS.ClientAPI.ProviderMethodParameter(ZentaRiaSchema.CP_DiscoverHyperVData_Param_UpdateTopology)]
         Boolean updateTopology,
         [Cyleno.EMS.ClientAPI.ProviderMethodParameter(ZentaRiaSchema.CP_DiscoverHyperVData_Param_Options)]
         Int32 options)
      {
         NTrace.post(NTrace.Level.Verbose, TID, "DiscoverHyperVData enter");

         HVInfrastructure hvInfrastructure = m_hypervLocator.HyperVInfrastructureData;
         Object[] ouputValues = null;
         try
         {
            // ReadHypervData returns the discovered stub objects; the output size is fixed from
            // this list before UpdateTopology runs.
            List<HVManagementStub> stubObjects = hvInfrastructure.ReadHypervData();

            // The result is a flat array of 7 slots per stub: Id, HostName, ClusterName, VMMName,
            // Sockets, State as Int32, and a null slot. For example, 2 stubs give 14 elements, and
            // the second stub's Id sits at index 7.
            ouputValues = new Object[stubObjects.Count * 7];
            if (updateTopology)
            {
               // The topology is updated only on request; the discovered data is returned either
               // way.
               hvInfrastructure.UpdateTopology(stubObjects);
            }

            Int32 index = 0;
            for (Int32 i = 0; i < stubObjects.Count; i++)
            {
               ouputValues[index++] = stubObjects[i].Id;
               ouputValues[index++] = stubObjects[i].HostName;
               ouputValues[index++] = stubObjects[i].ClusterName;
               ouputValues[index++] = stubObjects[i].VMMName;
               ouputValues[index++] = stubObjects[i].Sockets;
               // State is sent as its integer value so the client receives a plain number.
               ouputValues[index++] = (Int32)stubObjects[i].State;
               ouputValues[index++] = null;
            }


            NTrace.post(NTrace.Level.Verbose, TID, "DiscoverHyperVData leave.");
         }
         catch (LockTimeoutException ex)
         {
            ThrowHelper.ThrowClApiMethodFault(ZentaRiaSchema.CP_DiscoverHyperVData_Name, ex, ErrorOperationTimeout);
         }
         catch (Microsoft.EnterpriseManagement.Common.ServiceNotRunningException ex)
         {
            ThrowHelper.ThrowClApiMethodFault(ZentaRiaSchema.CP_DiscoverHyperVData_Name, ex, ErrorConnectionFault);
         }
         catch (HyperVDiscoveryStubObjectClassNotFoundException ex)
         {
            ThrowHelper.ThrowClApiMethodFault(ZentaRiaSchema.CP_DiscoverHyperVData_Name, ex, ErrorDiscoveryClassNotFound);
         }
         catch (HyperVDiscoveryManagementPackNotFoundException ex)
         {
            ThrowHelper.ThrowClApiMethodFault(ZentaRiaSchema.CP_DiscoverHyperVData_Name, ex, ErrorManagementPackNotFound);
         }
         catch (Exception ex)
         {
            ThrowHelper.ThrowClApiMethodFault(ZentaRiaSchema.CP_DiscoverHyperVData_Name, ex, ErrorUnknownFault);
         }
         // Stays null if an exception occurred before the array was allocated.
         return ouputValues;
      }
   }
}
