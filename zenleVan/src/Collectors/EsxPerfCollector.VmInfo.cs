using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Security;
using System.Text;

using VimApi60;

using ixtaNex;
using ixtaNex.Collectors;
using ixtaNex.Listeners;
using ixtaNex.Utils;

using StateManager = ixtaNex.StateManager;
using System.Globalization;
using System.Data;

namespace zenleVan.Collectors
{
	// multi-threaded Vmware Collector
	public partial class EsxPerfCollector : Collector, SettingsListener, IDisposable, PropertyChangeIF
	{
		private Hashtable gather1VMsInfo(TopologyNode host, TopologyNode child, VMwareVMStats vmStats, VMwareVMProperties vmProps,
			 VMwareStatsCollection newStats, VMwareHostStats hostStats)
		{
			string phase = "A"; // track where we are just in case

			NTrace.post(4, TID, "Begin gather1VMsInfo, host:guest " + hostStats.hostName + ":" + child.Id);

			try
			{
				int timer = Tally.startTimer("gather1VMsInfo");

				Hashtable hostP = getPropertiesCache(PropertyCaches.host, getMorValue(host.Payload)); // esx cache
				Hashtable properties = getPropertiesCache(PropertyCaches.vm, getMorValue(child.Payload)); // guest cache

				assert(properties, "cached properties", child); //ensure populated

				GuestInfo guest = (GuestInfo)properties["guest"];
				assert(guest, "GuestInfo", child);
				VirtualMachineSummary summary = (VirtualMachineSummary)properties["summary"];
				assert(summary, "VirtualMachineSummary", child);
				VirtualMachineRuntimeInfo runtime = (VirtualMachineRuntimeInfo)properties["runtime"];
				assert(runtime, "VirtualMachineRuntimeInfo", child);

				VirtualMachineFileLayoutEx layoutEx = (VirtualMachineFileLayoutEx)properties["layoutEx"];
				if (layoutEx == null)
				{
					NTrace.post(4, TID, "layoutEx is null list all properties");
					StringBuilder builder = new StringBuilder();
					foreach(DictionaryEntry p in properties)
					{
						builder.AppendLine(string.Format("key: {0} - value: {1}", p.Key, p.Value));
					}
					NTrace.post(4, TID, builder.ToString());
				}
				VirtualMachineConfigInfo config = (VirtualMachineConfigInfo)properties["config"]; //null for vCenter 'tasks'

				if (config == null)
				{
					// should never occur (as 'guest' will be null for those objects lacking configs
					// but just in case a fix some day implements a stable guest in them
					NTrace.error("VP200", TID, _t, "VirtualMachineConfigInfo not available for " + child.Id + ", vmName=" + child.Name);

					// Without a config a powered-on VM cannot be reported correctly, so the
					// collect for this VM fails; otherwise a blank non-template config lets
					// processing continue.
					if (runtime == null || runtime.powerState.ToString() == VirtualMachinePowerState.poweredOn.ToString())
					{// Defect 334 - if runtime is not available or powerState is poweredOn - Throw an exception to log an error message that
						// this vm 'child' will be set to unknown state which will nullify all the metrics available and generates an event
						// "Configuration not found.Status not reported" but will monitor this vm again in next colletion cycle.
						throw new Exception("Missing VirtualMachineConfigInfo for " + child.Id);
					}
					// Marking it non-template means the VM still adds to the host VM totals below.
					config = new VirtualMachineConfigInfo();
					config.template = false;
				}

				if (getVersionApi() >= VcVersion.VMAPI40)
				{  // there are two possible fault tolerant 'roles' primary 1 and secondary 0 
					// Defect 336 - if a vm is a secondary vm, don't show in SCOM discovery
					if (config.ftInfo != null)
					{
						// Only role 1 is kept as primary; any other role value is treated as a
						// secondary copy, removed from the topology and returns null so callers
						// must handle a null result.
						if (config.ftInfo.role != 1)
						{
							NTrace.post(4, "Fault Tollerance logic", "Skipping a secondary machine  :: " + child.Name);
							// delete this node from topology, as the status for this node will be computed again in landaria
							_topo.DeleteNode(child.Id);
							// The deleted node is remembered so a primary processed later can
							// still resolve its secondary's host after the node is gone from the
							// topology.
							_deletedNodeList.Add(child);
							return null; // drop this guest out...
						}
						else
						{   // another invisible type of property is the id of the secondary machine
							FaultTolerancePrimaryConfigInfo primary = config.ftInfo as FaultTolerancePrimaryConfigInfo;
							if (config.ftInfo != null && config.ftInfo.role == 1 && primary != null && primary.secondaries != null)
							{
								foreach (ManagedObjectReference second in primary.secondaries)
								{
									TopologyNode nodeSecondVm = _topo.GetNode(second.Value);
									if (nodeSecondVm == null)
									{// the second vm was already deleted, setting the host node to the property host secondary
										// When the secondary was already deleted this cycle, its
										// host is taken from the remembered node; if that host was
										// deleted too, the host node's name is read from the same
										// list.
										foreach (TopologyNode secondVm in _deletedNodeList.Where(secondVm => secondVm.Id == second.Value))
										{
											string hostName = secondVm.GetProperty(Topology.Property.host);
											TopologyNode nodeHost = _topo.GetNode(hostName);
											if (nodeHost == null)
											{// if host is also not available, set the host names
												foreach (TopologyNode hostnode in _deletedNodeList.Where(hostnode => hostnode.Id == hostName))
												{
													child.SetProperty(Topology.Property.hostSecondary, hostnode.Name);
												}
											}
											else
											{// if host is still there, take the value from the host node
												child.SetProperty(Topology.Property.hostSecondary, nodeHost.Name);
											}											
										}
									}
									else
									{
										TopologyNode hostNode = _topo.GetNode(nodeSecondVm.GetProperty(Topology.Property.host));
										// An empty string marks a secondary whose host node is not
										// in the topology.
										child.SetProperty(Topology.Property.hostSecondary, hostNode != null ? hostNode.Name : "");
									}
								}
							}
							else if (config.ftInfo != null && config.ftInfo.role == 1 && primary != null) // secondary ft VM which has unmonitored primary host
							{
								// if the secondary host doesn't exist, it means the host is not monitored and its showing as None in the property view.
								child.SetProperty(Topology.Property.hostSecondary, "None");
							}
						}	
					}
				}

				// Defect 327 - wait until after we have verified the VM is a primary in a FT relationship before we increment the VM counters

				if (!config.template)
				{
					// Counting happens only after the secondary check so that fault-tolerant
					// copies are never counted twice; templates are never counted.
					hostStats.vmTotal++;
				}

				// create standardized information...
				vmStats.hostName = hostStats.hostName;
				vmStats.vmName = child.Name;

				// this is the unique id for this VM
				vmStats.vmUniqueId = _t.hostname + ":" + child.Id;

				// populate the properties copy as well...
				vmProps.host = hostStats.hostName;
				vmProps.vmName = child.Name;
				vmProps.id = _t.hostname + ":" + child.Id;


				List<string> datastores;
				if (_vmNameDatastore.TryGetValue(child.Id, out datastores))
				{
					string datastoreIdsAndUrls = "";
					string datastoreNames = "";

					foreach (string datastoreVmwareId in datastores.Where(datastoreVmwareId => !String.IsNullOrEmpty(datastoreVmwareId)))
					{
						if (!datastoreVmwareId.Contains(PMRDM_DISK) && !datastoreVmwareId.Contains(VMRDM_DISK))
						{// we don't want to have the datastore pmRDM disks and vmRDM disks in the property.
							string datastoreUrl = mapDatastoreIdToDatastoreUrl(datastoreVmwareId);

							// Name is the text part of the URL - useful for reports...
							string datastoreName = mapDatastoreIdToDatastoreName(datastoreVmwareId);


							// Names are joined with commas without a leading comma, for example
							// "ds1,ds2".
							datastoreNames += string.IsNullOrEmpty(datastoreNames) ? datastoreName : "," + datastoreName;

							// extended property for discovery. We do not care about names
							string dsIdAndUrl = "DS:" + _t.hostname + ":" + datastoreVmwareId + ":" + datastoreUrl;
							datastoreIdsAndUrls += string.IsNullOrEmpty(datastoreIdsAndUrls) ? dsIdAndUrl : "," + dsIdAndUrl;
						}
						else if (datastoreVmwareId.Contains(PMRDM_DISK) || datastoreVmwareId.Contains(VMRDM_DISK))
						{ // In case of RDMs we are appending the Host IP at the beginning of the vmwareId as we have same RDMs on different hosts.
							// RDM ids are prefixed with the host name because the same RDM id
							// appears on different hosts; RDMs never go into the datastore id
							// list.
							datastoreNames += string.IsNullOrEmpty(datastoreNames) ? vmStats.hostName + ":" + datastoreVmwareId : "," + vmStats.hostName + ":" + datastoreVmwareId;
						}
					}

					if (_monitorDatastoresForDirectHostCollectorFlag)
					{ // Need to make sure this property is set only when monitoring a direct host (not through a mgmtServer)
						child.SetProperty(Topology.Property.datastoreServiceId, datastoreIdsAndUrls);
						vmProps.datastoreServiceId = datastoreIdsAndUrls;
					}

					// Also keep in the 'friendly' name for reporting...
					child.SetProperty(Topology.Property.datastoreName, datastoreNames);

					vmProps.usesDatastores = datastoreNames;
				}

				// Preferred to do this at the preCollect, but we do not know, for example, if a hostSystem is a leaf or a host yet...
				// NORM-10245: HostSystem's CPU_info: "summary.hardware.cpuMHz" value, for example: "3600000000" should be "3600" 

				HostListSummary hostOnlyProperties = hostP != null ? (HostListSummary)hostP["summary"] : null;
				// Zero when the host cache or summary is missing, which makes the CPU allocation
				// computed later zero as well.
				vmStats.hostCpuMGz = hostOnlyProperties != null ? hostOnlyProperties.hardware.cpuMhz : 0;

				TopologyNode datacenter = VimUtil.getDatacenter(child);
				if (datacenter != null)
				{
					vmProps.datacenterName = datacenter.Name;
					child.SetProperty(Topology.Property.datacenterName, datacenter.Name);
				}

				child.SetProperty(Topology.Property.vCenterName, _t.hostname);
				vmProps.vCenterName = _t.hostname;

				child.SetProperty(Topology.Property.clusterName, hostStats.clusterName);
				vmProps.clusterName = hostStats.clusterName;

				// Snapshot size uses layoutEx, which may be null; that case is only traced.
				processSnapshotInfo(vmStats, layoutEx);

				// populate more...from Config Information
				process1VMsInfoFromConfig(child, config, vmProps, vmStats); //includes and popluates CPU, memory , also UUID and BIOS as extended properties

				// populate the VCenter objects
				if (config.hardware != null && config.hardware.device != null)
				{  // find the scsi controllers and see which ones are powered on...
					foreach (VirtualSCSIController scsiController in config.hardware.device.OfType<VirtualSCSIController>().Where(scsiController => scsiController != null))
					{
						child.SetProperty(Topology.Property.scsiBusSharing, scsiController.sharedBus.ToString().Replace("Sharing", ""));
					}
				}

				// Felt this was a better choice than the 'configured' version ...
				if (summary.config != null)
				{
					child.SetProperty(Topology.Property.memoryAllocation, summary.config.memorySizeMB.ToString(CultureInfo.InvariantCulture));
					vmStats.memoryAllocation = summary.config.memorySizeMB;

					child.SetProperty(Topology.Property.memoryReservation, summary.config.memoryReservation.ToString(CultureInfo.InvariantCulture));
				}

				// NOTE: Storage is in add'l summary .. but this has the advantage of not requiring a fetch of its own
				vmStats.usedStorage =  toGbFromByte(summary.storage != null ? summary.storage.committed : 0);

				vmStats.memoryOverhdFromProperties = summary.quickStats != null ? summary.quickStats.consumedOverheadMemory : 0;

			 
				// there should always be one, because the VM will always be in some state. The only problem is that sometimes we
				// observe empty vms in vCenters with the proper prefix.
				// Adding gray since it seems to be on some of the "template" VMs, the ones we want to leave alone anyway...to avoid 
				// non-initialized crap...
				object intervalSensorStatus = properties["overallStatus"];
				// A missing overall status is reported as gray rather than left unset.
				if (intervalSensorStatus == null)
				{
					NTrace.post(2, TID, "gather1VMsInfo: Child " + child.Name + ", overallStatus null");

					vmStats.overallStatus = ManagedEntityStatus.gray.ToString();
				}
				else
				{
					ManagedEntityStatus status = (ManagedEntityStatus)properties["overallStatus"];
					vmStats.overallStatus = status.ToString();
				}

				// Might be useful for topology extended properties  overall not currently used, perhaps for future wires
				child.SetProperty(Topology.Property.overallStatus, vmStats.overallStatus);

				string poolId = child.GetProperty(Topology.Property.resourcePoolId);
				if (poolId != null)
				{
					// Assumes the pool node exists in the topology; a missing node throws here and
					// fails this VM's collect.
					string poolName = _topo.GetNode(poolId).Name;

					// The pool id is qualified with target host and port, for example "VMPOOL:vc1
					// [443]:resgroup-8", so ids stay unique across monitored servers.
					poolId = "VMPOOL:" + _client.getTarget().hostname + " [" + _client.getTarget().port + "]:" + poolId;

					NTrace.post(4, TID, string.Format("PoolID now is '{0}'", poolId));

					vmProps.poolId = poolId;
					vmProps.resourcePoolId = poolName;
					vmStats.poolId = poolId;
				}
				else
				{
					// Maybe it's in a vApp? They're a lot less important to cyleno but w should reserve cyleno.resourcePoolId for resource pools,
					// so we need a specific property for vApps.
					string vAppId = child.GetProperty(Topology.Property.vAppId);
					if (vAppId != null)
					{
						string vAppName = _topo.GetNode(vAppId).Name;
						vAppId = "VMVAPP:" + _client.getTarget().hostname + " [" + _client.getTarget().port + "]:" + vAppId;

						NTrace.post(4, TID, string.Format("vAppId now is '{0}'", vAppId));

						vmProps.vAppIdForDiscovery = vAppId;
						vmProps.vAppId = vAppName;
						vmStats.poolId = vAppId;
					}
				}

				// power state
				phase = "B";
				string runtimePowerState = runtime.powerState.ToString();
				// Access time is touched only when the power state actually changes, not every
				// cycle.
				if (runtimePowerState != child.GetProperty(Topology.Property.powerState)) {
					child.SetProperty(Topology.Property.powerState, runtimePowerState);
					updateAccessTime (_topo); 
				}
				vmStats.powerState = runtimePowerState;

				// update host counters
				if (!config.template)
				{
					// Cluster totals are optional; host totals are always updated for non-template
					// VMs.
					if (newStats.cluster != null)
						newStats.cluster.vCpuCount += vmStats.cpuCount;
					hostStats.vCpuCount += vmStats.cpuCount;
					// A state that is neither active, shutdown nor suspended adds to the vCPU
					// total but to none of the state counters.
					if (isActive(vmStats.powerState))
					{ // seems like we can have VMs with states that are not on/suspend/off?
						if (newStats.cluster != null)
							newStats.cluster.totalvCpuPowerOnVm += vmStats.cpuCount;
						hostStats.totalvCpuPowerOnVm += vmStats.cpuCount;
						hostStats.vmActive++;
					}
					else if (isShutdown(vmStats.powerState))
						hostStats.vmShutdown++;
					else if (isSuspended(vmStats.powerState))
						hostStats.vmSuspended++;
				}

				
				// optionally populate some user-defined atributes - only a convention for custom attributes, NOT anything programmatic!
				Dictionary<string, string> custAttrs = GetCustomAttributes(properties);

				SetCustomAttributes(custAttrs, child, CylenoCustomTag1Name, Topology.Property.custom1);
				SetCustomAttributes(custAttrs, child, CylenoCustomTag2Name, Topology.Property.custom2);
				SetCustomAttributes(custAttrs, child, CylenoCustomTag3Name, Topology.Property.custom3);


				// Calculate upTime,  always available in bootTime, use software heartbeat and/or pings to check for death...
				// if powered off, will be 0. If 'rebooted' a small number. if still up could be ? seconds.
				phase = "C";

				object hb = properties["guestHeartbeatStatus"];
				if (hb != null)
				{
					ManagedEntityStatus hbValue = (ManagedEntityStatus)hb;
					// The heartbeat flag is true for any status except red, including gray and
					// yellow.
					vmStats.guestHeartbeat = hbValue.ToString() != ManagedEntityStatus.red.ToString();
					vmStats.guestHeartbeatStatus = hbValue.ToString();
				}

				process1VMsInfoFromGuestInfo (vmProps, guest, vmStats, child);

				child.SetProperty(Topology.Property.serviceId, vmStats.createServiceId());

				// Handle Virtual PowerState for VM
				checkPowerState(vmStats, vmProps);

				// Scom Reporting
				phase = "D";

				if (getVersionApi() >= VcVersion.VMAPI40)
				{
					if (config.hardware != null)
					{
						//Shows the number of cpu socket for any vSphere 4.1 or above VMs.
						if (config.hardware.numCoresPerSocket > 0)
						{
							// Sockets are vCPUs divided by cores per socket, rounded: 8 vCPUs at 4
							// cores gives 2, 6 at 4 gives 1.5 rounded to 2 (banker's rounding of
							// decimal).
							vmProps.cpuSockets = (double)Math.Round((decimal)config.hardware.numCPU / (decimal)config.hardware.numCoresPerSocket, 0);
							child.SetProperty(Topology.Property.vSocketsNumber, vmProps.cpuSockets.ToString(CultureInfo.InvariantCulture));
						}
						else // Defect NORM-7316: cpuSocket should be 1 if numCoresPerSocket is 0: ESX returns 0 when VM is in disabled or in a PowerOff State.
						{
							// ESX reports zero cores per socket for some powered-off or disabled
							// VMs, so one socket is assumed to avoid dividing by zero.
							vmProps.cpuSockets = 1;
							child.SetProperty(Topology.Property.vSocketsNumber, "1");
						}
					}
					else  //Hardware object is null when the VM is greyd out: NORM-10468
					{
						vmProps.cpuSockets = 1;
						child.SetProperty(Topology.Property.vSocketsNumber, "1");
					}
				}
				else
				{
					//VM is not from vSphere 4.1 or above - Set The property to show 1
					vmProps.cpuSockets = 1;
					child.SetProperty(Topology.Property.vSocketsNumber, "1");
				}

				// provide cpuAllocReservation on both VM Type and VM Stats Type instead of only when relationship is set to vcInfo.
				vmProps.cpuAllocReservation = vmStats.cpuAllocReservation;
				vmProps.cpuCount = vmStats.cpuCount;
				child.SetProperty(Topology.Property.cpuCount, vmStats.cpuCount.ToString(CultureInfo.InvariantCulture));
				// Allocation is vCPUs times host MHz: 4 vCPUs on a 2600 MHz host gives 10400.
				child.SetProperty(Topology.Property.cpuAllocation, String.Format("{0}", (vmStats.cpuCount * vmStats.hostCpuMGz)));
				vmProps.cpuAllocation = (vmStats.cpuCount * vmStats.hostCpuMGz);

				//  see if a guest state should be modified.
				phase = "E";

				// Status passes through demoStatus before being stored so the event below compares
				// the adjusted value.
				vmStats.guestHeartbeatStatus = demoStatus(StateManager.Family.vmHeartbeat, vmStats.EntityID, vmStats.guestHeartbeatStatus, ManagedEntityStatus.red.ToString());
				StateManager states = StateManager.getInstance();
				string lastStatus = states.set(StateManager.Family.vmHeartbeat, vmStats.vmUniqueId, vmStats.guestHeartbeatStatus, vmStats.vmName);
				// An event fires only on a real change; a previous value of "unknown" (first
				// sighting) raises none. Green and any unlisted status use VP010.
				if (lastStatus != vmStats.guestHeartbeatStatus && lastStatus != "unknown")
				{
					string eventId = "VP010";
					if (vmStats.guestHeartbeatStatus == "yellow")
						eventId = "VP011";
					else if (vmStats.guestHeartbeatStatus == "gray")
						eventId = "VP012";
					else if (vmStats.guestHeartbeatStatus == "red")
						eventId = "VP013";
					CollectorEvent aevent = new CollectorEvent(eventId, hostStats.hostName, vmStats.vmUniqueId, vmStats.vmName, vmProps.guestHostName, lastStatus, vmStats.guestHeartbeatStatus, "");
					aevent.ems_node = aevent.NodeName = vmProps.customTag1; // use in VCOPS...
					aevent.segment = vmProps.customTag0;
					aevent.VCName = _t.hostname;

					_frontEnd.internalEventService(aevent, vmStats.createServiceId());
				}
				phase = "F";

				vmProps.memoryAllocReservation = vmStats.memoryAllocReservation;
				// Stats hold the maximum in GB, properties in MB: 4 becomes 4096.
				vmProps.memoryConfigMaximum = vmStats.memoryConfigMaximum * 1024; // unit conversion between vim1 and vim2 - GB to MB

				// boot time
				phase = "G";

				// timezone corrections
				if (runtime.bootTimeSpecified)
				{

					try
					{
						DateTime vmBootTime;
						vmBootTime = runtime.bootTime;
						// Boot time is shifted by the server clock delta before comparing with
						// local time.
						vmBootTime = vmBootTime.AddTicks(_serverDelta);
						// Milliseconds are cut to whole seconds; a boot 90500 ms ago gives 90.
						vmStats.upTime = (long)((DateTimeUtil.Now().Subtract(vmBootTime)).TotalMilliseconds); // MS since up
						vmStats.upTime = vmStats.upTime / 1000; // in seconds
					}
					catch (Exception exc)
					{ // do not let bad dates abort a collect!
						// zero it instead...
						NTrace.post(4, TID, "Boot time calc failed, " + NTrace.getMessage(exc) + ", using value of 0 for VM " + vmStats.vmName + ", Server delta=" + _serverDelta);
						// A bad date sets uptime to zero instead of aborting the whole collect.
						vmStats.upTime = 0;
					}
				}
				else
				{
					NTrace.post(4, TID, "Boot time is not specified using value of 0 for VM " + vmStats.vmName);
					vmStats.upTime = 0;
				}

				if (runtime.dasVmProtection != null)
				{
					child.SetProperty(Topology.Property.haProtection, runtime.dasVmProtection.dasProtected ? "Protected" : "Unprotected");
					vmProps.reserved2 = runtime.dasVmProtection.dasProtected ? "Protected" : "Unprotected";
				}
				else
				{
					child.SetProperty(Topology.Property.haProtection, "N/A");
					vmProps.reserved2 = "N/A";
				}

				// Results are stored only after every earlier step succeeded; a failure above
				// leaves this VM out of the new stats.
				newStats.vmStats[vmStats.EntityID] = vmStats;
				newStats.vmProps[vmProps.EntityID] = vmProps;

				// populate the VMware props as well so topology menu can show it
				phase = "H";
				SpecProperty[] list = { Topology.Property.guestFamily, Topology.Property.guestHostName, Topology.Property.guestOSFullName, Topology.Property.ipAddress, Topology.Property.toolsVersion };

				for (int i = 0; i < list.Length; i++)
				{
					// The ipAddress property is read from the "ipAddresses" field; empty values
					// never overwrite existing node properties.
					string s = getField(vmProps, list[i].Name == Topology.Property.ipAddress.Name ? "ipAddresses" : list[i].Name) as string;

					if (!string.IsNullOrEmpty(s))
					{
						child.SetProperty(list[i], s);
					}
				}

				if (!string.IsNullOrEmpty(vmStats.vmState))
				{
					child.SetProperty(Topology.Property.vmState, vmStats.vmState);
				}

				phase = "I";
				GetVMSnapshotInfo(vmStats, properties);
				GetVMSnapshot(newStats, properties, vmStats, layoutEx);

				ProcessVCAppliance(summary, child);

				NTrace.post(4, TID, "End gather1VMsInfo, host:guest " + hostStats.hostName + ":" + child.Id);
				Tally.stopTimer(timer);

				return properties;
			}
			catch (Exception exc)
			{
				NTrace.error("VP207", TID, _t, "gather1VMsInfo failed @ '" + phase + "' child=" + child.Id + ", " + NTrace.getMessage(exc));
				// Rethrowing with "throw exc" resets the stack trace; the phase letter in the log
				// shows where it failed.
				throw exc;
			}
		}

