/*
 * Hosts a client API session manager as a .NET Remoting object at a configurable URL and drives
 * its periodic maintenance. Run builds a job service, a task server, a contract proxy assembly and
 * the session manager, then publishes the manager. Stop unpublishes it, and Dispose stops the
 * service for good. A heartbeat callback forces session maintenance on every fifth tick. The
 * presence of the session manager field is the only running flag that the other members share.
 */
using System;
using System.Runtime.Remoting;
using Cyleno.EMS.ClientAPI;
using Cyleno.EMS.Common.Logging;
using Cyleno.EMS.Common.Threading;
using Cyleno.EMS.Common.Utils;
using Cyleno.EMS.Core.Licensing;
using Cyleno.ZentaRia.HyperV.Topology;

namespace Cyleno.EMS.Core.ClientAPI {
   public sealed class ClientApiService : IQuartzSubscriber, IDisposable {

      public const string          DEFAULT_URL = "Cyleno/RALVOVEL/Client";
      static readonly Tid          TID         = new Tid(typeof (ClientApiService), "CAPIS");

      ClientApiSessionManagerImpl  m_sessionManager;
      JobServiceImpl               m_JobService;
      TaskServer                   m_taskServer;
      WorkingState                 m_state;
      string                       m_url;
      ILicenseDispatcher           m_licenseDispatcher;
      IHyperVDataLocator           m_hypervLocator;
      bool                         disposed;
      /// <summary>
      /// One barrier instance serves every heartbeat, so all maintenance runs go through the same
      /// RunProtect object.
      /// </summary>
      OverlapBarrier               _quartzOverlapBarrier = new OverlapBarrier();

      public ClientApiService(WorkingState state, ILicenseDispatcher licenseDispatcher,
               IHyperVDataLocator hypervLocator, string url = DEFAULT_URL) {

         Assert.ArgumentNotNull(state, "state");
         Assert.ArgumentNotNull(licenseDispatcher, "licenseDispatcher");
         Assert.ArgumentNotNull(hypervLocator, "hypervLocator");
         Assert.ArgumentNotNullOrEmpty(url, "url");

         this.m_state = state;
         this.m_url = url;
         this.m_licenseDispatcher = licenseDispatcher;
         this.m_hypervLocator = hypervLocator;
      }

      public string Url {
         get { return m_url; }
         set {
            // The value is validated before the running check, and Running throws
            // ObjectDisposedException after Dispose, so the setter fails on a disposed service
            // too.
            Assert.ArgumentNotNullOrEmpty(value, "url");
            if(Running) {
               throw new InvalidOperationException();
            }
            m_url = value;
         }
      }

      public void Run() {
         CheckNotDisposed();
         // A repeated Run does nothing while the service is running; after Stop, it builds fresh
         // instances of every collaborator.
         if(m_sessionManager == null) {
            m_JobService = new JobServiceImpl();
            m_taskServer = new TaskServer();
            var contracts = ContractProxyBuilder.MakeAssembly();
            var mgr = new ClientApiSessionManagerImpl(
               m_state,
               m_JobService,
               m_taskServer,
               contracts,
               m_licenseDispatcher,
               m_hypervLocator
               );
            // The manager is marshalled before the field is set, so if publishing throws, Running
            // still reports false.
            RemotingServices.Marshal(mgr, m_url);
            m_sessionManager = mgr;
         }
      }

      public bool Running {
         get {
            CheckNotDisposed();
            return (m_sessionManager != null);
         }
      }

      public void Stop() {
         if(m_sessionManager != null) {
            // The field is cleared before Disconnect so that Running already reads false, and a
            // second Stop finds null and does nothing.
            var mgr = m_sessionManager;
            m_JobService.Dispose();
            m_sessionManager = null;
            RemotingServices.Disconnect(mgr);
         }
      }

      public void Dispose() {
         // The flag is set first so that a repeated Dispose is a no-op.
         if(!disposed) {
            disposed = true;
            m_state = null;
            Stop();
         }
      }

      void CheckNotDisposed() {
         if(disposed) {
            throw new ObjectDisposedException(GetType().FullName);
         }
      }

      void IQuartzSubscriber.QuartzHeartbeat(long tick) {

         const int SESSION_MAINTENANCE_PERIOD = 5;

         // For example, tick 10 gives 10 % 5 = 0 and runs maintenance, while tick 7 is skipped.
         if(tick%SESSION_MAINTENANCE_PERIOD == 0) {
            _quartzOverlapBarrier.RunProtect(SessionManagerMaintenance);
         }
      }

      void SessionManagerMaintenance() {
         // Reading the field once keeps the null check and the call on the same manager, even if
         // Stop clears the field in between.
         var manager = m_sessionManager;
         if(manager != null) {
            try {
               NTrace.post(NTrace.SeverityDebug, TID, "ClientApiService: session manager scheduled maintenance forced.");
               manager.ForceMaintenance();

            } catch(Exception ex) {
               // The error is logged and not rethrown, so a failed maintenance run does not reach
               // the heartbeat caller.
               NTrace.post(NTrace.SeverityError, TID, ex.ToString());
            }
         }
      }
   }
}
