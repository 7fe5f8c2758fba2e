/*
 * Builds host virtual switch nodes for the topology and turns raw host performance samples into
 * per-NIC, per-host and cluster statistics, including memory and CPU pressure and VM counts per
 * resource pool. AddVirtualSwitch writes into _hostVSwitchNameKey and _reporter and hands a State
 * to _provider for each switch. createHostNet fills a caller-supplied table keyed "host:nic".
 * updateCluster then adds those NIC rates, together with host disk and memory figures, into the
 * collection's cluster record. Management properties are merged into _mgmtProperties under a lock.
 * buildLunLookup fills _lunToDatastore, which both mapLunToDatastore methods read first before
 * falling back to vSAN disk mappings.
 */
namespace zenleVan.Collectors
{
	using System;
	using System.Threading;
	using System.Collections;
	using System.Collections.Generic;
	using System.Reflection;
	using System.Data;
	using zenleVan.SensorObserver;
    using ixtaNex;
    using ixtaNex.Listeners;
    using static ixtaNex.StateManager;
    using ixtaNex.Collectors;
    using System.Linq;
    using System.Collections.Concurrent;

    public partial class EsxPerfCollector : Collector, SettingsListener, IDisposable, PropertyChangeIF {

        /// <summary>
        /// Adds one HostVirtualSwitch node under the datacenter's "network" folder for each
        /// standard vswitch in the host config. It records each switch's service id per host, sets
        /// role tags, and registers a switch state reporter and a tracked State.
        /// </summary>
        private void AddVirtualSwitch(TopologyNode host, VimApi60.HostConfigInfo config) {
			TopologyNode dc = VimUtil.getDatacenter(host);
			string dcName = (dc == null ? "" : dc.Name);
			// The search is recursive, and the loop below does not break, so if several folders
			// are named "network" the last one found is used.
			List <TopologyNode> folders = _topo.GetChildren(dc, TopologyNode.NodeTypeEnum.DVSFolder, true);
			TopologyNode netFolder = null;
			foreach (TopologyNode folder in folders) {
				if (folder.Name == "network") {
					netFolder = folder;
				}
			}			
			// VirtualSwitches
			for (int i = 0; config != null && config.network != null && config.network.vswitch != null && (i < config.network.vswitch.Length); i++) {
                TopologyNode vs = new TopologyNode(host.Name + ":" + config.network.vswitch[i].name, TopologyNode.NodeTypeEnum.HostVirtualSwitch, config.network.vswitch[i].name);
                // The "VS:" prefix marks the id as a virtual switch; it is stripped again with
                // Replace when the reporter and the State are built.
                string nwId = "VS:" + vs.Id; // for accurate entity id reference in a composite service id
                #region HostVSwitch
                Dictionary<string, string> hsw;
                // The per-host map goes from switch name to service id. A second switch with the
                // same name on one host overwrites the earlier entry.
                if (_hostVSwitchNameKey.TryGetValue(host.Id, out hsw))
                {
                    hsw[config.network.vswitch[i].name] = nwId;
                    _hostVSwitchNameKey[host.Id] = hsw;
                }
                else
                {
                    hsw = new Dictionary<string, string>();
                    hsw[config.network.vswitch[i].name] = nwId;
                    _hostVSwitchNameKey[host.Id] = hsw;
                }
                #endregion
                vs.SetProperty (Topology.Property.serviceId,nwId);
				vs.SetProperty(Topology.Property.vCenterName, _t.hostname);
				vs.SetProperty(Topology.Property.datacenterName, dcName);
				vs.SetProperty(Topology.Property.host, host.Id);
				vs.SetProperty(Topology.Property.numPorts, config.network.vswitch[i].spec.numPorts.ToString());
				// The vMotion, fault tolerance and management tags are set only above apiVersion2
				// and when virtualNicManagerInfo is present; otherwise the node carries none of
				// the three.
				if(getVersionApi() > API.apiVersion2 && config.virtualNicManagerInfo != null)
				{
					VimApi60.VirtualNicManagerNetConfig[] vnic = config.virtualNicManagerInfo.netConfig;
					String vmotion = null;
					String ft_logging = null;
					String management = null;
					// Each netConfig whose nicType matches a tag name appends its
					// getVSwitchProperty text. Because null plus "" plus x gives x, the first
					// value has no leading comma: two vMotion entries "a" and "b" give "a,b".
					for(int vnicConfig = 0; vnic != null && vnicConfig < vnic.Length; vnicConfig++) {
						if (vnic[vnicConfig].nicType == Topology.Property.vmotion.Name) {
							vmotion = vmotion + (!String.IsNullOrEmpty (vmotion) ? ","  : "") + getVSwitchProperty(vnic[vnicConfig], Topology.Property.vmotion);
						} else if (vnic[vnicConfig].nicType == Topology.Property.faultToleranceLogging.Name) {
							ft_logging = ft_logging + (!String.IsNullOrEmpty (ft_logging) ? ","  : "") + getVSwitchProperty(vnic[vnicConfig], Topology.Property.faultToleranceLogging);

						} else if (vnic[vnicConfig].nicType == Topology.Property.management.Name) {
							management = management + (!String.IsNullOrEmpty (management) ? ","  : "") + getVSwitchProperty(vnic[vnicConfig], Topology.Property.management);
						}
					}
					//for vmotion tag
					if(String.IsNullOrEmpty(vmotion)) {
						vmotion = "Disabled";
					}else {
						vmotion = "Enabled (" + vmotion +")";
					}
					//for faultToleranceLogging tag
					if(String.IsNullOrEmpty(ft_logging)) {
						ft_logging = "Disabled";
					}else {
						ft_logging = "Enabled ("+ ft_logging +")";
					}
					//for management tag
					if(String.IsNullOrEmpty(management)) {
						management = "Disabled";
					}else {
						management = "Enabled ("+ management +")";
					}
					vs.SetProperty(Topology.Property.vmotion, vmotion);
					vs.SetProperty(Topology.Property.faultToleranceLogging, ft_logging);
					vs.SetProperty(Topology.Property.management, management);
				}
				netFolder.AddChild(vs);
                #region hostVirtualSwitch
                // A reporter is created only the first time a service id is seen, so repeated
                // calls for the same host reuse it, while Subscribe below still runs on every
                // call.
                if (!_reporter.ContainsKey(nwId))
                {
                    NetSwitchStateReporter reporter = new NetSwitchStateReporter(nwId.Replace("VS:", ""), host.Name, netType.VSW);
                    _reporter.Add(nwId, reporter);
                }
                // Get up/down status of NICs
                List <VMwareSensorStats> netStatsSwitch = VSwitchNicsStateChecking(config.network, vs.Name, host.Name);
                ((NetSwitchStateReporter)_reporter[nwId]).Subscribe(_provider);
                // The State is keyed by the bare switch id, without the "VS:" prefix, and is built
                // from the NIC up/down stats gathered just above.
                State switchState = new State(netStatsSwitch, nwId.Replace("VS:",""), _frontEnd);
                _provider.TrackState(switchState);          


				#endregion
            }
            
  
		}