		private void ProcessVCAppliance(VirtualMachineSummary summary, TopologyNode vm)
		{
			try
			{
				string isVCSA = "false";
				string VCSAVersion = string.Empty;

				if (summary != null && summary.config != null)
				{
					if (summary.config.product != null)
					{
						// Name comparison is exact and case-sensitive; the annotation is only
						// checked when no product info exists.
						isVCSA = summary.config.product.name.Equals("VMware vCenter Server Appliance", StringComparison.InvariantCulture) ? "true" : "false";
						if (isVCSA.Equals("true", StringComparison.InvariantCulture))
						{
							VCSAVersion = summary.config.product.version;
						}
					}
					else if (!string.IsNullOrEmpty(summary.config.annotation))
					{
						isVCSA = summary.config.annotation.Contains("VMware vCenter Server Appliance") ? "true" : "false";
						if (isVCSA.Equals("true", StringComparison.InvariantCulture))
						{
							VCSAVersion = summary.config.annotation;
						}
					}
				}

				// Properties are always written, so a VM no longer matching gets "false" and an
				// empty version.
				if (vm != null)
				{
					vm.SetProperty(Topology.Property.vcsa, isVCSA);
					vm.SetProperty(Topology.Property.vcsaVersion, VCSAVersion);
				}
			}
			catch (Exception exc)
			{
				NTrace.post(1, TID, "ProcessVCAppliance failed, " + exc);
			}
		}

