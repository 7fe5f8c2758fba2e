/*
 * Reads Hyper-V configuration and host CPU data through WMI and turns each query's rows into
 * simple result objects. Most methods run one independent query. GetVMDiskPaths is the combined
 * path: it takes the VM IDs from GetVMIDs, reads all snapshots once through getVMSnapshots, and
 * then, for each VM, keeps the virtual hard disk rows whose InstanceID prefix names that VM or one
 * of its snapshots. The class has no fields, so calls share no state and can come in any order.
 * Each ManagementObject row is disposed as soon as it has been read.
 */
using System;
using Cyleno.Virt.Extensions.HyperV.Modules.HVInfrastructure;
using static Cyleno.Virt.Extensions.HyperV.Modules.HVInfrastructure.Enums;
using System.Collections.Generic;
using System.Diagnostics;
using System.Management;

namespace Cyleno.Virt.Extensions.HyperV.Modules.Helpers
{
    /// <summary>
    /// Reads Hyper-V data from root\virtualization\v2 and CPU and counter data from root\cimv2.
    /// Failures are written to the Application event log and give partial or empty results.
    /// </summary>
    public static class HVWMIHelper
    {
        /// <summary>
        /// Returns virtual hard disk paths per VM ID. A VM is included only if at least one disk
        /// was found for it. Failures are logged per VM, and the loop moves on to the next VM.
        /// </summary>
        public static Dictionary<string, List<DiskPathInfo>> GetVMDiskPaths()
        {
            // result is never null. If the VM ID query fails, it comes back empty rather than
            // throwing.
            var result = new Dictionary<string, List<DiskPathInfo>>();
            // The host's own Msvm_ComputerSystem entry is in this list too. It gets an entry in
            // result only if some disk's InstanceID prefix equals its Name.
            var vmIds = GetVMIDs();
            if (vmIds != null &&
                vmIds.Count > 0)
            {
                // Snapshots are read once and shared across all VMs, rather than queried per VM.
                var vmsSnapshots = getVMSnapshots();
                
                // Each VM has its own try block, so a query or parse error for one VM drops only
                // that VM's disks.
                foreach (var vmId in vmIds)
                {
                    // Every disk of a VM that has any snapshot is marked Snapshot, including its
                    // base disk. This is a per-VM flag, not a per-disk one.
                    var isSnapshotActive = false;
                    // snaps starts as an empty list, so the later Find has a list to search even
                    // for a VM with no snapshots. In that case only an exact match on the VM ID
                    // can select a disk.
                    var snaps = new List<SnapshotInfo>();
                    if (vmsSnapshots != null &&
                        vmsSnapshots.Count > 0 &&
                        vmsSnapshots.ContainsKey(vmId))
                    {
                        // Only this VM's own snapshots are searched, so a disk owned by another
                        // VM's snapshot never matches here.
                        snaps = vmsSnapshots[vmId];
                        if(snaps.Count > 0)
                            isSnapshotActive = true;
                    }
                    // A fresh list for each VM, so disks from one VM never carry over into the
                    // next VM's entry.
                    var diskpaths = new List<DiskPathInfo>();
                    try
                    {
                        // The full VHD settings query runs again for every VM, and each run keeps
                        // only the rows whose owner matches that VM.
                        using (var searcher = new ManagementObjectSearcher("root\\virtualization\\v2",
                            "SELECT * FROM msvm_StorageAllocationSettingdata WHERE ResourceSubType = 'Microsoft:Hyper-V:Virtual Hard Disk'"))
                        {
                            if (searcher != null)
                            {
                                using (var collection = searcher.Get())
                                {
                                    // Rows that do not match this VM are still enumerated and
                                    // disposed. Every VM scans the complete set of VHD rows.
                                    foreach (ManagementObject searchObject in collection)
                                    {
                                        using (searchObject)
                                        {
                                            // get Instance ID
                                            var pdata = searchObject.Properties["InstanceID"];
                                            if (pdata != null &&
                                                pdata.Value != null)
                                            {
                                                var instanceId = pdata.Value.ToString();

                                                // An InstanceID without a backslash has no owner
                                                // prefix, and that row is ignored.
                                                if (instanceId.Contains("\\"))
                                                {
                                                    var splitted1 = instanceId.Split('\\');
                                                    if (splitted1.Length > 1)
                                                    {
                                                        // The InstanceID prefix before the first backslash
                                                        // names the owning VM or snapshot settings, with
                                                        // "Microsoft:" stripped. Snapshot IDs are compared
                                                        // ignoring case, but the VM ID comparison is exact.
                                                        var snap = splitted1[0];
                                                        // For a made-up InstanceID "Microsoft:ABC\DEF",
                                                        // splitted1[0] is "Microsoft:ABC" and cleanId is
                                                        // "ABC". The disk is kept if vmId is "ABC" or if one
                                                        // of this VM's snapshots has ID "abc" in any case.
                                                        var cleanId = snap.Replace("Microsoft:", "");
                                                        var snapshot = snaps.Find(x => x.ID.ToLower() == cleanId.ToLower());
                                                        // Find returns default(SnapshotInfo) when nothing
                                                        // matches. A null ID then counts as no match, which
                                                        // only holds if SnapshotInfo is a value type.
                                                        if (cleanId == vmId || !String.IsNullOrEmpty(snapshot.ID))
                                                        {
                                                            // this is a VHD belonging to a VM or snapshot
                                                            var newPath = new DiskPathInfo();
                                                            
                                                            
                                                            newPath.Type = isSnapshotActive ? PathType.Snapshot : PathType.Base;

                                                            // get HostResource
                                                            pdata = searchObject.Properties["HostResource"];
                                                            var p = "";
                                                            if (pdata != null &&
                                                            pdata.Value != null &&
                                                            pdata.Value is string[])
                                                            {
                                                                // Only the first HostResource entry is used as the
                                                                // disk path. A disk with no HostResource array is
                                                                // skipped.
                                                                p = (pdata.Value as string[])[0];
                                                                // Path holds the full host file path exactly as WMI
                                                                // reports it. Only DiskName is shortened.
                                                                newPath.Path = p;
                                                                // getShortName keeps the text after the last
                                                                // backslash, so "D:\VMs\a.vhdx" gives DiskName
                                                                // "a.vhdx".
                                                                newPath.DiskName = getShortName(p);
                                                                // A disk is added only once Type, Path and DiskName
                                                                // have all been set. Two rows with the same path
                                                                // both appear, because there is no duplicate check.
                                                                diskpaths.Add(newPath);
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        // The key is assigned rather than added, so a VM ID that appears twice in
                        // vmIds replaces its earlier list instead of throwing.
                        if(diskpaths.Count > 0)
                            result[vmId] = diskpaths;
                    }
                    catch (Exception e)
                    {
                        try
                        {
                            // Any failure of the event log write is itself swallowed, so the loop
                            // still moves on to the next VM.
                            EventLog.WriteEntry("Cyleno Managed Module", "Cannot read WMI: " + e.Message);
                        }
                        catch { }
                    }
                }
            }
            return result;
        }
        
        /// <summary>
        /// Lists the Name of every Msvm_ComputerSystem. That includes the host's own entry, and an
        /// empty string where Name is missing.
        /// </summary>
        public static List<string> GetVMIDs()
        {
            // If the query fails midway, the names read so far are still returned. If it fails at
            // the start, the list is empty, never null.
            var id = new List<string>();
            try
            {
                using (var searcher = new ManagementObjectSearcher("root\\virtualization\\v2", "select * from Msvm_ComputerSystem"))
                {
                    if (searcher != null)
                    {
                        using (var collection = searcher.Get())
                        {
                            // Names are added in the order WMI enumerates the rows. No sorting or
                            // de-duplication is done.
                            foreach (ManagementObject instance in collection)
                            {
                                using (instance)
                                {
                                    PropertyData pdata = instance.Properties["Name"];
                                    // A row without a Name still adds an empty string. In
                                    // GetVMDiskPaths that ID would match a disk whose InstanceID
                                    // begins with a backslash, since the prefix before it is then
                                    // also empty.
                                    string _id = "";
                                    if (pdata != null &&
                                        pdata.Value != null)
                                        _id = pdata.Value.ToString();
                                    id.Add(_id);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                try
                {
                    EventLog.WriteEntry("Cyleno Managed Module", "Cannot read WMI: " + e.Message);
                }
                catch { }
            }
            return id;
        }
        
        /// <summary>
        /// Returns the MaxClockSpeed of the last processor enumerated, or -1 if none could be read.
        /// A value that does not parse as an int leaves the earlier value and logs the error.
        /// </summary>
        public static int GetHost1CoreCPUMhz()
        {
            // -1 is what callers see when there are no processor rows, when MaxClockSpeed is
            // missing on every row, or when the query fails before any value is parsed.
            int cpu = -1;
            try
            {
                using (var searcher = new ManagementObjectSearcher("root\\cimv2", "select MaxClockSpeed from Win32_Processor"))
                {
                    if (searcher != null)
                    {
                        using (var collection = searcher.Get())
                        {
                            // Each processor overwrites cpu, so the last row wins. With two
                            // sockets enumerated as 2400 then 2600, the result is 2600.
                            foreach (ManagementObject instance in collection)
                            {
                                using (instance)
                                {
                                    PropertyData pdata = instance.Properties["MaxClockSpeed"];
                        
                                    if (pdata != null &&
                                        pdata.Value != null)
                                        cpu = int.Parse(pdata.Value.ToString());
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                try
                {
                    EventLog.WriteEntry("Cyleno Managed Module", "Cannot read WMI: " + e.Message);
                }
                catch { }
            }

            return cpu;
        }

        /// <summary>
        /// Lists every Msvm_ComputerSystem as a VMInfo, the host's own entry included. Missing Name
        /// or ElementName properties are left unset.
        /// </summary>
        public static List<VMInfo> GetVMs()
        {
            // If the query fails partway, the VMInfo objects built so far are still returned.
            var vms = new List<VMInfo>();
            try
            {
                using (var searcher = new ManagementObjectSearcher("root\\virtualization\\v2", "select * from Msvm_ComputerSystem"))
                {
                    if (searcher != null)
                    {
                        using (var collection = searcher.Get())
                        {
                            foreach (ManagementObject instance in collection)
                            {
                                using (instance)
                                {
                                    // One VMInfo per row, added even when both Name and
                                    // ElementName are missing.
                                    var vm = new VMInfo();
                                    PropertyData pdata = instance.Properties["Name"];
                                    if (pdata != null &&
                                        pdata.Value != null)
                                        vm.ID = pdata.Value.ToString();
                                    pdata = instance.Properties["ElementName"];
                                    if (pdata != null &&
                                        pdata.Value != null)
                                        vm.Name = pdata.Value.ToString();
                                    // Rows are kept in enumeration order. The host entry is not
                                    // filtered out, so callers must tell it apart themselves.
                                    vms.Add(vm);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                try
                {
                    EventLog.WriteEntry("Cyleno Managed Module", "Cannot read WMI: " + e.Message);
                }
                catch { }
            }
            return vms;
        }

        /// <summary>
        /// Works out which Hyper-V storage counter classes exist, in order: RTM, then R2, then
        /// vNext. Each later check runs only if the earlier one gave the result it depends on. A
        /// query that fails counts as the class being absent.
        /// </summary>
        public static HVPerfVersion GetHVPerfVersion() 
        {
            
            // The RTM counter class name. Its presence alone decides the RTM result.
            const string rtmWmiQuery = "SELECT Name FROM Win32_PerfFormattedData_StorageStats_HyperVVirtualStorageDevice";
            const string r2WmiQuery = "SELECT Name FROM Win32_PerfFormattedData_Counters_HyperVVirtualStorageDevice";
            // Selects only Latency, so a host whose R2 class lacks that property makes this query
            // fail or return no value, and the result stays R2.
            const string r2LatencyWmiQuery = "SELECT Latency FROM Win32_PerfFormattedData_Counters_HyperVVirtualStorageDevice";

            // Unknown survives to the end only if none of the three checks finds a row with the
            // property it needs.
            var version = HVPerfVersion.Unknown;
            
            // check RTM
            try
            {
                using (var searcher = new ManagementObjectSearcher("root\\cimv2", rtmWmiQuery))
                {
                    if (searcher != null)
                    {
                        using (var collection = searcher.Get())
                        {
                            foreach (ManagementObject instance in collection)
                            {
                                using (instance)
                                {
                                    var nameProp = instance.Properties["Name"];
                                    if (nameProp != null &&
                                        nameProp.Value != null)
                                    {
                                        // Once RTM is set, the R2 check is skipped because it runs
                                        // only on Unknown, and the vNext check is skipped because
                                        // it runs only on R2.
                                        version = HVPerfVersion.RTM;
                                        // One instance with a Name is enough proof that the class
                                        // exists.
                                        break;
                                    }

                                }
                            }
                        }
                    }
                }
            }
            catch
            {
            }
            
            // check R2
            try
            {
                // Reached with Unknown only when the RTM class was absent, returned no rows, or
                // its query threw into the empty catch above.
                if (version == HVPerfVersion.Unknown)
                {
                    using (var searcher = new ManagementObjectSearcher("root\\cimv2", r2WmiQuery))
                    {
                        if (searcher != null)
                        {
                            using (var collection = searcher.Get())
                            {
                                foreach (ManagementObject instance in collection)
                                {
                                    using (instance)
                                    {
                                        var nameProp = instance.Properties["Name"];
                                        if (nameProp != null &&
                                            nameProp.Value != null)
                                        {
                                            // R2 is set on the first row that has a Name. It is
                                            // the only value that lets the vNext check below run.
                                            version = HVPerfVersion.R2;
                                            break;
                                        }

                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
            }
            
            // check vNext (R2 with latency)
            try
            {
                // vNext is tested only on hosts already found to be R2, because it is the R2 class
                // with an added Latency property.
                if (version == HVPerfVersion.R2)
                {
                    // Any exception here is swallowed, so a failed Latency query leaves the
                    // earlier R2 result in place.
                    using (var searcher = new ManagementObjectSearcher("root\\cimv2", r2LatencyWmiQuery))
                    {
                        if (searcher != null)
                        {
                            using (var collection = searcher.Get())
                            {
                                foreach (ManagementObject instance in collection)
                                {
                                    using (instance)
                                    {
                                        var x = instance.Properties["Latency"];
                                        if (x != null &&
                                            x.Value != null)
                                        {
                                            // vNext replaces R2 on the first row that carries a
                                            // Latency value.
                                            version = HVPerfVersion.vNext;
                                            break;
                                        }

                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            // For example, an RTM-only host gives RTM, an R2 host without Latency gives R2, an R2
            // host with Latency gives vNext, and a host with none of these classes gives Unknown.
            return version;
        }
        
        /// <summary>
        /// Groups snapshot settings by the VM ID they belong to. Only rows whose VirtualSystemType
        /// contains "Snapshot" are kept.
        /// </summary>
        public static Dictionary<string, List<SnapshotInfo>> getVMSnapshots() {
            // Keys are VirtualSystemIdentifier values. Each list holds that VM's snapshots in
            // enumeration order.
            var result = new Dictionary<string, List<SnapshotInfo>>();
            try
            {
                // All settings rows are fetched, and snapshots are picked out in code by
                // VirtualSystemType rather than by a WHERE clause.
                using (var searcher = new ManagementObjectSearcher("root\\virtualization\\v2",
                    "SELECT InstanceId, Parent, CreationTime, VirtualSystemType, VirtualSystemIdentifier FROM Msvm_VirtualSystemSettingData"))
                {
                    if (searcher != null)
                    {
                        using (var collection = searcher.Get())
                        {
                            if (collection != null)
                            {
                                foreach (ManagementObject instance in collection)
                                {
                                    using (instance)
                                    {
                                        var instanceIdProp = instance.Properties["InstanceId"];
                                        var parentProp = instance.Properties["Parent"];
                                        var creationTimeProp = instance.Properties["CreationTime"];
                                        
                                        // type
                                        var typeProp = instance.Properties["VirtualSystemType"];

                                        // vmid
                                        var vmidProp = instance.Properties["VirtualSystemIdentifier"];

                                        if (typeProp != null &&
                                            typeProp.Value != null)
                                        {
                                            // The later "Snapshot" test on this text is
                                            // case-sensitive.
                                            var type = typeProp.Value.ToString();

                                            if (vmidProp != null &&
                                                vmidProp.Value != null)
                                            {
                                                var vmid = vmidProp.Value.ToString();

                                                // Rows with an empty VM identifier, and every
                                                // non-snapshot settings row such as a realized VM,
                                                // are skipped here.
                                                if (vmid != String.Empty && type.Contains("Snapshot"))
                                                {
                                                    // only add snapshot types
                                                    var newSnap = new SnapshotInfo();
                                                    newSnap.VMID = vmid;
                                                    if (instanceIdProp != null &&
                                                        instanceIdProp.Value != null)
                                                    {
                                                        // "Microsoft:" is stripped so the ID matches the
                                                        // InstanceID prefixes that GetVMDiskPaths builds.
                                                        newSnap.ID = instanceIdProp.Value.ToString().Replace("Microsoft:", "");
                                                    }
                                                    
                                                    if (parentProp != null &&
                                                        parentProp.Value != null)
                                                    {
                                                        newSnap.Parent = parentProp.Value.ToString();
                                                    }
                                                    
                                                    if (creationTimeProp != null &&
                                                        creationTimeProp.Value != null)
                                                    {
                                                        // CreationTime comes in WMI's DMTF datetime text
                                                        // form. A value the converter rejects throws to the
                                                        // outer catch, which ends the whole read and returns
                                                        // only the snapshots grouped so far.
                                                        newSnap.CreationTime = ManagementDateTimeConverter.ToDateTime(creationTimeProp.Value.ToString());
                                                    }
                                                    
                                                    // A snapshot whose InstanceId was missing keeps
                                                    // whatever ID the constructor set. It is therefore
                                                    // dropped only if that default equals String.Empty,
                                                    // and kept if it is null.
                                                    if (newSnap.ID != String.Empty)
                                                    {
                                                        // The first snapshot of a VM creates its list, and
                                                        // later ones are appended. No check is made for
                                                        // repeated snapshot IDs.
                                                        if (result.ContainsKey(vmid))
                                                        {
                                                            result[vmid].Add(newSnap);
                                                        }
                                                        else
                                                        {
                                                            result[vmid] = new List<SnapshotInfo>(){newSnap};
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                try
                {
                    EventLog.WriteEntry("Cyleno Managed Module", "Cannot read WMI: " + e.Message);
                }
                catch { }
            }
            return result;
        }

        /// <summary>
        /// Reads the storage folders of realized VMs only, leaving snapshot settings out. Rows
        /// without a VM identifier are skipped, and a missing name becomes an empty string.
        /// </summary>
        public static List<VirtualSystemSettings> GetVirtualSystemSettings() 
        {
            // Returned even on failure, holding the settings read before the error.
            var result = new List<VirtualSystemSettings>();
            try
            {
                // The WHERE clause limits rows to realized VMs, which is what leaves snapshot
                // settings out.
                using (var searcher = new ManagementObjectSearcher("root\\virtualization\\v2",
                    "SELECT VirtualSystemIdentifier, ElementName, ConfigurationDataRoot, SnapshotDataRoot, SuspendDataRoot, SwapFileDataRoot, LogDataRoot " +
                    "FROM Msvm_VirtualSystemSettingData WHERE VirtualSystemType = 'Microsoft:Hyper-V:System:Realized'"))
                {
                    if (searcher != null)
                    {
                        using (var collection = searcher.Get())
                        {
                            if (collection != null)
                            {
                                foreach (ManagementObject instance in collection)
                                {
                                    using (instance)
                                    {
                                        var vmidProp = instance.Properties["VirtualSystemIdentifier"];
                                        var nameProp = instance.Properties["ElementName"];
                                        var configProp = instance.Properties["ConfigurationDataRoot"];
                                        var snapshotProp = instance.Properties["SnapshotDataRoot"];
                                        var susspendProp = instance.Properties["SuspendDataRoot"];
                                        var swapFileProp = instance.Properties["SwapFileDataRoot"];
                                        var logsProp = instance.Properties["LogDataRoot"];

                                        if (vmidProp != null &&
                                            vmidProp.Value != null)
                                        {
                                            var name = "";
                                            if (nameProp != null &&
                                                nameProp.Value != null)
                                            {
                                                name = nameProp.Value.ToString();
                                            }

                                            // The constructor receives the VM ID and name. Each
                                            // folder below is set only when WMI returned a value,
                                            // so missing ones keep whatever the constructor left.
                                            var settings = new VirtualSystemSettings(vmidProp.Value.ToString(), name);

                                            if (configProp != null &&
                                                configProp.Value != null)
                                            {
                                                settings.ConfigurationDataRoot = configProp.Value.ToString();
                                            }

                                            if (snapshotProp != null &&
                                                snapshotProp.Value != null)
                                            {
                                                settings.SnapshotDataRoot = snapshotProp.Value.ToString();
                                            }

                                            if (susspendProp != null &&
                                                susspendProp.Value != null)
                                            {
                                                settings.SuspendDataRoot = susspendProp.Value.ToString();
                                            }

                                            if (swapFileProp != null &&
                                                swapFileProp.Value != null)
                                            {
                                                settings.SwapFileDataRoot = swapFileProp.Value.ToString();
                                            }

                                            if (logsProp != null &&
                                                logsProp.Value != null)
                                            {
                                                // SWMI's LogDataRoot is stored under the name
                                                // LogFileDataRoot.
                                                settings.LogFileDataRoot = logsProp.Value.ToString();
                                            }

                                            // One entry per realized row that has an identifier. A
                                            // VM is not de-duplicated if WMI returns it twice.
                                            result.Add(settings);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e) 
            {
                try
                {
                    EventLog.WriteEntry("Cyleno Managed Module", "Cannot read WMI: " + e.Message);
                }
                catch { }
            }
            return result;
        }

        /// <summary>
        /// Returns the text after the last backslash; for example "D:\VMs\a.vhdx" gives "a.vhdx". A
        /// string whose only backslash is at index 0 is returned unchanged.
        /// </summary>
        private static string getShortName (string longname) {
            // The test is "> 0", not ">= 0", so "\a" comes back as "\a" while "a\b\c" gives "c". A
            // path ending in a backslash gives an empty string.
            if (longname.IndexOf('\\') > 0) {
                return longname.Substring(longname.LastIndexOf('\\')+1);
            } else {
                return longname;
            }
        }
        
    }
}
