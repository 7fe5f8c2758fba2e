/*
 * Keeps one lazily opened management group connection and reads discovery objects through it. Each
 * public read first calls CheckConnection, which under a lock replaces a missing or dropped
 * connection with a new one built from the stored settings. ReadObjects resolves a class in a
 * named management pack and returns a reader over its objects. ReadVirtInfrastructure filters the
 * discovery target objects, keeping those still found by a real discovery and deleting the rest in
 * one batch, and wraps the kept ones as HVManagementStub.
 */
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.ConnectorFramework;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;
using Cyleno.ZentaRia.HyperV.Topology;
using Cyleno.EMS.Core.Helpers;
using Microsoft.EnterpriseManagement.Monitoring;
using System.Linq.Expressions;

namespace Cyleno.ZentaRia.HyperV
{
    class ManagementGroupConnector
    {
        /// <summary>
        /// Null until the first CheckConnection, and again after Disconnect.
        /// </summary>
        ManagementGroup _managementGroup;
        ManagementGroupConnectionSettings _connectionSettings;


        readonly object _sync = new object();

        internal ManagementGroupConnector(ManagementGroupConnectionSettings connectionSettings)
        {
            if (connectionSettings == null)
            {
                throw new ArgumentNullException("connectionSettings");
            }

            _connectionSettings = connectionSettings;
            _managementGroup = null;
        }
        
        public string ManagementGroupId
        {
            get
            {
                CheckConnection();
                // The "D" format gives the hyphenated 8-4-4-4-12 form without braces.
                return _managementGroup.Id.ToString("D");
            }
        }

        public bool IsConnected
        {
            get { return _managementGroup != null && _managementGroup.IsConnected; }
        }

        public List<HVManagementStub> ReadHypervData()
        {
            CheckConnection();
            return ReadVirtInfrastructure(_managementGroup);
        }

        /// <summary>
        /// Collects display names of the VMM server objects, skipping null objects and empty names.
        /// Any failure, including a missing pack or class, returns the names gathered before it,
        /// possibly none.
        /// </summary>
        public List<string> ReadVMMServers()
        {
            CheckConnection();
            var dispNames = new List<string>();
            try
            {
                if (_managementGroup != null)
                {
                    var objects = ReadObjects(_managementGroup, "Cyleno.Virt.Extensions.VMware.BaseDiscovery", "Cyleno.Virt.Extensions.HyperV.SCVMMServer");

                    if (objects != null && objects.Count > 0)
                    {
                        foreach (var obj in objects)
                        {
                            if (obj != null && !string.IsNullOrEmpty(obj.DisplayName))
                            {
                                dispNames.Add(obj.DisplayName);
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            return dispNames;
        }

        public ManagementGroup GetManagementGroup()
        {
            CheckConnection();
            return _managementGroup;
        }

        public void Disconnect()
        {
            lock (_sync)
            {
                DisposeHelper.NullSafeDisposeWithTrace<HVInfrastructure>(_managementGroup);
                _managementGroup = null;
            }
        }

        /// <summary>
        /// The lock makes check and replacement one step, so concurrent callers open at most one
        /// new group. The nested lock taken by Disconnect is re-entered by the same thread, which
        /// Monitor allows.
        /// </summary>
        public void CheckConnection()
        {
            lock (_sync)
            {
                if (!IsConnected)
                {
                    Disconnect();
                    _managementGroup = new ManagementGroup(_connectionSettings);
                }
            }
        }

        /// <summary>
        /// Throws HyperVDiscoveryManagementPackNotFoundException when the pack is absent and
        /// HyperVDiscoveryStubObjectClassNotFoundException when the class lookup fails, carrying
        /// the lookup's exception when there was one.
        /// </summary>
        internal static IObjectReader<MonitoringObject> ReadObjects(ManagementGroup managementGroup, string managementPackName, string className)
        {
            var pack = ManagementGroupExt.GetManagementPackByName(managementGroup, managementPackName, false);
            if (pack != null)
            {
                ManagementPackClass classTarget = null;
                ObjectNotFoundException innerException = null;
                try
                {
                    classTarget = managementGroup.EntityTypes.GetClass(className, pack);
                }
                catch (ObjectNotFoundException ex)
                {
                    innerException = ex;
                }

                if (classTarget == null || innerException != null)
                {
                    throw (new HyperVDiscoveryStubObjectClassNotFoundException(className, innerException));
                }

                var mObject = managementGroup.EntityObjects.GetObjectReader<MonitoringObject>(classTarget, ObjectQueryOptions.Default);
                
                return mObject;

            } 
            else
            {
                throw new HyperVDiscoveryManagementPackNotFoundException(managementPackName);
            }
        }

        static List<HVManagementStub> ReadVirtInfrastructure(ManagementGroup managementGroup)
        {
            var objects = ReadObjects(managementGroup, "Cyleno.Virt.Extensions.VMware.BaseDiscovery", "Cyleno.Virt.Extensions.HyperV.DiscoveryTarget");

            // Capacity comes from the reader's full count; filtering may add fewer items than
            // that.
            var stubsWrappers = new List<HVManagementStub>(objects.Count);

            // The filter is lazy: its removals are queued only as this foreach enumerates it, and
            // its batch commit runs after the last item.
            var filteredStubObjecet = RemoveUndiscoveredObjects(managementGroup, objects);
            foreach(var obj in filteredStubObjecet)
            {
                stubsWrappers.Add(new HVManagementStub(obj));
            }

            return stubsWrappers;
        }

        /// <summary>
        /// Iterator that returns an object if any discovery source other than a data modification
        /// still reports it, and otherwise queues it for removal. For example, an object whose only
        /// source is a data modification is removed and not returned. The batch commit runs only if
        /// the caller enumerates to the end.
        /// </summary>
        private static IEnumerable<MonitoringObject> RemoveUndiscoveredObjects(ManagementGroup managementGroup, IEnumerable<MonitoringObject> stubMonitoringObjects)
        {
            //In batch mode. When we delete DiscoveryTarget object the object still exist in MP and can
            //be discovered by older RALVOVEL agent. To avoid this the we fire a DataModification event which not removing the object from MP
            //but we have to explicitly remove this specific object from stubMonitoringObjects here 
            var incrDdata = new IncrementalDiscoveryData();

            foreach (var stubMObject in stubMonitoringObjects)
            {
                var sources = managementGroup.Monitoring.GetDiscoverySources(stubMObject);

                if (sources.Any(a => a.SourceType != DiscoverySourceType.DataModification))
                {
                    //if an object is still discovered by another source, return it
                    yield return stubMObject;
                }
                else
                {
                    //if no other discoveries made. mark an object as required to be deleted
                    incrDdata.Remove(stubMObject);
                }
            }

            //and remove marked in a batch mode
            incrDdata.Commit(managementGroup);
        }

    }
}