		// NOTE:
		//    1) We can't rely on a specific order of "instance" types.
		//    2) Some metrics require different units than actuals -- so we have
		//       to do the conversion here.

        private void createHostNet(ixtaNex.VMwareHostStats hostStats, string perfFilter, ref string where, System.Collections.Generic.Dictionary<string, ixtaNex.VMwareHostNetStats> statsTbl, System.Collections.Generic.Dictionary<string, VimApi60.PhysicalNic> nicTbl, QueryResult qr, int count) {
			int counterId = qr.counterId[count];
			string instance = qr.instance[count];
			long value = qr.result[count];
			
			// A null name means the counter is not one known for the host group, so the sample is
			// logged and dropped.
			string fieldName = _counters.lookupLorbetiaName(counterId, Counters.counterGroup.host);
			if (fieldName == null) {
                NTrace.post(NTrace.DEBUG2, TID, "Ignoring unexpected counter, id=" + counterId);
                return;
			}
            // Limit the set of counters collected when demoting
            if (!isMember(fieldName, perfFilter)) return;
            // An empty instance is the host-wide row rather than a single NIC. It returns here
            // before where is changed, so no per-NIC entry is made.
            if (string.IsNullOrEmpty (instance)) return;
			where = "C";
			// The name is translated to the stats field name that setField looks up by reflection
			// at the end.
			fieldName = _counters.getFieldName(fieldName);
            NTrace.post(NTrace.DEBUG2, TID, "lorbetiaName=" + fieldName
                            + " id=" + counterId
                            + " instance=" + instance
                            + " result=" + value);

            ixtaNex.VMwareHostNetStats netStats;
			// With host "esx1" and instance "vmnic0" the key is "esx1:vmnic0", so each NIC of each
			// host gets exactly one entry per collection.
			if (! statsTbl.TryGetValue(hostStats.hostName + ":" + instance, out netStats)) {
				where = "D";
				netStats = new ixtaNex.VMwareHostNetStats();
				netStats.vcName = _t.hostname;
				netStats.clusterId = hostStats.clusterId;
				netStats.hostName = hostStats.hostName;
				netStats.netName = instance;

				ixtaNex.VMwareHostNetStats hostNet = netStats;

                VimApi60.PhysicalNic physicalNic;
				// nicTbl is keyed by device name, which must equal the counter instance. A missing
				// NIC or a null linkSpeed leaves linkSpeed at its default.
				if (nicTbl.TryGetValue(netStats.netName, out physicalNic)) {
					where = "E";
                    if (physicalNic.linkSpeed != null)
                        hostNet.linkSpeed = physicalNic.linkSpeed.speedMb;
				}

				statsTbl.Add(hostStats.hostName + ":" + instance, netStats);
			}
			where = "F";
			//In EN 8.0, the networkbytesTx/Rx will change the unit from Kbps to bytes per second, meanwhile unified with NI
			if(fieldName == "kbRx" || fieldName == "kbTx") {
				//As the interval value by Vcenter5.0 could be 1 minute or above, we need take down the actual sampleSecs from VC
				value = value * qr.sampleSecs;
			}
			//Collect the network dropped Packets
			if(fieldName == "droppedTx" || fieldName == "droppedRx"){
				// Dropped packets count toward both the NIC total and the host total, and both
				// totals only grow within one collection.
				netStats.droppedPacketsTotal += value;
				hostStats.droppedPacketsTotal += value;
			}
			//Handle the Usage.net.transmitted and Usage.net.received value for vClient API4.0
			if((getVersionApi() > API.apiVersion3 && fieldName == "totalUsageRate") || (getVersionApi() < API.apiVersion4  && (fieldName == "receiveRate" || fieldName == "transmitRate"))) {
				// The API version decides which counters feed the host's total usage rate:
				// totalUsageRate above apiVersion3, and receiveRate plus transmitRate below
				// apiVersion4.
				hostStats.totalNetUsageRate += value;
			}
			// This runs after the adjustments above, so the field receives the scaled value.
			setField(netStats, fieldName, value);

		}
		