		private void processSnapshotInfo(VMwareVMStats vmStats, VirtualMachineFileLayoutEx layoutEx)
		{
			try
			{
				if (layoutEx != null && layoutEx.disk != null && layoutEx.snapshot != null && layoutEx.file != null)
				{
					double snapshotSize = 0;
					HashSet<int> snapshotFileKeys = new HashSet<int>();

					// Get a list of 'deltadisk' fileKeys

					foreach (VirtualMachineFileLayoutExDiskLayout disk in layoutEx.disk.Where(disk => disk.chain != null))
					{
						// Index 0 of each disk chain is the base disk, so starting at 1 collects
						// only the delta (snapshot) files; a chain of length 1 adds nothing.
						for (int i = 1; i < disk.chain.Length; i++)
						{
							foreach (int fileKey in disk.chain[i].fileKey)
								snapshotFileKeys.Add(fileKey);
						}
					}
					foreach (VirtualMachineFileLayoutExSnapshotLayout snapshot in layoutEx.snapshot)
					{
						// The snapshot's own data file (memory/state) counts toward snapshot size
						// as well as its delta disks; the HashSet keeps a file shared by several
						// chains or snapshots from being summed twice.
						snapshotFileKeys.Add(snapshot.dataKey);
						if (snapshot.disk != null)
						{
							foreach (VirtualMachineFileLayoutExDiskLayout disk in snapshot.disk.Where(disk => disk.chain != null))
							{// Similar logic as above, but now with the new 'disk' representation
								for (int i = 1; i < disk.chain.Length; i++)
								{
									foreach (int fileKey in disk.chain[i].fileKey)
										snapshotFileKeys.Add(fileKey);
								}
							}
						}
					}

					// Get a list of the corresponding files in the 'file' section of layoutEx.

					bool isSnapshotFile(VirtualMachineFileLayoutExFileInfo file)
					{
						return snapshotFileKeys.Contains(file.key);
					}


					// Only files whose key was gathered above are summed; a key with no matching
					// file entry contributes nothing.
					foreach (VirtualMachineFileLayoutExFileInfo file in layoutEx.file.Where(isSnapshotFile))
					{
						NTrace.post(4, TID, "   snapshot disk: " + file.name + " size: " + file.size);
						snapshotSize += file.size;
					}

					// Bytes to MB, two decimals: 3221225472 bytes / 1048576 gives 3072.00.
					vmStats.snapshotsSize = Math.Round(snapshotSize / 1048576d, 2);
					NTrace.post(4, TID, "   snapshot size: " + vmStats.snapshotsSize);
				}
				else
				{
					NTrace.post(3, TID, "layoutEx = null, vm = " + vmStats.vmName);
				}
			}
			catch (Exception exc)
			{
				NTrace.post(1, TID, "processSnapshotInf failed, " + exc);
			}
		}

