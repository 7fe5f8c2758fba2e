/*
 * Wraps one discovered monitoring object so its properties can be read as typed values and changed
 * through one pending projection. Each property wrapper's SetNewValue stages a write in the
 * projection that GetProjection creates on first use and shares, and only when the value differs
 * from the loaded one. Commit pushes that projection, drops it, and reloads the object and every
 * wrapper, so callers stage several setters before a single Commit. RejectChanges drops staged
 * writes and reloads the same way.
 */
using System;
using Cyleno.EMS.Core.HyperV;
using Cyleno.ZentaRia.HyperV.Topology;
using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.Monitoring;
using MonitoringObject = Microsoft.EnterpriseManagement.Monitoring.MonitoringObject;

namespace Cyleno.ZentaRia.HyperV
{
    #region HVManagementStub Class

    internal sealed class HVManagementStub
    {
        #region HvManagementStub.MonitoringObjectWrapper Class
        /// <summary>
        /// Keeps the object together with its least derived non-abstract class, which property
        /// lookups use; Reconnect replaces both together, so the class always matches the object
        /// held.
        /// </summary>
        private class MonitoringObjectWrapper
        {
            private MonitoringObject _monitoringObject;
            private ManagementPackClass _monitoringObjectClass;

            public MonitoringObjectWrapper(MonitoringObject monitoringObject)
            {
                _monitoringObject = monitoringObject;
                _monitoringObjectClass = monitoringObject.GetLeastDerivedNonAbstractClass();
            }

            public ManagementPackClass ManagementPackClass
            {
                get { return _monitoringObjectClass; }
            }

            public MonitoringObject MonitoringObject
            {
                get { return _monitoringObject; }
            }

            /// <summary>
            /// Fetches a fresh copy of the same object by Id and replaces the held object and
            /// class. When the given group has disconnected, the fetch goes through a new group
            /// opened from its connection settings.
            /// </summary>
            public MonitoringObject Reconnect(ManagementGroup managementGroup)
            {
                if (!managementGroup.IsConnected)
                {
                    managementGroup = new ManagementGroup(managementGroup.ConnectionSettings);
                }

                _monitoringObject = managementGroup.EntityObjects.GetObject<MonitoringObject>(_monitoringObject.Id, ObjectQueryOptions.Default);
                _monitoringObjectClass = _monitoringObject.GetLeastDerivedNonAbstractClass();

                return _monitoringObject;
            }

            public bool TryGetProperty(string propertyName, out EnterpriseManagementSimpleObject simpleObject)
            {
                return _monitoringObject.TryGetProperty(_monitoringObjectClass, propertyName, out simpleObject);
            }

            /// <summary>
            /// Lets the wrapper be passed where a MonitoringObject is expected, as in the
            /// projection constructor in GetProjection.
            /// </summary>
            public static implicit operator MonitoringObject(MonitoringObjectWrapper instance)
            {
                return instance.MonitoringObject;
            }
        }
        #endregion

        #region HvManagementStub.OMSimpleObjectWrapper<T> Class
        /// <summary>
        /// Typed view of one property of the owner's object: reads fall back to DefaultValue when
        /// the stored value is null, and writes go to the owner's shared projection, not to the
        /// loaded value.
        /// </summary>
        private class OMSimpleObjectWrapper<T>
        {
            private readonly HVManagementStub Owner;
            private EnterpriseManagementSimpleObject _simpleObject;

            /// <summary>
            /// Looks the name up through the owner's object wrapper, so the owner's
            /// _monitoringObject must be set before any New call; an unknown name throws and aborts
            /// InitProperties.
            /// </summary>
            public static OMSimpleObjectWrapper<T> New(string propertyName, HVManagementStub hvManagementStub, T defaultValue = default(T))
            {
                EnterpriseManagementSimpleObject simpleObject;
                if(hvManagementStub._monitoringObject.TryGetProperty(propertyName, out simpleObject))
                {
                    return new OMSimpleObjectWrapper<T>(simpleObject, hvManagementStub) {DefaultValue = defaultValue};
                }
                else
                {
                    throw new ArgumentException("propertyName");
                }
            }

