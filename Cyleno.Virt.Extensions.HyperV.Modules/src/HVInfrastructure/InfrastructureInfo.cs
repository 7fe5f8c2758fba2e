/*
 * Plain data holders for Hyper-V infrastructure: disk paths with their kind, snapshots with their
 * VM and parent, VMs, volumes on disks, cluster disk partitions with mount points, and Windows
 * volumes. None has behaviour; all are settable properties. SnapshotInfo alone is a struct, so
 * assigning it copies it, and changing a copy leaves the original as it was.
 */
using System;
using static Cyleno.Virt.Extensions.HyperV.Modules.HVInfrastructure.Enums;

namespace Cyleno.Virt.Extensions.HyperV.Modules.HVInfrastructure
{
    public class DiskPathInfo
    {
        public PathType Type { get; set; }
        public string Path { get; set; }
        public string DiskName { get; set; }
    }

    public struct SnapshotInfo
    {
        public string ID { get; set; }
        public string VMID { get; set; }
        public string Parent { get; set; }
        public DateTime CreationTime { get; set; }
    }

    public class VMInfo
    {
        public string ID { get; set; }
        public string Name { get; set; }
    }

    public class VolumeInfo
    {
        public string ID { get; set; }
        public string DiskID { get; set; }
        public string MountPath { get; set; }
        public string Name { get; set; }
    }

    public class ClusterDiskPartition
    {
        public string VolumeGuid { get; set; }
        public string VolumeLabel { get; set; }
        public string[] MountPoints { get; set; }
    }

    public class WinVolume
    {
        public string DeviceID { get; set; }
        public string Name { get; set; }
        public string Label { get; set; }
        public string DriveLetter { get; set; }
    }
}