		// Calculate per host deltas.
 		private void calculateHostDeltas(TopologyNode host, ixtaNex.VMwareStatsCollection newStats, ixtaNex.VMwareHostStats hostStats) {
            if (host == null || newStats == null || hostStats == null) {
                NTrace.post (NTrace.ERROR, TID, string.Format("Main options of calculateHostDeltas are null. Exiting..."));
                return;
            }
            NTrace.post(NTrace.DEBUG1, TID, "Begin calculateHostDeltas, host:[" + host.Id + "] " + host.Name);
			try {
				double cpuCores = 0;
				// Pressure is powered-on vCPUs * 100 / (cores * recommended vCPUs per core). For
				// example, 40 vCPUs on 8 cores with 5 per core gives 40*100/40 = 100. It is
				// skipped when cores are unparsable or zero.
				if (double.TryParse(host.GetProperty (Topology.Property.cpuCores), out cpuCores) && cpuCores > 0 && _recommendedvCPUPerCore > 0)
					hostStats.cpuPressure = Math.Round(((double)hostStats.totalvCpuPowerOnVm * 100 / (cpuCores * _recommendedvCPUPerCore)), 2);

                if (hostStats.memoryTotalMem != 0) {
                    hostStats.memoryAvailPct = ((hostStats.memoryAvail * 1024.0 * 100) / hostStats.memoryTotalMem);
                    // memoryUsageMb*1024 is compared with memoryTotalMem: 2048 MB used of 4194304
                    // gives 2048*1024*100/4194304 = 50.
                    hostStats.memoryUsedPct = Math.Round((hostStats.memoryUsageMb * 1024 * 100) / (hostStats.memoryTotalMem * 1.0), 2);
                }

				//calculate remaining properties for the Host
				try {
					long memoryTotalMem = 0; // total physical installed memory (MB)
					memoryTotalMem += hostStats.memoryTotalMem; 									// total physical installed memory (MB)
					// Memory pressure is configured VM memory plus host overhead plus common
					// shared memory minus shared memory, as a percentage of installed memory. For
					// example, vmMemoryTotal 2 with the other terms 0 and a total of 4194304 gives
					// 2*1048576*100/4194304 = 50.
					double vmTotalMM = hostStats.vmMemoryTotal * 1024 * 1024  									//mem configured on VM (free + consumed)
											+ hostStats.memoryOverhd 										//(Kb) memory consumed by host
											+ hostStats.memorySharedCommon      							//(kB)
											- hostStats.memoryShared * 1024;										//(kB)
					vmTotalMM = vmTotalMM * 100;
					// With a zero total the division is skipped, so the unscaled product is kept.
					// Negative results are clamped to 0.
					if (memoryTotalMem != 0) vmTotalMM /=  memoryTotalMem;
					if (vmTotalMM < 0) vmTotalMM = 0;
					hostStats.memoryPressure = Math.Round((vmTotalMM), 2);

					// Handle memory swap rate 
					if (_oldSwapRateHost != null) {
					    if (_oldSwapRateHost.ContainsKey(hostStats.hostName)) {
					        // The stored value is rounded with "F0" and parsed back, so 12.6
					        // becomes 13.
					        hostStats.memorySwapRate = long.Parse(string.Format("{0:F0}", ((double)_oldSwapRateHost[hostStats.hostName])));
					        NTrace.post(NTrace.DEBUG2, TID, "Memory SwapRate for host:[" + hostStats.hostName + "] = " + hostStats.memorySwapRate); 
					    }
					}

					// Handle memory swapin 
					if (_oldSwapin != null) {
					    if (_oldSwapin.ContainsKey(hostStats.hostName)) {
					        hostStats.memorySwapin = (long)_oldSwapin[hostStats.hostName];
					        NTrace.post(NTrace.DEBUG2, TID, "Memory SwapIn for host:[" + hostStats.hostName + "] = " + hostStats.memorySwapin); 
					    }
					}
					

					// Handle memory swapout 
					if (_oldSwapout != null) {
					    if (_oldSwapout.ContainsKey(hostStats.hostName)) {
					        hostStats.memorySwapout = (long)_oldSwapout[hostStats.hostName];
					        NTrace.post(NTrace.DEBUG2, TID, "Memory SwapOut for host:[" + hostStats.hostName + "] = " + hostStats.memorySwapout); 
					    }
					}

				} catch (Exception ex) {
					_errorStorage.AddParsingErrorObject(TopologyNode.NodeTypeEnum.HostSystem, host.Name);
					NTrace.post(NTrace.ERROR, TID, string.Format("Exception occured while calculating memswapped, swapout etc. of host. '{0}'", ex.Message));
			 	}

			} catch (Exception ex) {
				_errorStorage.AddParsingErrorObject(TopologyNode.NodeTypeEnum.HostSystem, host.Name);
				NTrace.error("VP327", TID, _t, "calculateHostDeltas failed, " + NTrace.getMessage(ex) + ", " + ex.StackTrace);
			}
			NTrace.post(NTrace.DEBUG1, TID, "End calculateHostDeltas, host:[" + host.Id + "] " + host.Name);
        }



