/*
 * Runs periodic topology discovery against a management group and exposes the resulting
 * infrastructure model. The constructor validates arguments, builds connection settings, adding
 * credentials unless the server is "localhost", and creates the infrastructure with the current
 * license. Start arms a one-shot timer that fires at once. Each pass removes leftover stub
 * objects, runs discovery, and rearms the timer for the next interval while the service is still
 * started. License changes also trigger discovery while running, and Stop unsubscribes and
 * disposes the timer.
 */
using System;
using Cyleno.EMS.Core.Helpers;
using Cyleno.EMS.Core.HealthManagement;
using Cyleno.EMS.Common.Logging;
using Cyleno.EMS.Core.Licensing;
using Cyleno.ZentaRia.HyperV.Topology;
using Cyleno.ZentaRia.HyperV.Licensing;

namespace Cyleno.ZentaRia.HyperV
{
    /// <summary>
    /// Implements HyperV topology discovery service.
    /// </summary>
    public sealed class HyperVDiscoveryService : IHyperVDataLocator
    {
        private static ITid TID = Tid<HyperVDiscoveryService>.Instance;

        /// <summary>
        /// Started flag; DiscoverManagementServer also uses it as its monitor lock object.
        /// </summary>
        private readonly InterlockedBoolean m_started = new InterlockedBoolean(false);

        private ILicenseLocator<IHVLicense> _licenseLocator;

        /// <summary>
        /// HyperV infrastructure topology
        /// </summary>
        private HVInfrastructure _hvVirtInfrastructure;

        private IHealthReporter _healthReporter;
        private System.Threading.Timer m_discoveryTimer;
        private TimeSpan m_discoveryInterval;

        /// <summary>
        /// Constructor.
        /// </summary>
        public HyperVDiscoveryService(string managementServerName, string userdomain, string username, string password, ILicenseLocator<IHVLicense> licenseLocator, IHealthReporter healthReporter, bool ServiceProviderMode) 
        {
            if (string.IsNullOrWhiteSpace(managementServerName))
            {
                throw new ArgumentException("managementServerName");
            }

            if (licenseLocator == null)
            {
                throw new ArgumentNullException("licenseLocator");
            }

            if (healthReporter == null)
            {
                throw new ArgumentNullException("healthReporter");
            }

            _licenseLocator = licenseLocator;
            _healthReporter = healthReporter;

            var connectionSettings = new Microsoft.EnterpriseManagement.ManagementGroupConnectionSettings(managementServerName);
            // Only the exact string "localhost" skips credentials; any other server name,
            // including another spelling of the local machine, requires domain, user and password.
            if (managementServerName != "localhost")
            {
                if (string.IsNullOrWhiteSpace(userdomain))
                {
                    throw new ArgumentException("userdomain");
                }

                if (string.IsNullOrWhiteSpace(username))
                {
                    throw new ArgumentException("username");
                }

                if (string.IsNullOrWhiteSpace(password))
                {
                    throw new ArgumentException("password");
                }

                connectionSettings.Domain = userdomain;
                connectionSettings.UserName = username;
                connectionSettings.Password = SecureStringExt.Create(password);
            }

            // The license is read once here; after this, this class passes new licenses on only
            // through LicenseLocatorOnLicenseChanged.
            _hvVirtInfrastructure = new HVInfrastructure(connectionSettings, _licenseLocator.GetLicense(), _healthReporter, ServiceProviderMode);
        }

