/*
 * Holds one integer setting for each of fifteen data categories, covering clusters, resource
 * pools, sensors, hardware, hosts, datastores and virtual machines. A filter is built one of three
 * ways: getDefaultValues passes a fixed set of numbers, the positional constructor takes all
 * fifteen in a set order, and the dictionary constructor looks each up by name. Every value is
 * fixed once built, as only getters are exposed, and the type is serializable so it can travel
 * inside a Job.
 */
using System;
using System.Collections.Generic;

namespace LandaRia
{
    [Serializable]
    public class DataFilter
    {
        /// <summary>
        /// Backing fields, one per category, declared in the same order as the positional
        /// constructor's parameters.
        /// </summary>
        private int _HostCluster;
        private int _ResourcePool;
        private int _SensorStats;
        private int _HardwareStatus;
        private int _HostProperties;
        private int _HostStatus;
        private int _HostCPUStats;
        private int _HostDiskStats;
        private int _HostNetStats;
        private int _DatastoreStats;
        private int _VirtualMachineProperties;
        private int _VirtualMachineStats;
        private int _VirtualMachineDiskProperties;
        private int _VirtualMachineDiskStats;
        private int _VirtualMachineNetStats;

        /// <summary>
        /// Builds a fresh filter from fixed numbers; argument order must match the positional
        /// constructor exactly, because all fifteen are plain ints and a swapped pair would still
        /// compile. Unlike the dictionary constructor, no category is left at zero here.
        /// </summary>
        public static DataFilter getDefaultValues()
        {
            return new DataFilter(
                1,// HostCluster
                1,// ResourcePool
                5, // SensorStats
                5, // HardwareStatus
                1, // HostProperties
                1, // HostStatus
                3, // HostCPUStats
                3, // HostDiskStats
                4, // HostNetStats
                2, // DatastoreStats
                1, // VirtualMachineProperties
                1, // VirtualMachineStats
                5, // VirtualMachineDiskProperties
                4, // VirtualMachineDiskStats
                8  // VirtualMachineNetStats
                );
        }

        /// <summary>
        /// Read-only accessors; nothing in the type changes a value after construction, so one
        /// instance can be handed to several readers and all see the same values.
        /// </summary>
        public int HostCluster
        {
            get { return _HostCluster; }
        }
        public int ResourcePool
        {
            get { return _ResourcePool; }
        }
        public int SensorStats
        {
            get { return _SensorStats; }
        }
        public int HardwareStatus
        {
            get { return _HardwareStatus; }
        }
        public int HostProperties
        {
            get { return _HostProperties; }
        }
        public int HostStatus
        {
            get { return _HostStatus; }
        }
        public int HostCPUStats
        {
            get { return _HostCPUStats; }
        }
        public int HostDiskStats
        {
            get { return _HostDiskStats; }
        }
        public int HostNetStats
        {
            get { return _HostNetStats; }
        }
        public int DatastoreStats
        {
            get { return _DatastoreStats; }
        }
        public int VirtualMachineProperties
        {
            get { return _VirtualMachineProperties; }
        }
        public int VirtualMachineStats
        {
            get { return _VirtualMachineStats; }
        }
        public int VirtualMachineDiskProperties
        {
            get { return _VirtualMachineDiskProperties; }
        }
        public int VirtualMachineDiskStats
        {
            get { return _VirtualMachineDiskStats; }
        }
        public int VirtualMachineNetStats
        {
            get { return _VirtualMachineNetStats; }
        }

        /// <summary>
        /// Assigns each argument to its field with no range or sign check, so any int, including
        /// zero or a negative, is kept as given.
        /// </summary>
        public DataFilter(int parHostCluster, int parResourcePool, int parSensorStats, int parHardwareStatus, int parHostProperties,
            int parHostStatus, int parHostCPUStats, int parHostDiskStats,
            int parHostNetStats, int parDatastoreStats, int parVirtualMachineProperties, int parVirtualMachineStats, int parVirtualMachineDiskProperties,
            int parVirtualMachineDiskStats, int parVirtualMachineNetStats)
        {
            _HostCluster = parHostCluster;
            _ResourcePool = parResourcePool;
            _SensorStats = parSensorStats;
            _HardwareStatus = parHardwareStatus;
            _HostProperties = parHostProperties;
            _HostStatus = parHostStatus;
            _HostCPUStats = parHostCPUStats;
            _HostDiskStats = parHostDiskStats;
            _HostNetStats = parHostNetStats;
            _DatastoreStats = parDatastoreStats;
            _VirtualMachineProperties = parVirtualMachineProperties;
            _VirtualMachineStats = parVirtualMachineStats;
            _VirtualMachineDiskProperties = parVirtualMachineDiskProperties;
            _VirtualMachineDiskStats = parVirtualMachineDiskStats;
            _VirtualMachineNetStats = parVirtualMachineNetStats;
        }

        /// <summary>
        /// Builds a filter from named settings: each of the fifteen keys is looked up by its exact
        /// name, and a missing key yields 0 rather than the value from getDefaultValues. For
        /// example, a dictionary holding only HostCPUStats = 3 gives HostCPUStats 3 and every other
        /// category 0. Extra keys are ignored. With the dictionary's default comparer names match
        /// case-sensitively, so hostcpustats would not be found; a null dictionary throws on the
        /// first ContainsKey.
        /// </summary>
        public DataFilter(Dictionary<string, int> _collectionSettings)
        {

            _HostCluster = _collectionSettings.ContainsKey("HostCluster") ? _collectionSettings["HostCluster"] : 0;
            _ResourcePool = _collectionSettings.ContainsKey("ResourcePool") ? _collectionSettings["ResourcePool"] : 0;
            _SensorStats = _collectionSettings.ContainsKey("SensorStats") ? _collectionSettings["SensorStats"] : 0;
            _HardwareStatus = _collectionSettings.ContainsKey("HardwareStatus") ? _collectionSettings["HardwareStatus"] : 0;
            _HostProperties = _collectionSettings.ContainsKey("HostProperties") ? _collectionSettings["HostProperties"] : 0;
            _HostStatus = _collectionSettings.ContainsKey("HostStatus") ? _collectionSettings["HostStatus"] : 0;
            _HostCPUStats = _collectionSettings.ContainsKey("HostCPUStats") ? _collectionSettings["HostCPUStats"] : 0;
            _HostDiskStats = _collectionSettings.ContainsKey("HostDiskStats") ? _collectionSettings["HostDiskStats"] : 0;
            _HostNetStats = _collectionSettings.ContainsKey("HostNetStats") ? _collectionSettings["HostNetStats"] : 0;
            _DatastoreStats = _collectionSettings.ContainsKey("DatastoreStats") ? _collectionSettings["DatastoreStats"] : 0;
            _VirtualMachineProperties = _collectionSettings.ContainsKey("VirtualMachineProperties") ? _collectionSettings["VirtualMachineProperties"] : 0;
            _VirtualMachineStats = _collectionSettings.ContainsKey("VirtualMachineStats") ? _collectionSettings["VirtualMachineStats"] : 0;
            _VirtualMachineDiskProperties = _collectionSettings.ContainsKey("VirtualMachineDiskProperties") ? _collectionSettings["VirtualMachineDiskProperties"] : 0;
            _VirtualMachineDiskStats = _collectionSettings.ContainsKey("VirtualMachineDiskStats") ? _collectionSettings["VirtualMachineDiskStats"] : 0;
            _VirtualMachineNetStats = _collectionSettings.ContainsKey("VirtualMachineNetStats") ? _collectionSettings["VirtualMachineNetStats"] : 0;
        }
    }
}