        /// <summary>
        /// Sums the hosts, NICs, disks and VMs of one collection into its cluster record. The
        /// cluster fields are increased with +=, so calling this twice on the same collection would
        /// add every sum again.
        /// </summary>
        private void updateCluster(ixtaNex.VMwareStatsCollection newStats) {

            double memTotalMem = 0; // total physical installed memory (GB)
            long memUsage = 0; // used memory (Mb)
            long memOvrhd = 0; // (Kb) memory consumed by host
            long memSharedCommon = 0; //(Kb) common shared memory on all host
            double memShared = 0; // shared memory on all host
            double memConfigured = 0; //total Gb of configured Memory
            long memOvrhdAllVM = 0;

            foreach (VMwareVMStats v in newStats.vmStats.Values)
            {
                // VM overhead is summed apart from the hosts because it is added only to the
                // used-memory percentage further down.
                memOvrhdAllVM += v.memoryOverhdFromProperties;
            }

            foreach (VMwareHostStats h in newStats.hostStats.Values) {
                memTotalMem += h.memoryTotalMem; //(Kb) total physical installed memory 																
                memOvrhd += h.memoryOverhd; //(Kb) memory consumed by host
                memSharedCommon += h.memorySharedCommon;
                memShared += h.memoryShared;
                memConfigured += h.vmMemoryTotal; //(Gb) mem configured on VM (free + consumed)																
                memUsage += h.memoryUsageMb * 1024; //memory used
            }

            // Cluster receive and transmit come from each NIC's receiveRate and transmitRate, and
            // the usage rate then adds both of them.
            foreach (VMwareHostNetStats h in newStats.hostNets.Values) {
                newStats.cluster.kbRx += h.receiveRate;
                newStats.cluster.kbTx += h.transmitRate;
            }
            newStats.cluster.totalNetUsageRate += newStats.cluster.kbRx + newStats.cluster.kbTx;

            foreach (VMwareHostDiskStats h in newStats.hostDisks.Values) {
                newStats.cluster.kbRead += h.diskReadRate;
                newStats.cluster.kbWritten += h.diskWriteRate;
            }
            newStats.cluster.totalDiskUsageRate += newStats.cluster.kbRead + newStats.cluster.kbWritten;

            // The formula matches the per-host memory pressure in calculateHostDeltas but works on
            // cluster sums, with memConfigured in GB scaled to match the other terms.
            double vmTotalMM = memConfigured * 1024 * 1024; //mem configured on VM (free + consumed)
            vmTotalMM += memOvrhd; //(Kb) memory consumed by host
            vmTotalMM = vmTotalMM + memSharedCommon - memShared * 1024;
            vmTotalMM = vmTotalMM * 100;
            // With no installed memory reported, the cluster memory pressure and memory used
            // figures are left unchanged.
            if(memTotalMem != 0){
                vmTotalMM /= memTotalMem;

                if (vmTotalMM < 0) {
                    vmTotalMM = 0;
                }
                newStats.cluster.memoryPressure += Math.Round(vmTotalMM, 2);
                newStats.cluster.memoryUsedMB += memUsage/1024;

                // Host usage plus VM overhead as a share of installed memory: usage 2097152 with
                // overhead 0 against 4194304 gives 50.
                newStats.cluster.memoryUsedPct += Math.Round((memUsage + memOvrhdAllVM * 1024) / memTotalMem * 100, 2);
            }
            // Same formula as host CPU pressure, using the cluster's CPU count and powered-on vCPU
            // total.
            if (newStats.cluster.cpuCount > 0 && _recommendedvCPUPerCore > 0)
                newStats.cluster.cpuPressure += Math.Round(
                    (double)newStats.cluster.totalvCpuPowerOnVm / (double)(newStats.cluster.cpuCount * _recommendedvCPUPerCore) * 100, 2);
        }