        public void Start(TimeSpan discoveryInterval)
        {
            // Intervals under one minute are rejected before any state is changed.
            if (discoveryInterval < TimeSpan.FromMinutes(1))
            {
                throw new ArgumentException("discoveryInterval");
            }

            // When TrySet reports no change, Start leaves the timer and the interval as they are.
            if (m_started.TrySet(true))
            {
                NTrace.post(TraceLevel.info, TID, "Starting HyperV discovery service...");
                try
                {
                    m_discoveryInterval = discoveryInterval;

                    // Created disarmed, then set to fire once at once with no period; each pass
                    // rearms it at its end, so timer-driven passes do not overlap.
                    m_discoveryTimer = new System.Threading.Timer(DiscoverManagementServer, null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
                    m_discoveryTimer.Change(0, System.Threading.Timeout.Infinite);
                    
                    //Subsribe to new license activation event
                    _licenseLocator.OnLicenseChanged += LicenseLocatorOnLicenseChanged;

                    NTrace.post(TraceLevel.info, TID, string.Format("HyperV discovery service now running. discoveryInterval={0}", discoveryInterval));
                }
                catch(Exception)
                {
                    // A failure during setup undoes the start before the exception is rethrown.
                    Stop();
                    throw;
                }
            }
        }

        public void Stop()
        {
            if (m_started.TrySet(false))
            {
                NTrace.post(TraceLevel.info, TID, "Stopping HyperV discovery service...");

                //Unsubsribe from changing license event
                _licenseLocator.OnLicenseChanged -= LicenseLocatorOnLicenseChanged;

                // A pass already running can still finish after this; its rearm step then sees
                // either the cleared flag or the disposed timer.
                DisposeHelper.NullSafeDispose(m_discoveryTimer);
                m_discoveryTimer = null;

                NTrace.post(TraceLevel.info, TID, "HyperV discovery service turned off.");   
            }
        }

        /// <summary>
        /// Timer callback for one discovery pass. Errors are logged, not rethrown, so a failed pass
        /// does not block later ones; the outer finally block schedules the next pass.
        /// </summary>
        private void DiscoverManagementServer(object state)
        {
            bool lockTaken = false;
            try
            {
                // lockTaken records whether the lock was acquired, so the final block releases it
                // only in that case.
                System.Threading.Monitor.TryEnter(m_started, ref lockTaken);
                                                
                //First, it is necessary to remove all stub objects. These objects mean that Hyper-V discovery was finished on all agents 
                //and we can't identify discovery target objects.
                RemoveHyperVStubObjects();

                Microsoft.EnterpriseManagement.ManagementGroupConnectionSettings connSettings = _hvVirtInfrastructure.ConnectionSettings;
                NTrace.post(TraceLevel.info, TID, string.Format("Connection to '{0}'. UserName: {1} ", connSettings.ServerName, connSettings.UserName));

                //Topology discovery
                DiscoverZentariaServerInstance();

                //Data collected. Make a snapshot of the topology
                _hvVirtInfrastructure.PerformDiscovery();
                NTrace.post(TraceLevel.info, TID, string.Format("HyperV topology was collected."));
            }
            catch (Exception ex)
            {
                NTrace.post(TraceLevel.error, TID, ex.ToString());
            }
            finally
            {
                try
                {
                    // Copied to a local because Stop can null the field at any moment; the copy
                    // may already be disposed, which the inner catch covers.
                    var discoveryTimer = m_discoveryTimer;
                    if (m_started && discoveryTimer != null)
                    {
                        //turn next check
                        NTrace.post(TraceLevel.info, TID, "Next HyperV discovery due time: " + m_discoveryInterval.ToString());
                        try
                        {
                            // One-shot again: due after the interval, with a period of -1 ms,
                            // meaning no repeat.
                            discoveryTimer.Change(m_discoveryInterval, TimeSpan.FromMilliseconds(-1));
                        }
                        catch (ObjectDisposedException)
                        {
                            // The service was stopped while this run was finishing.
                        }
                    }
                }
                finally
                {
                    if (lockTaken)
                    {
                        System.Threading.Monitor.Exit(m_started);
                    }
                }
            }
        }

        /// <summary>
        /// Removes every object of the legacy stub class in one incremental discovery commit.
        /// Failures, including a missing pack or class reported by ReadObjects, are logged and
        /// swallowed so the pass continues with discovery.
        /// </summary>
        private void RemoveHyperVStubObjects()
        {
            try
            {
                NTrace.post(TraceLevel.info, TID, string.Format("RemoveHyperVStubObjects enter."));

                Microsoft.EnterpriseManagement.ManagementGroup mgmtGroup = _hvVirtInfrastructure.ManagementGroupConnector.GetManagementGroup();

                var legacyStubs = ManagementGroupConnector.ReadObjects(mgmtGroup, "Cyleno.Virt.Extensions.VMware.BaseDiscovery", "Cyleno.Virt.Extensions.HyperV.Stub");
                //it needs to remove stub hyper-v objects in batch mode because of huge amount of objects we have to deal with

                int total = 0;
                var incrDdata = new Microsoft.EnterpriseManagement.ConnectorFramework.IncrementalDiscoveryData();

                foreach (var stubMObject in legacyStubs)
                {
                    incrDdata.Remove(stubMObject);
                    total++;
                }

                // The commit runs even when nothing was queued; total is used only for the log
                // line.
                incrDdata.Commit(mgmtGroup);

                NTrace.post(TraceLevel.info, TID, string.Format("RemoveHyperVStubObjects leave. Objects has been removed: " + total));
            }
            catch (Exception ex)
            {
                NTrace.post(TraceLevel.error, TID, ex.ToString());
            }

        }

        private void DiscoverZentariaServerInstance()
        {

        }

        /// <summary>
        /// Runs from the license locator's event; exceptions are logged so they do not reach the
        /// code that raised it.
        /// </summary>
        private void LicenseLocatorOnLicenseChanged(IHVLicense license)
        {
            try
            {
                _hvVirtInfrastructure.PerformDiscovery(license);
            }
            catch (Exception ex)
            {
                NTrace.post(TraceLevel.error, TID, ex.ToString());
            }
        }

        /// <summary>
        /// The same instance for the life of the service; readers see whatever the latest discovery
        /// left in it.
        /// </summary>
        public HVInfrastructure HyperVInfrastructureData
        {
            get { return _hvVirtInfrastructure; }
        }
    }
}