            private OMSimpleObjectWrapper(EnterpriseManagementSimpleObject simpleObject, HVManagementStub owner)
            {
                _simpleObject = simpleObject;
                Owner = owner;
                // The object initializer in New runs after this, so the default passed to New
                // replaces this one.
                DefaultValue = default(T);
            }

            public T DefaultValue { get; set; } 

            public T Value
            {
                // Example: Sockets with a null stored value and default 0 returns 0. String
                // wrappers created without a default have a null DefaultValue, so Value can still
                // be null; that is why Id and HostName add their own fallback.
                get { return (T)(_simpleObject.Value ?? DefaultValue); }
            }
            public bool SetNewValue(T newValue)
            {
                // Compares against the value loaded at the last reload, not against earlier staged
                // writes. Equal values write nothing and return false; a change stays staged until
                // the owner commits.
                if (!Value.Equals(newValue))
                {
                    EnterpriseManagementObjectProjection projection = Owner.GetProjection();
                    projection.Object[_simpleObject.Type].Value = newValue;

                    return true;
                    
                }

                return false;
            }

            public static implicit operator T(OMSimpleObjectWrapper<T> instance)
            {
                return instance.Value;
            }
        }
        #endregion

        MonitoringObjectWrapper _monitoringObject;
        OMSimpleObjectWrapper<string> _idProperty;
        OMSimpleObjectWrapper<string> _hostNameProperty;
        OMSimpleObjectWrapper<string> _clusterNameProperty;
        OMSimpleObjectWrapper<string> _VMMNameProperty;
        OMSimpleObjectWrapper<int> _socketsProperty;
        OMSimpleObjectWrapper<int> _stateProperty;
        OMSimpleObjectWrapper<string> _veServerProperty;
        OMSimpleObjectWrapper<string> _lsigProperty;
        OMSimpleObjectWrapper<string> _timeStampProperty;
        OMSimpleObjectWrapper<string> _objectStateProperty;
        OMSimpleObjectWrapper<string> _parentHealthServiceProperty;
        OMSimpleObjectWrapper<string> _veVersion;
        /// <summary>
        /// Staged changes for the object; null means nothing is staged. It is set by GetProjection
        /// and cleared by Commit and RejectChanges.
        /// </summary>
        EnterpriseManagementObjectProjection _projection;

        public HVManagementStub(MonitoringObject monitoringObject)
        {
            if (monitoringObject == null)
            {
                throw new ArgumentNullException("monitoringObject");
            }
            _monitoringObject = new MonitoringObjectWrapper(monitoringObject);
            InitProperties();
        }

        /// <summary>
        /// Rebuilt after each reload so that SetNewValue compares against the newest stored values;
        /// every name must exist on the object's class, or construction throws.
        /// </summary>
        private void InitProperties()
        {
            _idProperty = OMSimpleObjectWrapper<string>.New("id", this);
            _hostNameProperty = OMSimpleObjectWrapper<string>.New("HostName", this);
            _clusterNameProperty = OMSimpleObjectWrapper<string>.New("ClusterName", this);
            _VMMNameProperty = OMSimpleObjectWrapper<string>.New("VMMName", this);
            _socketsProperty = OMSimpleObjectWrapper<int>.New("Sockets", this, 0);
            _stateProperty = OMSimpleObjectWrapper<int>.New("State", this, 0);
            _veServerProperty = OMSimpleObjectWrapper<string>.New("VEServer", this, string.Empty);
            _lsigProperty = OMSimpleObjectWrapper<string>.New("LSig", this, string.Empty);
            // WriteTimeStamp writes the date to Key1 and SetStateProperty writes the state to
            // Key2, both as Base64 UTF-8 text.
            _timeStampProperty = OMSimpleObjectWrapper<string>.New("Key1", this, string.Empty);
            _objectStateProperty = OMSimpleObjectWrapper<string>.New("Key2", this, string.Empty);
            _parentHealthServiceProperty = OMSimpleObjectWrapper<string>.New("ParentHealthServices", this, string.Empty);
            _veVersion = OMSimpleObjectWrapper<string>.New("VEVersion", this, string.Empty);
        }