		//Call the Topology API to get and set the total number of active/suspended/shutdown VMs of each resource pool
		private void updateResourcePools(ixtaNex.VMwareStatsCollection newStats) {
			// Only the text after the last ":" is kept, so "x:y:c1" becomes "c1". With no cluster
			// the id stays "" because LastIndexOf returns -1 and Substring(0) keeps the whole
			// string.
			string clusterId = "";
			if (newStats.cluster != null){
				clusterId = newStats.cluster.clusterId;
			}
			clusterId = clusterId.Substring(clusterId.LastIndexOf(":") + 1);
			// Only direct children are taken. Virtual apps are added to the pool list from
			// apiVersion3 on.
			List <TopologyNode> pools = _topo.GetChildren(_topo.GetNode (clusterId), TopologyNode.NodeTypeEnum.ResourcePool, false);
			if(getVersionApi() >= API.apiVersion3) {
				pools.AddRange(_topo.GetChildren(_topo.GetNode( clusterId), TopologyNode.NodeTypeEnum.VirtualApp, false));
			}

			// Hash of VMwareResourcePool
			Hashtable poolTbl = new Hashtable();
			if (pools != null) {
				foreach (TopologyNode pool in pools) {
					// The service id is "VMPOOL:" or "VMVAPP:" plus the connection hostname, "
					// [port]:" and the pool id. It is turned into an entity id to find the pool's
					// record in the collection.
					string serviceId = "VMPOOL:";
					if(getVersionApi() >= API.apiVersion3 && pool.Type == TopologyNode.NodeTypeEnum.VirtualApp)
						serviceId = "VMVAPP:";
					serviceId = serviceId + _t.hostname + " [" + _client.getTarget().port + "]:" + pool.Id;
                    NTrace.post(NTrace.DEBUG2, TID, string.Format("PoolID now is '{0}'", serviceId));
                    string entityId = ixtaNex.VMwareResourcePool.makeEntityID(serviceId);
					poolTbl[pool.Id] = newStats.resourcePool[entityId];
				}
			}
			
			// VM totals per resource pool
            
			List <TopologyNode> vms = _topo.GetChildren(_topo.Root, TopologyNode.NodeTypeEnum.VirtualMachine, true);
            // Every VM in the topology is counted into its pool, falling back to the vApp id when
            // no resource pool is set. A power state that is neither active nor shutdown is
            // counted as suspended.
            foreach (TopologyNode vm in vms) {
				string poolId = vm.GetProperty (Topology.Property.resourcePoolId);
				string powerState = vm.GetProperty (Topology.Property.powerState);
				if (string.IsNullOrEmpty (poolId)) {
					poolId = vm.GetProperty(Topology.Property.vAppId);
				}
				if (string.IsNullOrEmpty (poolId)) {
					NTrace.post(NTrace.ERROR, TID, "updateResourcePool: No poolId,skipping " + vm.Id);
				} else {
                ixtaNex.VMwareResourcePool pool = (ixtaNex.VMwareResourcePool)poolTbl[poolId];
				if (pool != null) {
					pool.vmTotal++;
					if (isActive(powerState)) {
						pool.vmActive++;
					} else if (isShutdown(powerState)) {
						pool.vmShutdown++;
					} else {
						pool.vmSuspended++;
					}

				}
				}

				// Get totals for the cluster as well
				string hostName = vm.GetProperty (Topology.Property.host);
				if (string.IsNullOrEmpty (hostName)) {
					NTrace.post(NTrace.ERROR, TID, "updateResourcePool: No hostname,skipping " + vm.Id);
					continue;
				}
				// Cluster totals include a VM only when its host's parent carries the cluster's
				// name, and templates (isTemplate equal to "true", ignoring case) are left out.
				// The pool counts above do not exclude templates.
				TopologyNode vmHost = _topo.NodeTable [hostName];
				if (vmHost != null && vmHost.Parent != null && newStats.cluster != null && vmHost.Parent.Name == newStats.cluster.clusterName) {

						if (string.Compare (vm.GetProperty (Topology.Property.isTemplate), "true", true) != 0) {
							newStats.cluster.vmTotal++;

							if (isActive (powerState)) {
								newStats.cluster.vmActive++;
							} else if (isShutdown (powerState)) {
								newStats.cluster.vmShutdown++;
							} else {
								newStats.cluster.vmSuspended++;
							}
						}

				}
			}
			
		}

        /// <summary>
        /// cpuUsedPct holds a sum across hosts at this point. It is divided by the reporting hosts
        /// plus _hostInCalculateMissedCount: a sum of 150 with 2 hosts and 1 missed gives 50. With
        /// no hosts and no missed count it is left as is.
        /// </summary>
        private void updateHostData(ixtaNex.VMwareStatsCollection newStats) {
            int counter = newStats.hostStats.Count;
            if (counter > 0) {
                if (newStats.cluster != null) {
                    newStats.cluster.cpuUsedPct = newStats.cluster.cpuUsedPct / (counter + _hostInCalculateMissedCount);
                }
            } else {
                if (newStats.cluster != null && _hostInCalculateMissedCount > 0) {
                    newStats.cluster.cpuUsedPct = newStats.cluster.cpuUsedPct / _hostInCalculateMissedCount;
                }
            }
        }

