/*
 * Links failover-cluster physical disk resources to the volumes on them by reading the
 * root\mscluster WMI namespace. MapDisksToVolumes first collects the names and ids of the disk
 * resources. It then loads partitions through getDiskPartitions, keyed by their WMI path. Last, it
 * walks the resource-to-partition associations, joining each one by resource name on one side and
 * by partition path on the other. GetDiskPartitions is a separate flat listing of partition GUIDs,
 * labels and mount points. The public methods swallow every exception and return whatever they had
 * collected, so an empty result can mean either no cluster data or a failed query.
 */
using Cyleno.Virt.Extensions.HyperV.Modules.HVInfrastructure;
using System.Collections.Generic;
using System.Management;

namespace Cyleno.Virt.Extensions.HyperV.Modules.Helpers
{
    public static class ClusterWMIHelper
    {
        /// <summary>
        /// Returns a map from cluster disk resource Id to the volumes on that disk, with each
        /// VolumeInfo carrying that Id in DiskID. Two joins are needed because an association row
        /// names the disk resource by Name and the partition by object path, while the result is
        /// keyed by resource Id.
        /// </summary>
        public static Dictionary<string, List<VolumeInfo>> MapDisksToVolumes()
        {
            // Filled as associations are matched, so an exception midway still returns the entries
            // added before it.
            var map = new Dictionary<string, List<VolumeInfo>>();
            
            try
            {
                using (var searcher = new ManagementObjectSearcher("root\\mscluster", "select * from MSCluster_Resource where Type='Physical Disk'"))
                {
                    using (var groupToDiskSearcher = new ManagementObjectSearcher("root\\mscluster", "SELECT * FROM MSCluster_ResourceToDiskPartition"))
                    {
                        var clusterDisks = new Dictionary<string, string>();
                        // Partitions are loaded before either query is enumerated.
                        // getDiskPartitions has no catch of its own, so any failure in it, such as
                        // a repeated partition Path, ends here with an empty map.
                        var dps = getDiskPartitions();
                        if (searcher != null)
                        {
                            using (var collection = searcher.Get())
                            {
                                foreach (ManagementBaseObject mo in collection)
                                {
                                    try
                                    {
                                        string Id = "";
                                        string Name = "";

                                        PropertyData pdata = mo.Properties["Id"];
                                        if (pdata != null &&
                                            pdata.Value != null)
                                            Id = pdata.Value.ToString();
                                        pdata = mo.Properties["Name"];
                                        if (pdata != null &&
                                            pdata.Value != null)
                                            Name = pdata.Value.ToString();
                                        
                                        // Resources lacking an Id or a Name are skipped. When two
                                        // resources share a Name, the first one's Id is kept.
                                        if(Id != string.Empty && Name != string.Empty && !clusterDisks.ContainsKey(Name))
                                            clusterDisks.Add(Name, Id);
                                    }
                                    finally
                                    {
                                        if (mo != null) mo.Dispose();
                                    }
                                }
                            }
                            
                            // Without any disk resource no association could match, so the
                            // association query is not enumerated.
                            if (clusterDisks.Keys.Count > 0
                                && groupToDiskSearcher != null)
                            {
                                using (var collection = groupToDiskSearcher.Get())
                                {
                                    foreach (ManagementBaseObject mo in collection)
                                    {
                                        try
                                        {
                                            string DiskInstanceId = "";
                                            // Disk Instance ID
                                            var pdata = mo.Properties["GroupComponent"];
                                            if (pdata != null &&
                                                pdata.Value != null)
                                            {
                                                // The group reference is a WMI object path. For a
                                                // value such as MSCluster_Resource.Name="Disk 1",
                                                // the split on '=' gives two parts, and trimming the
                                                // quotes leaves Disk 1.
                                                var diskString = pdata.Value.ToString();
                                                var diskName = "";
                                                if (diskString.Contains("="))
                                                {
                                                    var diskSplitted = diskString.Split('=');
                                                    // A reference containing more than one '=' splits
                                                    // into more than two parts and is skipped, which
                                                    // leaves the association unmatched.
                                                    if (diskSplitted.Length == 2)
                                                    {
                                                        // trim disk name
                                                        diskName = diskSplitted[1].Trim('\"');
                                                        if (clusterDisks.ContainsKey(diskName))
                                                        {
                                                            DiskInstanceId = clusterDisks[diskName];
                                                        }
                                                    }
                                                }
                                            }

                                            // Associations whose group is not a known physical
                                            // disk resource are dropped here, before the partition
                                            // side is read.
                                            if (DiskInstanceId != "")
                                            {
                                                var partitionString = "";
                                                // Partition
                                                pdata = mo.Properties["PartComponent"];
                                                if (pdata != null &&
                                                    pdata.Value != null)
                                                {
                                                    var partitionPath = pdata.Value.ToString();
                                                    if (partitionPath.Contains("="))
                                                    {
                                                        // The partition reference is cut the same way. Its
                                                        // doubled backslashes are then collapsed to single
                                                        // ones so that it can equal a Path key from
                                                        // getDiskPartitions. A reference not found there is
                                                        // dropped.
                                                        var partitionSplitted = partitionPath.Split('=');
                                                        if (partitionSplitted.Length == 2)
                                                        {
                                                            // trim partition path
                                                            partitionString = partitionSplitted[1].Trim('\"').Replace("\\\\", "\\");
                                                            if (dps.ContainsKey(partitionString))
                                                            {
                                                                var volume = dps[partitionString];
                                                                // The VolumeInfo stored in dps is changed in place,
                                                                // so the object in the result is that same instance
                                                                // with DiskID set.
                                                                volume.DiskID = DiskInstanceId;
                                                                // Volumes are grouped under their disk Id, and the
                                                                // list is created when the first volume for that
                                                                // disk is seen.
                                                                if (map.ContainsKey(DiskInstanceId))
                                                                {
                                                                    map[DiskInstanceId].Add(volume);
                                                                }
                                                                else
                                                                {
                                                                    var list = new List<VolumeInfo>();
                                                                    list.Add(volume);
                                                                    map.Add(DiskInstanceId, list);
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        finally
                                        {
                                            if (mo != null) mo.Dispose();
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch { }
            return map;
        }

        /// <summary>
        /// Lists every MSCluster_DiskPartition row with its volume GUID, label and mount points.
        /// Unlike MapDisksToVolumes, it does not filter by disk or join to resources. Any exception
        /// is swallowed and the rows read so far are returned.
        /// </summary>
        public static List<ClusterDiskPartition> GetDiskPartitions()
        {
            var list = new List<ClusterDiskPartition>();
            
            try
            {
                using (var searcher = new ManagementObjectSearcher("root\\mscluster", "SELECT VolumeGuid, VolumeLabel, MountPoints FROM MSCluster_DiskPartition"))
                {
                    if (searcher != null)
                    {
                        using (var collection = searcher.Get())
                        {
                            if (collection != null)
                            {
                                foreach (ManagementBaseObject wmiObject in collection)
                                {
                                    var itemToAdd = new ClusterDiskPartition();
                                    PropertyData pdata = wmiObject.Properties["VolumeGuid"];
                        
                                    if (pdata != null &&
                                        pdata.Value != null)
                                        itemToAdd.VolumeGuid = pdata.Value.ToString();
                                    pdata = wmiObject.Properties["VolumeLabel"];
                        
                                    if (pdata != null &&
                                        pdata.Value != null)
                                        itemToAdd.VolumeLabel = pdata.Value.ToString();
                                    pdata = wmiObject.Properties["MountPoints"];
                        
                                    // MountPoints is copied only when WMI returns it as a string
                                    // array; otherwise it is left unset.
                                    if (pdata != null &&
                                        pdata.Value != null &&
                                        pdata.Value is string[])
                                        itemToAdd.MountPoints = pdata.Value as string[];
                        
                                    // A row is added even when all three properties were missing.
                                    list.Add(itemToAdd);
                                }
                            }
                        }
                    }
                }
            }
            catch { }

            return list;
        }
        
        /// <summary>
        /// Builds a lookup from partition Path to a VolumeInfo. Its ID is that Path, its MountPath
        /// the first mount point, and its Name the last backslash-separated part of that mount
        /// point. It has no try block, so errors reach the caller.
        /// </summary>
        private static Dictionary<string, VolumeInfo> getDiskPartitions()
        {
            var dict = new Dictionary<string, VolumeInfo>();
            
            using (var clusterPartSearcher = new ManagementObjectSearcher("root\\mscluster", "SELECT * FROM MSCluster_DiskPartition"))
            {
                if (clusterPartSearcher != null)
                {
                    using (var collection = clusterPartSearcher.Get())
                    {
                        foreach (ManagementObject partition in collection)
                        {
                            using (partition)
                            {
                                string partPath = "";
                                string partId = "";
                                string partName = "";
                                
                                // Path
                                var prop = partition.Properties["Path"];
                                if (prop != null &&
                                    prop.Value != null)
                                {
                                    partPath = prop.Value.ToString();
                                }

                                // Mount Points
                                prop = partition.Properties["MountPoints"];
                                if (prop != null
                                    && prop.Value != null &&
                                    prop.Value is string[])
                                {
                                    var mps = prop.Value as string[];
                                    // Only the first mount point is used. For
                                    // C:\ClusterStorage\Volume1 the split yields Volume1 as Name.
                                    // For a drive root such as X:\ the last part is empty, so Name
                                    // is empty, and a mount point without a backslash also leaves
                                    // Name empty.
                                    if (mps.Length > 0)
                                    {
                                        // only the first one will be available anyway
                                        partName = mps[0];
                                        if (partName != "" && partName.Contains("\\"))
                                        {
                                            var spl = partName.Split('\\');
                                            if (spl.Length > 0)
                                            {
                                                partId = spl[spl.Length - 1];
                                            }
                                        }
                                    }
                                }
                                // Partitions without a Path or a mount point are left out. Add
                                // throws if two rows share a Path.
                                if (partPath != "" && partName != "")
                                    dict.Add(partPath, new VolumeInfo() { ID = partPath, MountPath = partName, Name = partId });
                            }
                        }
                    }
                }
            }

            return dict;
        }
    }
}