        public string Id { get { return _idProperty.Value ?? string.Empty; } }
        public string HostName { get { return _hostNameProperty.Value ?? string.Empty; } }
        public string ClusterName { get { return _clusterNameProperty.Value ?? string.Empty; } }
        public string VMMName { get { return _VMMNameProperty.Value ?? string.Empty; } }
        public int Sockets { get { return _socketsProperty; } }
        public string VEServer { get { return _veServerProperty; } }
        public string LSig { get { return _lsigProperty; } }
        internal OMStateProperty State { get { return (OMStateProperty)_stateProperty.Value; } }
        public string ParentHealthService { get { return _parentHealthServiceProperty; } }
        public string VEversion { get { return _veVersion; } }

        /// <summary>
        /// Stages the Base64 text of the state's number in Key2 and the number itself in State. The
        /// result reflects only the State write; for example, a state with value 2 stages Base64 of
        /// "2" and 2, and returns true only if the loaded State was not 2.
        /// </summary>
        internal bool SetStateProperty(OMStateProperty state)
        {
            _objectStateProperty.SetNewValue(Cyleno.EMS.Core.Helpers.Base64Utils.ToBase64UTF8String(((int)state).ToString()));
            return _stateProperty.SetNewValue((int)state);
        }

        internal void SetOwnership(OwnershipToken token)
        {
            _veServerProperty.SetNewValue(token.ComputerName);
            _lsigProperty.SetNewValue(token.LSig);
            _veVersion.SetNewValue(token.VEversion.ToString());
        }

        /// <summary>
        /// Keeps only the UTC date, formatted with the invariant culture, so after that day's value
        /// is committed, further calls on the same UTC day stage nothing.
        /// </summary>
        internal void WriteTimeStamp()
        {
            var now = DateTime.UtcNow;
            _timeStampProperty.SetNewValue(Cyleno.EMS.Core.Helpers.Base64Utils.ToBase64UTF8String(now.Date.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Returns true only when staged changes were saved. On a collision it reloads and returns
        /// false, so the caller can stage again against current values. The projection is cleared
        /// in every case, including when an exception propagates.
        /// </summary>
        internal bool Commit()
        {
            if (_projection != null)
            {
                try
                {
                    _projection.Commit();
                    RefreshPropertyValues();
                    return true;
                }
                catch (DiscoveryDataModificationCollisionException)
                {
                    RefreshPropertyValues();
                }
                finally
                {
                    _projection = null;
                }
            }

            return false;
        }

        internal void RejectChanges()
        {
            _projection = null;
            Reconnect();
            InitProperties();
        }

        /// <summary>
        /// Built from the object held at the moment of the first staged write, through the
        /// wrapper's implicit conversion, and reused by all later writes.
        /// </summary>
        internal EnterpriseManagementObjectProjection GetProjection()
        {
            if (_projection == null)
            {
                _projection = new EnterpriseManagementObjectProjection(_monitoringObject);
            }

            return _projection;
        }

        private void RefreshPropertyValues()
        {
            Reconnect();
            InitProperties();
        }

        private void Reconnect()
        {
            _monitoringObject.Reconnect(_monitoringObject.MonitoringObject.ManagementGroup);
        }

        internal NodeId VmmId
        {
            get
            {
                return new NodeId(HVNodeType.VMMServer, VMMName);
            }
        }

        internal NodeId ClusterId
        {
            get
            {
                return new NodeId(HVNodeType.HyperVCluster, ClusterName);
            }
        }

    }
    #endregion
}