        /// <summary>
        /// Property change callbacks only write a trace line and update no cache or statistic;
        /// endOfChangeBatch does nothing.
        /// </summary>
        public void changeNotify( string changeType, string managedObjectType, string vmwareId, string propertyName, string value) {
            NTrace.post (NTrace.DEBUG1, TID, "PropertyWatcher: " + string.Format ("changeType={0}, managedObjectType={1}, vmwareId={2}, propertyName={3}, value={4}", changeType, managedObjectType, vmwareId, propertyName, value));
		}

		public void endOfChangeBatch() {
		}

		private string getHostname(String hostname) {
			// For the "ESX:api2" target type the connection's own hostname is returned whatever
			// name is passed in.
			if(this.getTargetType() == "ESX:api2") {
				return _t.hostname;
			}else {
				return hostname;
			}
		}

		//Run cache. Results are cached and when another query looks to match a property
		//just do it locally.
		//@return null if not populated; otherwise Hashtable is zero length if don't have AMY properties
		private Hashtable getPropertiesCache(PropertyCaches p, string mor) {
            // Reads without taking the lock used by putPropertiesCache. It returns null when
            // nothing has been stored for p, and otherwise the per-object table for mor, or null
            // if that object is absent.
            Hashtable h = (Hashtable)_mgmtProperties[p];
			if (h == null)
                return null;
			return (Hashtable)h[mor];
		}


