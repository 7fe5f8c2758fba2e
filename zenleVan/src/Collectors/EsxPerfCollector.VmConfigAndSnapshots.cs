using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using VimApi60;

namespace zenleVan.Collectors
{
    using ixtaNex;
    using ixtaNex.Collectors;
    using ixtaNex.Listeners;
    using System.Diagnostics;
    using System.Globalization;

    public partial class EsxPerfCollector : Collector, SettingsListener, IDisposable, PropertyChangeIF
    {
        /// <summary>
        /// Copies configuration values onto the node and into vmProps and vmStats. Any exception
        /// outside the version step is traced and rethrown, so the caller sees it.
        /// </summary>
        private void process1VMsInfoFromConfig(TopologyNode child, VirtualMachineConfigInfo config, VMwareVMProperties vmProps, VMwareVMStats vmStats)
        {
            try
            {
                //软件版本信息
                try
                {
                    // Strips the "vmx_" prefix, so "vmx_13" becomes "13"; a null version sets
                    // nothing here.
                    if (config.version != null)
                        child.SetProperty(Topology.Property.vmversion,
                            config.version.Replace("vmx_", ""));
                }
                catch (Exception e)
                {
                    NTrace.post(1, TID, "SetProperty VmVersion failed, " + e);
                    // Fallback after a failed set: tries again with the unmodified version string.
                    child.SetProperty(Topology.Property.vmversion, config.version);
                }

                //CPUSetInfo
                if (config.cpuAllocation != null)
                {
                    // Only a limit flagged as specified is read; otherwise the field's default
                    // value would be taken for a real limit.
                    if (config.cpuAllocation.limitSpecified)
                    {
                        // vmStats keeps the raw number, -1 included, while the node and vmProps
                        // get text: 2000 becomes "2000" and -1 becomes "Unlimited".
                        vmStats.cpuAllocLimit = config.cpuAllocation.limit;
                        child.SetProperty(Topology.Property.cpuLimit,
                            (config.cpuAllocation.limit == -1) ? "Unlimited" : config.cpuAllocation.limit.ToString(CultureInfo.InvariantCulture));
                        vmProps.cpuLimit = (config.cpuAllocation.limit == -1) ? "Unlimited" : config.cpuAllocation.limit.ToString(CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        // An unspecified limit is also stored as -1 in vmStats, the same number as
                        // unlimited, so only the text values tell the two apart.
                        vmStats.cpuAllocLimit = -1;
                        child.SetProperty(Topology.Property.cpuLimit, "NOT SPECIFIED");
                        vmProps.cpuLimit = "NOT SPECIFIED";
                    }

                    // The node and vmProps get the shares level name, while vmStats gets the
                    // numeric share count.
                    child.SetProperty(Topology.Property.cpuShares,
                        config.cpuAllocation.shares.level.ToString());
                    vmStats.cpuShares = config.cpuAllocation.shares.shares;
                    vmProps.cpuShares = config.cpuAllocation.shares.level.ToString();

                    // A reservation is written only when flagged as specified; otherwise vmStats
                    // gets -1 and the node gets "NOT SPECIFIED".
                    if (config.cpuAllocation.reservationSpecified)
                    {
                        vmStats.cpuAllocReservation = config.cpuAllocation.reservation;
                        child.SetProperty(Topology.Property.cpuReservation,
                            config.cpuAllocation.reservation.ToString(CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        vmStats.cpuAllocReservation = -1;
                        child.SetProperty(Topology.Property.cpuReservation, "NOT SPECIFIED");
                    }
                }

                if (config.memoryAllocation != null)
                {
                    // Same handling as the CPU limit: raw value in vmStats, text on the node and
                    // in vmProps, -1 shown as "Unlimited".
                    if (config.memoryAllocation.limitSpecified)
                    {
                        vmStats.memoryAllocLimit = config.memoryAllocation.limit;
                        child.SetProperty(Topology.Property.memoryLimit,
                            (config.memoryAllocation.limit == -1) ? "Unlimited" : config.memoryAllocation.limit.ToString(CultureInfo.InvariantCulture));
                        vmProps.memoryLimit = (config.memoryAllocation.limit == -1) ? "Unlimited" : config.memoryAllocation.limit.ToString(CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        vmStats.memoryAllocLimit = -1;
                        child.SetProperty(Topology.Property.memoryLimit, "NOT SPECIFIED");
                        vmProps.memoryLimit = "NOT SPECIFIED";
                    }

                    // Level name goes to the node and vmProps, numeric share count to vmStats.
                    child.SetProperty(Topology.Property.memoryShares,
                        config.memoryAllocation.shares.level.ToString());
                    vmStats.memoryShares = config.memoryAllocation.shares.shares;
                    vmProps.memoryShares = config.memoryAllocation.shares.level.ToString();
                    if (config.memoryAllocation.reservationSpecified)
                    {
                        vmStats.memoryAllocReservation = config.memoryAllocation.reservation;
                    }
                    else
                    {
                        vmStats.memoryAllocReservation = -1;
                    }
                    // The node value is taken from vmStats after the branch, so an unspecified
                    // memory reservation appears as "-1", not "NOT SPECIFIED" as for the CPU
                    // reservation.
                    child.SetProperty(Topology.Property.memoryAllocReservation,
                        vmStats.memoryAllocReservation.ToString(CultureInfo.InvariantCulture));
                }

                if (config.hardware != null)
                {
                    string diskShares;
                    string diskIOPSLimit;
                    long totalDisk;

                    // Accumulators for every virtual disk; they stay empty or zero when the VM has
                    // no disks, and those values are still written out.
                    diskShares = "";
                    diskIOPSLimit = "";
                    totalDisk = 0;

                    VirtualDisk vd;
                    // The device array may be null; devices that are not VirtualDisk are skipped
                    // by the as-cast below.
                    for (int i = 0; config.hardware.device != null && i < config.hardware.device.Length; i++)
                    {
                        vd = config.hardware.device[i] as VirtualDisk;

                        if (vd != null)
                        {
                            if (vd.shares != null)
                            {
                                // Builds a comma-separated list with a comma only after the first
                                // entry, e.g. disks labelled A and B give "A(high),B(unset)".
                                diskShares = diskShares + (!string.IsNullOrEmpty(diskShares) ? "," : "")
                                    + vd.deviceInfo.label + "(" + vd.shares.level + ")";
                            }
                            else
                            {
                                diskShares = diskShares + (!string.IsNullOrEmpty(diskShares) ? "," : "")
                                    + vd.deviceInfo.label + "(unset)";
                            }

                            if (vd.storageIOAllocation != null)
                            {
                                // An IOPS limit of -1 is written as "(unlimited)"; any other
                                // number is written as it is.
                                if (vd.storageIOAllocation.limit == -1)
                                {
                                    diskIOPSLimit = diskIOPSLimit + (!string.IsNullOrEmpty(diskIOPSLimit) ? "," : "")
                                        + vd.deviceInfo.label + "(unlimited)";
                                }
                                else
                                {
                                    diskIOPSLimit = diskIOPSLimit + (!string.IsNullOrEmpty(diskIOPSLimit) ? "," : "")
                                        + vd.deviceInfo.label + "(" + vd.storageIOAllocation.limit + ")";
                                }
                            }
                            else
                            {
                                diskIOPSLimit = diskIOPSLimit + (!string.IsNullOrEmpty(diskIOPSLimit) ? "," : "")
                                        + vd.deviceInfo.label + "(unset)";
                            }

                            // Capacities are summed in KB and converted only once, after the loop.
                            totalDisk += vd.capacityInKB;

                            // Every disk overwrites the hasIndependentDisks property, so the value
                            // left is that of the last disk with a backing.
                            SetVMHasIndependentDisks(child, vd);
                        }
                    }

                    child.SetProperty(Topology.Property.diskShares, diskShares);
                    child.SetProperty(Topology.Property.diskIOPSLimit, diskIOPSLimit);
                    // cpuCount is used later as the divisor base for CPU percentages; it stays
                    // unchanged when hardware is null.
                    vmStats.cpuCount = config.hardware.numCPU;
                    // The KB total goes through toGBfromKBround with 2, both for the node and for
                    // vmProps.
                    child.SetProperty(Topology.Property.diskAllocation,
                        toGBfromKBround(totalDisk, 2).ToString(CultureInfo.InvariantCulture));

                    //add to vmprops
                    vmProps.diskAllocation = toGBfromKBround(totalDisk, 2);
                    vmProps.diskShares = diskShares;
                    vmProps.diskIOPSLimit = diskIOPSLimit;
                    // Both values come from the registry section "Collector/GlobalSettings", with
                    // defaults "N/A" and an empty string.
                    vmProps.monitoringGroup = RegistryAccess.getInstance().getString("Collector/GlobalSettings", "MonitoringGroup", "N/A");

                    vmProps.zenleVan = RegistryAccess.getInstance().getString("Collector/GlobalSettings", "DefaultMsgNodeName", "");
                }

                //config for vmprops
                vmProps.isTemplate = config.template;
                // The node gets isTemplate only when it is true; nothing here writes "false".
                if (vmProps.isTemplate)
                {
                    child.SetProperty(Topology.Property.isTemplate, "true");
                }

                vmProps.guestOSFullName = config.guestFullName ?? "NOT AVAILABLE";
                // htSharing falls back to "NOT AVAILABLE" when there are no flags.
                vmStats.htSharing = config.flags == null ? "NOT AVAILABLE"
                    : config.flags.htSharing;

                vmProps.vmVersion = config.version ?? "NOT AVAILABLE";

                // With no hardware section the configured memory maximum is 0.
                vmStats.memoryConfigMaximum = config.hardware == null ? 0 : toGBfromMBround(config.hardware.memoryMB, 2);

                if (config.cpuAffinity != null)
                {
                    // Joins the affinity set in order, e.g. {0, 2, 3} gives "0,2,3"; a null set
                    // gives "", and a null cpuAffinity leaves the previous value.
                    vmStats.procAffinity = "";
                    for (int i = 0; config.cpuAffinity.affinitySet != null && i < config.cpuAffinity.affinitySet.Length; i++)
                    {
                        if (i > 0)
                        {
                            vmStats.procAffinity += ",";
                        }

                        vmStats.procAffinity += config.cpuAffinity.affinitySet[i].ToString(CultureInfo.InvariantCulture);
                    }
                }
            }
            catch (Exception e2)
            {
                // Traced and then rethrown.
                NTrace.post(1, TID, "process1VMsInfoFromConfig failed" + e2.ToString());
                throw;
            }
        }

        /// <summary>
        /// Reads diskMode by reflection because the backing object's concrete type varies. A
        /// backing type without that property leaves diskMode empty, which gives "no". Any
        /// exception, such as a null diskMode value, is only traced and leaves the property unset.
        /// </summary>
        private static void SetVMHasIndependentDisks(TopologyNode child, VirtualDisk vd)
        {
            try
            {
                if (vd.backing != null)
                {
                    string diskMode = String.Empty;

                    var prop = vd.backing.GetType().GetProperty("diskMode");

                    if (prop != null)
                        diskMode = prop.GetValue(vd.backing, null).ToString();

                    // Contains is case-sensitive, so modes such as "independent_persistent" give
                    // "yes" and "persistent" gives "no".
                    child.SetProperty(Topology.Property.hasIndependentDisks, diskMode.Contains("independent") ? "yes" : "no");
                }
            }
            catch (Exception e)
            {
                NTrace.post(1, TID, e.ToString());
            }
        }

        /// <summary>
        /// Copies guest-side data (tools status, family, state, IP addresses, host name) into
        /// vmProps and vmStats. Exceptions are traced and rethrown.
        /// </summary>
        private void process1VMsInfoFromGuestInfo(VMwareVMProperties vmProps, GuestInfo guestInfo, VMwareVMStats vmStats, TopologyNode child)
        {
            try
            {
                //gatherOneVMSummary section:
                if (guestInfo.toolsStatusSpecified)
                {
                    // toolsActive starts false and is set true only for the Ok and Old statuses;
                    // any other status leaves the version text empty.
                    string toolsVersion = "";
                    vmStats.toolsActive = false;

                    // https://github.com/vmware/govmomi/blob/master/vim25/types/enum.go
                    if (guestInfo.toolsStatus == VirtualMachineToolsStatus.toolsNotInstalled)
                    {
                        toolsVersion = "Not installed";
                        vmProps.toolsVersion = "Not installed";
                    }
                    else if (guestInfo.toolsStatus == VirtualMachineToolsStatus.toolsNotRunning)
                    {
                        toolsVersion = "Not running";
                        vmProps.toolsVersion = "Not running";
                    }
                    else if (guestInfo.toolsStatus == VirtualMachineToolsStatus.toolsOk)
                    {
                        toolsVersion = "Current";
                        vmProps.toolsVersion = "Current";
                        vmStats.toolsActive = true;
                    }
                    else if (guestInfo.toolsStatus == VirtualMachineToolsStatus.toolsOld)
                    {
                        toolsVersion = "Out-of-date";
                        vmProps.toolsVersion = "Out-of-date";
                        vmStats.toolsActive = true;
                    }

                    child.SetProperty(Topology.Property.toolsVersion,
                        toolsVersion ?? "");
                    // vmStats reads the value back from the node, so it matches what was stored
                    // there.
                    vmStats.toolsVersion = child.GetProperty(Topology.Property.toolsVersion);

                    // The raw enum name passes through demoStatus, with "toolsOld", before
                    // checkToolsStatus compares it with the stored state.
                    string status = guestInfo.toolsStatus.ToString();
                    status = demoStatus(StateManager.Family.toolsStatus, vmStats.EntityID, status, "toolsOld");
                    checkToolsStatus(vmProps, status, vmStats.powerState);
                }

                //gatherOneVMAdditional:
                if (guestInfo.guestFamily != null)
                {
                    vmProps.guestFamily = guestInfo.guestFamily;
                }

                // guestState is copied even when null.
                vmStats.vmState = guestInfo.guestState;

                if (guestInfo.ipAddress != null)
                {
                    // When NIC details exist, the address list is built from them; otherwise the
                    // single primary address is used.
                    if (guestInfo.net != null)
                    {
                        HashSet<string> vmIpV4Set = new HashSet<string>();
                        HashSet<string> vmIpV6Set = new HashSet<string>();

                        foreach (GuestNicInfo net in guestInfo.net.Where(nicInfo => nicInfo != null && nicInfo.ipAddress != null))
                        {
                            // Only the first two addresses of each NIC are used: index 0 goes into
                            // vmIpV4Set and index 1 into vmIpV6Set. NICs with a null address array
                            // are filtered out.
                            if (net.ipAddress.Length > 0)
                                vmIpV4Set.Add(net.ipAddress[0]);

                            if (net.ipAddress.Length > 1)
                                vmIpV6Set.Add(net.ipAddress[1]);
                        }

                        // When this VM's stored sets match the new ones, the joined string cached
                        // for the VM is reused, so its order stays stable between runs. Each
                        // stored set is compared with the opposite new set, the same way the else
                        // branch writes them.
                        if (_vmIpV4Storage.TryGetValue(vmProps.id, out var vmIpV4StorageSet) && _vmIpV6Storage.TryGetValue(vmProps.id, out var vmIpV6StorageSet)
                            && vmIpV4StorageSet.SetEquals(vmIpV6Set) && vmIpV6StorageSet.SetEquals(vmIpV4Set))
                        {
                            NTrace.post(4, TID, $"process1VMsInfoFromGuestInfo: ipAdress will be filled from storage for {vmProps.id}");

                            if (_vmIpPropertyStorage.TryGetValue(vmProps.id, out var vmIpPropertyStorageString))
                                vmProps.ipAddresses = vmIpPropertyStorageString;
                            else
                            {
                                // A cached string is missing, so it is rebuilt with the
                                // second-address set first, e.g. {x} and {y} give "y,x", and
                                // cached.
                                vmProps.ipAddresses = string.Join(",", vmIpV6Set.Concat(vmIpV4Set));
                                _vmIpPropertyStorage[vmProps.id] = vmProps.ipAddresses;
                            }
                        }
                        else
                        {
                            // The addresses changed or this is the first sighting: all three
                            // per-VM caches are replaced.
                            NTrace.post(4, TID, $"process1VMsInfoFromGuestInfo: ipAddress was changed for {vmProps.id}");
                            _vmIpV4Storage[vmProps.id] = vmIpV6Set;
                            _vmIpV6Storage[vmProps.id] = vmIpV4Set;
                            vmProps.ipAddresses = string.Join(",", vmIpV6Set.Concat(vmIpV4Set));
                            _vmIpPropertyStorage[vmProps.id] = vmProps.ipAddresses;
                        }
                    }
                    else
                        vmProps.ipAddresses = guestInfo.ipAddress;
                }

                // An empty host name leaves the previous values in vmProps and vmStats.
                if (!String.IsNullOrEmpty(guestInfo.hostName))
                {
                    vmProps.guestHostName = guestInfo.hostName;
                    vmStats.guestHostName = vmProps.guestHostName;
                }
            }
            catch (Exception e2)
            {
                NTrace.post(1, TID, "process1VMsInfoFromGuestInfo failed" + e2.ToString());
                throw;
            }
        }

        /// <summary>
        /// Gets snapshot sizes from the file layout, counts the snapshots in every root tree, and
        /// adds a stub record when the count is zero. Exceptions are traced and swallowed, so a
        /// failure can leave the VM with no snapshot record.
        /// </summary>
        private void GetVMSnapshot(VMwareStatsCollection stats, Hashtable cache, VMwareVMStats vmStats, VirtualMachineFileLayoutEx layoutEx)
        {
            try
            {
                int findsnap = 0;
                Dictionary<string, long> snapshotFileKeys = GetSnapshotSizeByVm(vmStats.vmName, layoutEx);
                // The cache entry must be a VirtualMachineSnapshotInfo or null; any other type
                // throws and lands in the catch below.
                VirtualMachineSnapshotInfo snapshot = (VirtualMachineSnapshotInfo)cache["snapshot"];

                if (snapshot != null && snapshot.rootSnapshotList != null)
                {
                    foreach (VirtualMachineSnapshotTree virtualMachineSnapshotTree in snapshot.rootSnapshotList)
                    {
                        findsnap += GatherSnapshotStats(stats, virtualMachineSnapshotTree, vmStats.vmName, snapshotFileKeys, vmStats.EntityID);
                    }
                }

                // A null snapshot info and an empty tree both reach this branch.
                if (findsnap == 0)
                {
                    CreateStubSnapshot(stats, vmStats.vmName, vmStats.EntityID);
                }
            }
            catch (Exception e)
            {
                NTrace.post(1, TID, "GetVMSnapshot failed, " + e);
            }
        }

        /// <summary>
        /// Stub record used when a VM has no snapshots: current UTC time, size 0, fixed name, id
        /// and description. It is keyed by EntityID, while real snapshots are keyed by
        /// vmSnapshotId.
        /// </summary>
        private void CreateStubSnapshot(VMwareStatsCollection stats, string vmName, string virtualMachineId)
        {
            VMwareVMSnapshot stat;
            stat = new VMwareVMSnapshot();
            stat.createTime = DateTime.UtcNow.ToString(CultureInfo.InvariantCulture);
            stat.description = STUB_SNAPSHOT_DESCRIPTION;
            stat.vmSnapshotName = STUB_SNAPSHOT_NAME;
            stat.vmSnapshotId = STUB_SNAPSHOT_ID;
            stat.vmName = vmName;
            stat.vmId = virtualMachineId;
            stat.size = 0;
            stats.vmSnapshot[stat.EntityID] = stat;
        }

        /// <summary>
        /// Recursively adds a record for the given node and each descendant that has a snapshot
        /// reference, and returns how many were added; for example, a root with two children
        /// returns 3. An exception stops the walk of this subtree, and only the nodes counted
        /// before it are returned.
        /// </summary>
        private int GatherSnapshotStats(VMwareStatsCollection stats, VirtualMachineSnapshotTree snapshotTree, string vmName, Dictionary<string, long> snapshotFileKeys, string virtualMachineId)
        {
            int find = 0;

            try
            {
                if (snapshotTree != null)
                {
                    if (snapshotTree.snapshot != null)
                    {
                        long size;
                        // The id combines the VM and snapshot object values as "vm:snapshot".
                        VMwareVMSnapshot stat = new VMwareVMSnapshot()
                        {
                            createTime = snapshotTree.createTime.ToString(CultureInfo.InvariantCulture),
                            description = snapshotTree.description,
                            vmSnapshotName = snapshotTree.name,
                            vmSnapshotId = snapshotTree.vm.Value + ":" + snapshotTree.snapshot.Value,
                            vmName = vmName,
                            vmId = virtualMachineId
                        };

                        // When the layout has no entry for this snapshot, size keeps its default.
                        if (snapshotFileKeys.TryGetValue(snapshotTree.snapshot.Value, out size))
                        {
                            stat.size = size;
                        }

                        // Keyed by snapshot id, so a later pass overwrites the record instead of
                        // duplicating it.
                        stats.vmSnapshot[stat.vmSnapshotId] = stat;
                        find = 1;
                    }

                    if (snapshotTree.childSnapshotList != null)
                    {
                        foreach (VirtualMachineSnapshotTree virtualMachineSnapshotTreeChild in snapshotTree.childSnapshotList)
                        {
                            find += GatherSnapshotStats(stats, virtualMachineSnapshotTreeChild, vmName, snapshotFileKeys, virtualMachineId);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                NTrace.post(1, TID, "GatherSnapshotStats failed, " + e);
            }
            return find;
        }

        // Gets and resolves the age of the oldest snapshot
        private void GetVMSnapshotInfo(VMwareVMStats vmStats, Hashtable cache)
        {
            // Fetching the snapshot age
            VirtualMachineSnapshotInfo snapshot = (VirtualMachineSnapshotInfo)cache["snapshot"];
            // Age is in whole hours, truncated: a snapshot 90 minutes old gives 1. With no
            // snapshots in the tree the minimum equals now, so the age is 0; a null info leaves
            // the previous age.
            if (snapshot != null)
            {
                DateTime end = DateTime.UtcNow;
                DateTime min = GetSnapshotAge(snapshot.rootSnapshotList, end);
                vmStats.snapshotAge = (int)end.Subtract(min).TotalHours;
            }
            NTrace.post(4, TID, "snapshotAge = " + vmStats.snapshotAge);
        }

        // Get the oldest snapshot age recursivly
        private DateTime GetSnapshotAge(VirtualMachineSnapshotTree[] virtualMachineSnapshotTree, DateTime time)
        {
            // Starts from the given time and keeps the earliest creation time found, searching
            // depth-first through the children.
            DateTime ret = time;
            if (virtualMachineSnapshotTree != null)
            {
                foreach (VirtualMachineSnapshotTree tmp in virtualMachineSnapshotTree)
                {
                    // Creation times are converted to UTC before comparing; only a strictly
                    // earlier time replaces the current minimum.
                    if (ret.Subtract(tmp.createTime.ToUniversalTime()).TotalMilliseconds > 0)
                    {
                        ret = tmp.createTime.ToUniversalTime();
                    }
                    ret = GetSnapshotAge(tmp.childSnapshotList, ret);
                }
            }
            return ret;
        }

        /// <summary>
        /// Joins custom field definitions to this VM's values by numeric key and returns a map from
        /// field name to value, e.g. field "Owner" with key 5 and value key 5 "x" gives {"Owner":
        /// "x"}. Fields without a value are left out. Returns null when either array is missing or
        /// empty.
        /// </summary>
        private Dictionary<string, string> GetCustomAttributes(Hashtable cache)
        {
            Dictionary<string, int> fieldKeyMapper = new Dictionary<string, int>();
            Dictionary<int, string> valueKeyMapper = new Dictionary<int, string>();

            Dictionary<string, string> vmCustomAttributes = new Dictionary<string, string>();

            CustomFieldDef[] availableField = cache["availableField"] as CustomFieldDef[];
            CustomFieldValue[] customValue = cache["customValue"] as CustomFieldValue[];

            if (availableField == null || customValue == null
                || availableField.Length == 0 || customValue.Length == 0)
            {
                return null;
            }
            for (int i = 0; i < availableField.Length; i++)
            {
                String tmpKey = availableField[i].name;
                int tmpValue = availableField[i].key;
                // Add throws on a duplicate field name, and the exception is not caught here.
                fieldKeyMapper.Add(tmpKey, tmpValue);
            }

            for (int i = 0; i < customValue.Length; i++)
            {
                // Every value must be a CustomFieldStringValue, since any other subtype makes the
                // cast throw; a duplicate key makes Add throw.
                CustomFieldStringValue tmp = (CustomFieldStringValue)customValue[i];
                int tmpKey = tmp.key;
                String tmpValue = tmp.value;
                valueKeyMapper.Add(tmpKey, tmpValue);
            }

            foreach (string tempKey in fieldKeyMapper.Keys)
            {
                String fieldKey = tempKey;
                int vlueKey = fieldKeyMapper[tempKey];
                if (valueKeyMapper.ContainsKey(vlueKey))
                {
                    string fieldValue = valueKeyMapper[vlueKey];
                    vmCustomAttributes.Add(fieldKey, fieldValue);
                }
            }

            return vmCustomAttributes;
        }

        /// <summary>
        /// Sets the node property only when the attribute exists; a null map is accepted and sets
        /// nothing.
        /// </summary>
        private void SetCustomAttributes(Dictionary<string, string> vmCustomAttributes, TopologyNode node, string key, SpecProperty property)
        {
            string value;
            if (vmCustomAttributes != null && vmCustomAttributes.TryGetValue(key, out value))
            {
                node.SetProperty(property, value);
            }
            return;
        }

        /// <summary>
        /// Stores the current tools status and raises an event only when it differs from the stored
        /// one. The event code depends on the new status, and the event is posted under the service
        /// id "VMGUEST:" plus the VM id.
        /// </summary>
        private void checkToolsStatus(VMwareVMProperties vmProps, string toolsStatus, string vmPowerState)
        {

            StateManager sm = StateManager.getInstance();
            // set returns the previous stored value, "unknown" when there was none.
            string oldtools = sm.set(StateManager.Family.toolsStatus, vmProps.id,
                toolsStatus, vmProps.vmName);
            if (oldtools == toolsStatus)
            {
                return;
            }

            // Lowercased for comparison, e.g. "toolsNotRunning" becomes "toolsnotrunning".
            string status = toolsStatus.ToLower();

            //If status isn't VirtualMachineToolsStatusOld returned by vCenter
            // and stateManager (oldsTool) is unknown and current status (status) is VirtualMachineToolsStatusOk
            // then don't even send an co200 event.
            if (oldtools == "unknown" && status == "toolsok")
            {
                return;
            }

            // Default code for any status not matched below, including toolsOk after a known
            // earlier status.
            string tcode = "VP400";
            if (status == "toolsnotrunning")
            {
                tcode = "VP401";
            }
            else if (status == "toolsnotinstalled")
            {
                tcode = "VP402";
            }
            else if (status == "toolsold")
            {
                tcode = "VP403";
            }

            //send VP401 only when the powerstate is on..
            if (tcode == "VP401" && !isActive(vmPowerState))
            {
                return;
            }

            string toolsVersion = vmProps.toolsVersion;

            CollectorEvent ev = new CollectorEvent(tcode, vmProps.host,
                vmProps.id, vmProps.vmName, vmProps.guestHostName, toolsVersion, toolsStatus, "");
            // Node name and segment come from the VM's custom tags, and the VC name from the
            // connection host.
            ev.ems_node = ev.NodeName = vmProps.customTag1;
            ev.segment = vmProps.customTag0;
            ev.VCName = _t.hostname;
            _frontEnd.internalEventService(ev,
                "VMGUEST:" + vmProps.id, Event.Flavor.normal);
        }

        /// <summary>
        /// Keeps guest heartbeat colours in step with the power state and raises power-transition
        /// events. Exceptions are logged with their stack trace and rethrown.
        /// </summary>
        private void checkPowerState(VMwareVMStats vmStats, VMwareVMProperties vmProps)
        {
            try
            {
                CollectorEvent ev = null;

                // This runs on every call, before the transition check: a powered-on VM without
                // tools text gets a gray heartbeat.
                if (isActive(vmStats.powerState)
                    && String.IsNullOrEmpty(vmProps.toolsVersion))
                {

                    //No VMware tools, make gray.
                    vmStats.guestHeartbeatStatus = "gray";
                    vmStats.guestHeartbeat = true;
                }


                StateManager sm = StateManager.getInstance();
                // Stores the new power state and gets the previous one; the first sighting returns
                // "unknown".
                string oldstate = sm.set(StateManager.Family.vmPwr, vmStats.vmUniqueId,
                    vmStats.powerState, vmStats.vmName);

                // No event when the state is unchanged or seen for the first time.
                if (oldstate == vmStats.powerState || oldstate == "unknown")
                {
                    return;
                }

                string gh;
                if (isActive(vmStats.powerState))
                {
                    // if previously inactive, start as yellow instead. Avoid getting red/green events at startup.
                    if (String.IsNullOrEmpty(vmProps.toolsVersion))
                    {
                        //No VMware tools, make gray.
                        vmStats.guestHeartbeatStatus = "gray";
                        vmStats.guestHeartbeat = true;
                    }
                    else if (vmStats.guestHeartbeatStatus == "red")
                    {
                        // A red heartbeat becomes yellow on a transition into an active state.
                        vmStats.guestHeartbeatStatus = "yellow";
                        vmStats.guestHeartbeat = true;
                    }
                }
                else
                {
                    // force to gray when not powered on
                    vmStats.guestHeartbeatStatus = "gray";
                    vmStats.guestHeartbeat = true;

                    // The gray heartbeat is recorded, and VP012 is sent only when the previously
                    // stored heartbeat was known and different.
                    gh = sm.set(StateManager.Family.vmHeartbeat, vmStats.vmUniqueId,
                        vmStats.guestHeartbeatStatus, vmStats.vmName);
                    if (gh != vmStats.guestHeartbeatStatus && gh != "unknown")
                    {
                        ev = new CollectorEvent("VP012", vmStats.hostName,
                            vmProps.id, vmProps.vmName, vmProps.guestHostName, gh, vmStats.guestHeartbeatStatus, "");
                        ev.ems_node = ev.NodeName = vmProps.customTag1;
                        ev.segment = vmProps.customTag0;
                        ev.VCName = _t.hostname;
                        _frontEnd.internalEventService(ev,
                            vmStats.createServiceId(), Event.Flavor.normal);
                    }
                }

                // The lookup key joins old and new state, e.g. "poweredOff" and "poweredOn" give
                // "poweredOffpoweredOn"; a pair with no entry raises no event.
                string code = (string)_powerStateMap[oldstate + vmStats.powerState];
                if (code == null)
                {
                    return;
                }
                ev = new CollectorEvent(code, vmProps.host,
                    vmProps.id, vmProps.vmName, vmProps.guestHostName, oldstate, vmStats.powerState, "");
                ev.ems_node = ev.NodeName = vmProps.customTag1;
                ev.segment = vmProps.customTag0;
                ev.VCName = _t.hostname;
                _frontEnd.internalEventService(ev,
                    "VMGUEST:" + vmProps.id, Event.Flavor.normal);
            }
            catch (Exception e)
            {
                NTrace.error("VP209", TID, _t, "checkPowerState failed, guest=" + vmStats.vmName
                    + ", " + NTrace.getMessage(e) + NL + e.StackTrace);
                throw e;
            }
        }

        /// <summary>
        /// Processes the VM's cached query result: each counter goes to the disk, net and CPU
        /// handlers, then raw totals are turned into percentages. Exceptions are traced, not
        /// rethrown, so the end trace is always written.
        /// </summary>
        private void gather1VMsCPUStats(TopologyNode child, Dictionary<string, VMwareVMDiskStats> statsDiskTbl,
            Dictionary<string, VMwareVMNetStats> statsNetTbl, Hashtable cache, VMwareVMStats vmStats,
            VMwareVMProperties vmProps, VMwareHostStats hostStats)
        {
            NTrace.post(4, TID, "Begin gather1VMsCPUStats, host:guest " + vmStats.hostName + ":" + child.Id);

            try { 
                // Type names passed to the handlers and to isMember to decide which stats object a
                // counter belongs to.
                string vmStatsName = vmStats.GetType().Name;
                string diskStatName = (new VMwareVMDiskStats()).GetType().Name;
                string netStatName = (new VMwareVMNetStats()).GetType().Name;

                // The query result is looked up by the VM's managed object value; when it is
                // missing, only a trace line is written.
                string moid = getMorValue(child.Payload);
                QueryResult cc = (QueryResult)VmQueryResults[moid];

                GuestInfo guestInfo = (GuestInfo)cache["guest"];
                Hashtable guestNetStat = new Hashtable();
                // NICs are keyed by deviceConfigId and devices by key, both as invariant strings,
                // so the net handler can match the two.
                for (int i = 0; guestInfo != null && guestInfo.net != null && i < guestInfo.net.Length; i++)
                {
                    GuestNicInfo nicInfo = guestInfo.net[i];
                    guestNetStat[nicInfo.deviceConfigId.ToString(CultureInfo.InvariantCulture)] = nicInfo;
                }

                Hashtable vmHardware = new Hashtable();
                VirtualMachineConfigInfo config = (VirtualMachineConfigInfo)cache["config"];
                for (int i = 0; config != null && config.hardware != null && config.hardware.device != null && i < config.hardware.device.Length; i++)
                {
                    VirtualDevice device = config.hardware.device[i];
                    vmHardware[device.key.ToString(CultureInfo.InvariantCulture)] = device;
                }

                if (cc == null)
                {
                    NTrace.post(3, TID, "gather1VMsCPUStats: No metrics from query");
                }
                else
                {
                    vmStats.sample = cc.timestamp;
                    vmStats.sampleSecs = cc.sampleSecs;

                    // The host node id, or "" when the host is not in the topology.
                    string hostId = _topo.FindByName(vmProps.host, TopologyNode.NodeTypeEnum.HostSystem) != null ? _topo.FindByName(vmProps.host, TopologyNode.NodeTypeEnum.HostSystem).Id : "";

                    // Each instance entry carries its own counter id, instance name and value;
                    // counters unknown to the vm group are skipped.
                    for (int counter = 0; counter < cc.instanceCount; counter++)
                    {
                        int counterId;
                        string counterName, instance;
                        Int64 data;

                        counterId = cc.counterId[counter];
                        counterName = _counters.lookupLorbetiaName(counterId, Counters.counterGroup.vm);

                        if (counterName == null)
                        {
                            NTrace.post(4, TID, "Ignoring unexpected counter, id=" + counterId);
                        }
                        else
                        {
                            instance = cc.instance[counter];
                            data = cc.result[counter];

                            // A setting of 0 sends disk values to the handler that writes only
                            // into vmStats; any other value uses the handler that fills the
                            // per-instance table.
                            if(_config.VMDiskStats == 0)
                            {
                                ProcessVmDiskMetrics(vmStats, data, cc, counterName, instance, diskStatName);
                            }
                            else
                            {
                                ProcessVmDiskMetrics(child, vmProps, cc, hostId, counterId, data, instance, counterName, statsDiskTbl, diskStatName, cache);
                            }

                            // Same choice for network counters: 0 uses the vmStats handler, any
                            // other value the per-NIC table handler.
                            if (_config.VMNetStats == 0)
                            {
                                ProcessVmNetMetrics(vmStats, data, instance, counterName, netStatName);
                            }
                            else
                            {
                                ProcessVmNetMetrics(child, vmProps, counterId, data, counterName, instance, guestNetStat, vmHardware, statsNetTbl, netStatName);
                            }

                            // CPU handling runs only for counters whose name is a member of the
                            // VMwareVMStats type.
                            if (isMember(counterName, vmStatsName))
                            {
                                ProcessVmCpuMetrics(vmStats, counterName, counterId, instance, data);
                            }
                        }
                    }

                    const int PERCENT = 100;

                    // The host total gets this VM's value before the conversion below, so for
                    // powered-on VMs it sums raw values.
                    if (hostStats != null && vmStats.powerState == "poweredOn")
                    {
                        hostStats.cpuReadyPct = hostStats.cpuReadyPct + vmStats.cpuReadyPct;
                        NTrace.post(4, TID, $"Total for host {hostStats.hostName} totalCpuReady = {hostStats.cpuReadyPct} ");
                    }

                    // PR583870 cpu percentages reported via cpu.syst.summation  and cpu.wait.summation
                    // stats are confirmed as  aggregated total for all cores which should be
                    // “How much  all cpus are involved in the certain action 
                    // (1000000 per sec means how much all cpus together are in waiting state for 
                    // that certain time or how much they are in swplwait"

                    if (vmStats.cpuCount != 0)
                    {
                        // calculate cpu usage percentages
                        double ticks = cc.sampleSecs * KHZ * vmStats.cpuCount;

                        // ticks is sampleSecs times KHZ times cpuCount, and each raw value is
                        // multiplied by 10000 before dividing by it; with cpuCount 0 the raw
                        // values are left as they are.
                        vmStats.cpuReadyPct = toPct(vmStats.cpuReadyPct * 100.0 * PERCENT / ticks);
                        vmStats.cpuSwapWaitPct = toPct(vmStats.cpuSwapWaitPct * 100.0 * PERCENT / ticks);

                        vmStats.cpuSystemPct = to100Pct( vmStats.cpuSystemPct * 100.0 * PERCENT / ticks);
                        vmStats.cpuWaitPct = to100Pct( vmStats.cpuWaitPct * 100.0 * PERCENT / ticks);
                        vmStats.cpuIdlePct = to100Pct( vmStats.cpuIdlePct * 100.0 * PERCENT / ticks);
                        vmStats.cpuCoStopPct = to100Pct(vmStats.cpuCoStopPct * 100.0 * PERCENT / ticks);
                    }

                    // calculate memory percentages
                    double memMaximum = vmStats.memoryAllocation;
                    // A positive limit lower than the allocation becomes the base, e.g. allocation
                    // 8 with limit 4 uses 4; a limit of -1 is ignored.
                    if (memMaximum > vmStats.memoryAllocLimit && vmStats.memoryAllocLimit > 0)
                    {
                        memMaximum = vmStats.memoryAllocLimit;
                    }

                    // The raw value is divided by 1024 and by the base, rounded to two places,
                    // then multiplied by 100: 2048 with base 4 gives 2, then 0.5, then 50.
                    vmStats.memoryUsedPct = memMaximum > 0 ?
                        Math.Round(vmStats.memoryUsedPct / 1024.0 / memMaximum, 2) * 100 : 0;

                    if (vmStats.memoryAllocation != 0)
                    {
                        // Balloon size goes through toMBfromKB with 2 and is divided by the
                        // allocation; skipped when the allocation is 0.
                        vmStats.memoryBalloonPct = Math.Round(toMBfromKB(vmStats.memoryBalloonPct, 2) * 100.0 / vmStats.memoryAllocation, 2);
                    }

                    NTrace.post(4, TID, $"Total for vm {vmStats.vmName} cpuReadyPct = {vmStats.cpuReadyPct} ");

                    // memoryMaximum is divided by 1024 in place, before it is used as the divisor
                    // below.
                    vmStats.memoryMaximum = vmStats.memoryMaximum / 1024;
                    if (vmStats.memoryMaximum != 0)
                    {
                        // Capped at 100, e.g. active 3 with maximum 2 gives 150, stored as 100.
                        vmStats.memoryActivePct = Math.Round(vmStats.memoryActiveMB * 100.0 / vmStats.memoryMaximum, 2);
                        vmStats.memoryActivePct = vmStats.memoryActivePct > 100 ? 100 : vmStats.memoryActivePct;
                    }

                }
            }
            catch(Exception e)
            {
                NTrace.error("VP220", TID, _t, "gather1VMsCPUStats failed, " + e.Message);
            }

            NTrace.post(4, TID, "End gather1VMsCPUStats, host:guest " + vmStats.hostName + ":" + child.Id);
        }
    }
}