		/// <summary>
		/// Sizes are keyed by snapshot key and hold the size of each snapshot's data file only; a
		/// later entry with the same key overwrites an earlier one.
		/// </summary>
		private Dictionary<string, long> GetSnapshotSizeByVm(string vmName, VirtualMachineFileLayoutEx layoutEx)
		{
			Dictionary<string, long> sizeByVmConsolidationNeeded = new Dictionary<string, long>();
			try
			{
				// On missing layout data an empty dictionary is returned, never null.
				if (layoutEx != null && layoutEx.snapshot != null && layoutEx.file != null)
				{
					foreach (VirtualMachineFileLayoutExSnapshotLayout snapshot in layoutEx.snapshot)
					{
						VirtualMachineFileLayoutExFileInfo file =
							layoutEx.file.FirstOrDefault(f => f.key.Equals(snapshot.dataKey));

						if (file != null)
						{
							sizeByVmConsolidationNeeded[snapshot.key.Value] = file.size;
						}
					}
				}
				else
				{
					NTrace.post(3, TID, "GetSnapshotSizeByVm, layoutEx = null, vm = " + vmName);
				}
			}
			catch (Exception xc)
			{
				NTrace.post(1, TID, "GetSnapshotSizeByVm failed, " + xc);
			}

			return sizeByVmConsolidationNeeded;
		}

	}
}