		// Give to cache.
		private void putPropertiesCache(PropertyCaches p, Hashtable tbl) {
            // Under a lock on _mgmtProperties, the first table for p is stored as given. Later
            // tables are merged in entry by entry, with null values skipped so they never erase an
            // existing entry.
            bool lockTaken = false;
            Hashtable propTbl;
            Hashtable lockTbl = null;
            #region LockByDifferentFrontEnd
            try
            {
                // for collection thread synch with warm up thread, lock is necessary to avoider add exception
                Monitor.Enter(lockTbl = _mgmtProperties, ref lockTaken);
                propTbl = (Hashtable)_mgmtProperties[p];
			if (propTbl == null) {
					_mgmtProperties[p] = tbl;
			} else {
				foreach(string s in tbl.Keys){
					if(tbl[s] != null){
						propTbl[s] = tbl[s];
					}
				}
					_mgmtProperties[p] = propTbl;
			}
		}
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(lockTbl);
                }
            }
            #endregion
        }

		// Is this data available yet. Should use this to indicate if warm-up is complete.
		public bool haveProperties(PropertyCaches p) {
			// Becomes true after the first putPropertiesCache call for p and stays true, since
			// entries are merged and never removed.
			return (_mgmtProperties[p] != null);
		}


		/// <summary>
		/// Outside demo mode the true status is returned. In demo mode the first entity asked about
		/// in each family is given the fake status, which is then remembered for that entity. For
		/// example, with e1 asked first and then e2 in the same family, e1 gets the fake status
		/// every time and e2 keeps its true status.
		/// </summary>
		private string demoStatus(Family f, string entityId, string trueStatus, string fakeStatus) {
			if (! _demoMode)
				return trueStatus;
			string fam = f.ToString();
			string id = fam + "." + entityId;
			string demoStatus = (string)_demoMembers[id];
			if (demoStatus != null)
				return demoStatus;
			if (_demoFamilies.ContainsKey(fam))
				return trueStatus;
			NTrace.error("Demo", "EXCOL", "DemoStatus [" + f.ToString() + "] from " + trueStatus + " to " + fakeStatus + " for " + entityId);
			_demoFamilies[fam] = ".";
			_demoMembers[id] = fakeStatus;
			return fakeStatus;
		}

		/// <summary>
		/// Writes a public field by name through reflection. An Int32 field needs a boxed long,
		/// which is unboxed and narrowed; an Int64 field is parsed from the value's text; any other
		/// type is set directly. A missing field or wrong type is caught and logged.
		/// </summary>
		private void setField(object o, string fieldName, object value){
			string className = "";
			try {
				Type abc = o.GetType();
				className = abc.Name;
				FieldInfo f = abc.GetField(fieldName);
				if (f.FieldType.FullName == "System.Int32") {
					f.SetValue(o, (int)(long)value);
                }
                else if (f.FieldType.FullName == "System.Int64") {
                    f.SetValue(o, long.Parse (value.ToString()));
				} else {
					f.SetValue(o, value);
				}
			} catch (Exception ex) {
				NTrace.error("VP340", TID, _t, "setField failed, '" + className + "." + fieldName + "' " + ex);
			}
		}

		/// <summary>
		/// Unlike setField there is no catch here, so a missing field name makes the call throw.
		/// </summary>
		private object getField(object o, string fieldName) {
			Type abc = o.GetType();
			FieldInfo f = abc.GetField(fieldName);
			return f.GetValue(o);
		}

		private void updateAccessTime(Topology topo) {
		}

		private void initializeCounters() {
            try {
                // On success the connection-lost flag is cleared. On failure a Topology is created
                // if none exists, the flag is set, and the exception is rethrown to the caller.
                VimApi60.PerfCounterInfo[] counterList = _client.getPerformanceCounters();
                _counters = new Counters(counterList, _client);
                if (_topo != null) {
                    _topo.IsConnectionLost = false;
                }
                NTrace.post(NTrace.DEBUG1, TID, "initializeCounters: " + counterList.Length);
            }catch( Exception ex) {
                NTrace.error("VP350", TID, _t, "initializeCounters failed, " + NTrace.getMessage(ex));
                if (_topo == null) {
                    _topo = new Topology();
                }
                _topo.IsConnectionLost = true;
                throw;
            }
		}

		private object[] buildMorList(List <TopologyNode> topoNodes) {
            return VimUtil.buildMorList(topoNodes);
		}

        private String getMorValue(Object mor) {
            // The argument must be a ManagedObjectReference, or the cast throws.
            return ((VimApi60.ManagedObjectReference)mor).Value;
        }

        /// <summary>
        /// populates {host.device:, (datastoreinfo, datastoresummary)); host.device = host+naa id of device}
        /// </summary>
        /// <param name="hostInfoForDS"></param>
        public void buildLunLookup(System.Collections.Generic.Dictionary<string, System.Collections.ArrayList> hostInfoForDS) {
            try {
                foreach (string host in hostInfoForDS.Keys) {
                    System.Collections.ArrayList arrDatastore = hostInfoForDS[host];
                    for (int count = 0; arrDatastore != null && count < arrDatastore.Count; count++) {
                        object[] o = (object[])arrDatastore[count];
                        VimApi60.DatastoreInfo info = (VimApi60.DatastoreInfo)o[0];
                        VimApi60.DatastoreSummary summary = (VimApi60.DatastoreSummary)o[2];
                        if (info != null) {
                            // The exact type is compared, so subclasses of these info types match
                            // neither branch.
                            if (info.GetType() == typeof(VimApi60.VmfsDatastoreInfo)) {
                                foreach (VimApi60.HostScsiDiskPartition disk in ((VimApi60.VmfsDatastoreInfo)((VimApi60.DatastoreInfo)info)).vmfs.extent) {
                                    // VMFS keys are host + "." + extent disk name, and later
                                    // datastores overwrite earlier ones for the same key.
                                    _lunToDatastore[host + "." + disk.diskName] = new object[] { info, summary };
                                }
                            } else if (info.GetType() == typeof(VimApi60.NasDatastoreInfo)) {
                                VimApi60.DatastoreHostMount[] datastoreHostMounts = (VimApi60.DatastoreHostMount[])o[1];
                                for (int i = 0; i < datastoreHostMounts.Length; i++) {
                                    // NAS keys use the mount path without "/vmfs/volumes/", so
                                    // "/vmfs/volumes/abc" on host h gives "h.abc". Here the first
                                    // datastore stored for a key is kept.
                                    if (datastoreHostMounts[i].mountInfo.path != null && !_lunToDatastore.ContainsKey(host + "." + datastoreHostMounts[i].mountInfo.path.Replace("/vmfs/volumes/", ""))) {
                                        _lunToDatastore[host + "." + datastoreHostMounts[i].mountInfo.path.Replace("/vmfs/volumes/", "")] = new object[] { info, summary };
                                    }
                                }
                            }
                        }
                    }
                }
            } catch (Exception ex) {
                NTrace.error("VP360", TID, _t, "buildLunLookup failed, " + NTrace.getMessage(ex));
            }
        }

        //The info is cached in advance, so we will retrieve the data from the runMapLun cache for the reference from datastore to VM
        private string mapLunToDatastoreName(string host, string diskName, Hashtable cache) {
            string hostAndDevice = host + "." + diskName;
            object[] search;
            _lunToDatastore.TryGetValue(hostAndDevice, out search);
            if(search == null) {
                VimApi60.HostConfigInfo hc = cache["config"] as VimApi60.HostConfigInfo;
                if(hc == null) {
                    Hashtable hostData = (Hashtable)cache[host];
                    if(hostData == null) {
                        return NO_DATASTORE_ASSIGNED;
                    }
                    hc = hostData["config"] as VimApi60.HostConfigInfo;
                    if(hc == null) {
                        return NO_DATASTORE_ASSIGNED;
                    }
                }
                object hostMOR;
                // The vSAN path needs the host in _vsan and an API above apiVersion3. From
                // apiVersion4 on, only servers whose version starts with "5.5" continue.
                if(_vsan.TryGetValue(host, out hostMOR) && getVersionApi() > API.apiVersion3) {
                    if(getVersionApi() >= API.apiVersion4 && !_client.getVersion().StartsWith("5.5")) {
                        return NO_DATASTORE_ASSIGNED;
                    }
                    foreach(VimApi60.VsanHostDiskMapping diskMapping in hc.vsanHostConfig.storageInfo.diskMapping) {
                        VimApi60.HostScsiDisk[] nonSsd = diskMapping.nonSsd;
                        // A match is a substring test on device names, so diskName only has to
                        // appear inside a capacity disk's name. The datastore summary is taken
                        // from slot [2] of the _vsan entry.
                        if(Enumerable.Any<VimApi60.HostScsiDisk>(nonSsd, delegate (VimApi60.HostScsiDisk disk) {
                            return ((VimApi60.HostDevice)disk).deviceName.Contains(diskName);
                        })) {
                            object[] final = (object[]) hostMOR;
                            VimApi60.DatastoreSummary ds = final[2] as VimApi60.DatastoreSummary;
                            if(ds == null) {
                                // A null summary skips the rest of this mapping, including its SSD
                                // check, and moves on to the next mapping.
                                continue;
                            }
                            //as the key of datastore, name would be of trustness
                            return ds.name;
                        }
                        // The cache disk of the mapping is tested after its capacity disks.
                        if(((VimApi60.HostDevice)diskMapping.ssd).deviceName.Contains(diskName)) {
                            object[] ssdEntry = (object[]) hostMOR;
                            VimApi60.DatastoreSummary ds = ssdEntry[2] as VimApi60.DatastoreSummary;
                            if(ds != null) {
                                return ds.name;
                            }
                        }
                    }
                }
                return NO_DATASTORE_ASSIGNED;
            }
            // A hit from buildLunLookup returns the name from the DatastoreInfo stored at [0].
            VimApi60.DatastoreInfo dsi = (VimApi60.DatastoreInfo)search[0];
            return dsi.name;
        }

        //The info is cached in advance, so we will retrieve the data from the runMapLun cache for the reference from datastore to VM
        private string mapLunToDatastoreURL(string host, string diskName, Hashtable cache) {
            // Same lookup order as mapLunToDatastoreName but returns the datastore URL, and the
            // work is timed under the "mapLunToDatastoreId" tally.
            int matchDevFlag = ixtaNex.Tally.startTimer ("mapLunToDatastoreId");
            string hostAndDevice = host + "." + diskName;
            object[] search;
            _lunToDatastore.TryGetValue(hostAndDevice, out search);
            if (search == null) {
                VimApi60.HostConfigInfo hc = cache["config"] as VimApi60.HostConfigInfo;
                if (hc == null) {
                    Hashtable hostData = (Hashtable)cache[host];
                    if (hostData == null) {
                        return NO_DATASTORE_ASSIGNED;
                    }
                    hc = hostData["config"] as VimApi60.HostConfigInfo;
                    if (hc == null) {
                        return NO_DATASTORE_ASSIGNED;
                    }
                }
                object hostMOR;
                // Same vSAN conditions as in mapLunToDatastoreName: listed in _vsan, API above
                // apiVersion3, and the "5.5" version check from apiVersion4 on.
                if (_vsan.TryGetValue(host, out hostMOR) && getVersionApi() > API.apiVersion3) {
                    if (getVersionApi() >= API.apiVersion4 && !_client.getVersion().StartsWith("5.5")) {
                        return NO_DATASTORE_ASSIGNED;
                    }
                    foreach (VimApi60.VsanHostDiskMapping diskMapping in hc.vsanHostConfig.storageInfo.diskMapping) {
                        VimApi60.HostScsiDisk[] nonSsd = diskMapping.nonSsd;
                        // Capacity disks are matched by substring on device name, and the URL
                        // comes from the summary at [2] of the _vsan entry.
                        if (Enumerable.Any<VimApi60.HostScsiDisk>(nonSsd, delegate (VimApi60.HostScsiDisk disk) {
                            return ((VimApi60.HostDevice)disk).deviceName.Contains(diskName);
                        })) {
                            object[] final = (object[]) hostMOR;
                            VimApi60.DatastoreSummary ds = final[2] as VimApi60.DatastoreSummary;
                            if (ds == null) {
                                continue;
                            }
                            //as the key of datastore, name would be of trustness
                            return ds.url;
                        }
                        if (((VimApi60.HostDevice)diskMapping.ssd).deviceName.Contains(diskName)) {
                            object[] ssdEntry = (object[]) hostMOR;
                            VimApi60.DatastoreSummary ds = ssdEntry[2] as VimApi60.DatastoreSummary;
                            if (ds != null) {
                                return ds.url;
                            }
                        }
                    }
                }
                ixtaNex.Tally.stopTimer (matchDevFlag);
                return NO_DATASTORE_ASSIGNED;
            }
			// A prebuilt entry answers directly with the URL from its DatastoreInfo.
			VimApi60.DatastoreInfo info = (VimApi60.DatastoreInfo)search[0];
            ixtaNex.Tally.stopTimer (matchDevFlag);
            return info.url;
		}
	}
}
