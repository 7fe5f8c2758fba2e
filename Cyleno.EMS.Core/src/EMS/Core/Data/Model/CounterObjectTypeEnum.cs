/*
 * Flag set of counter object kinds in which each member is a distinct single bit from 1 << 0 to 1
 * << 15, so kinds combine with |: HostCPUStats | HostNetStats gives 64 + 256 = 320.
 */
using System;

namespace Cyleno.EMS.Core.Data.Model
{
    [Flags]
    public enum CounterObjectTypeEnum
    {
        HostCluster = (1 << 0),
        ResourcePool = (1 << 1),
        SensorStats = (1 << 2),
        HardwareStatus = (1 << 3),

        HostProperties = (1 << 4),
        HostStatus = (1 << 5),
        HostCPUStats = (1 << 6),
        HostDiskStats = (1 << 7),
        HostNetStats = (1 << 8),
        DatastoreStats = (1 << 9),

        VirtualMachineProperties = (1 << 10),

        VirtualMachineStats = (1 << 11),
        VirtualMachineDiskProperties = (1 << 12),
        VirtualMachineDiskStats = (1 << 13),
        VirtualMachineNetStats = (1 << 14),

        EnableFanSensors = (1 << 15)
    }
}
