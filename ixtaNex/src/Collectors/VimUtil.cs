/*
 * Builds in-memory Topology trees of a vSphere inventory from property-collector results, plus
 * helpers for managed-object reference lists, datastore folders and API version strings.
 * makeVCNode and makeTopologyNodeTuple turn an ObjectContent array into a table of id to (parent
 * id, node) tuples, which Topology.AddRecursively then links into a tree. buildTopology fetches
 * the full inventory this way, then runs targeted property queries over arrays made by
 * buildMorList to annotate hosts, resource pools, vApps and VMs. buildDatastoreTopology runs a
 * datastore-oriented query through the same tuple step and reshapes folders. Apart from the
 * constant trace tag, every table and Topology is created per call, so nothing is shared between
 * calls.
 */
#region 

using System;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Management;

#endregion 

namespace ixtaNex.Collectors 
{
    public static class VimUtil
    {   
        #region Private member

        /// <summary>
        /// Tag passed as the source id on every NTrace call in this class, so all of its log lines
        /// can be told apart.
        /// </summary>
        private const string TID = "VMUTL";

        #endregion 

        /// <summary>
        /// Converts topology nodes into an array of the ManagedObjectReference payloads that
        /// makeTopologyNodeTuple stored on them, for use as the object list of a property query.
        /// Cluster, resource pool and vApp nodes are kept only when their transparent property is
        /// null or "false". Example: three ResourcePool nodes with transparent null, "true" and
        /// "false" give a two-element array holding the first and third payloads. Null or empty
        /// input throws ArgumentException before anything is built.
        /// </summary>
        public static object[] buildMorList(List<TopologyNode> nodes) 
        {
            if (nodes == null) 
            {
                throw new ArgumentException("buildMorList: null argument given");
            }
            
            if (nodes.Count == 0)
            {
                throw new ArgumentException("buildMorList: zero count");
            }
              
            string debugMsg = "";
            // The array starts at one slot per node and is resized only in the branch below.
            VimApi60.ManagedObjectReference[] morList = new VimApi60.ManagedObjectReference[nodes.Count];
            int notTransparentCount = 0;
            if (nodes.Count > 0)
            {
                // Only the first node's type decides whether the array is shrunk, so the list is
                // expected to hold nodes of one type, as every caller in this class passes.
                if (nodes[0].Type == TopologyNode.NodeTypeEnum.ClusterComputeResource
                    || nodes[0].Type == TopologyNode.NodeTypeEnum.ResourcePool
                    || nodes[0].Type == TopologyNode.NodeTypeEnum.VirtualApp)
                {
                    for (int i = 0; i < nodes.Count; i++)
                    {
                        String transparent = nodes[i].GetProperty(Topology.Property.transparent);
                        if (transparent == null || transparent == "false")
                            notTransparentCount++;
                    }
                    // Resized to the count of non-transparent nodes so that filtered entries leave
                    // no null slots; the fill loop below writes these with the separate counter n.
                    morList = new VimApi60.ManagedObjectReference[notTransparentCount];
                }
            }

            // n is the next free slot for filtered node types, while other node types are written
            // at their own index i.
            int n = 0;
            for (int i = 0; i < nodes.Count; i++)
            {
                TopologyNode node = nodes[i];
                if (node.Type == TopologyNode.NodeTypeEnum.ClusterComputeResource
                    || node.Type == TopologyNode.NodeTypeEnum.ResourcePool
                    || node.Type == TopologyNode.NodeTypeEnum.VirtualApp)
                {
                    string transparent = node.GetProperty(Topology.Property.transparent);
                    if (transparent == null || transparent == "false")
                    {
                        // The separator depends on the list position i, not on how many ids were
                        // already written, so a skipped first node leaves a leading ", " in the
                        // trace text.
                        if (i > 0)
                        {
                            debugMsg += ", ";
                        }
                        debugMsg += node.Id;
                        morList[n] = (VimApi60.ManagedObjectReference)nodes[i].Payload;
                        n++;
                    }
                }
                else
                {
                    // Node types outside the filter, such as hosts, VMs or datacenters, are copied
                    // unconditionally.
                    if (i > 0)
                    {
                        debugMsg += ", ";
                    }
                    debugMsg += node.Id; ;
                    morList[i] = (VimApi60.ManagedObjectReference)nodes[i].Payload;
                }


            }
            // The type in the trace line is taken from the first node only.
            TopologyNode.NodeTypeEnum type = nodes[0].Type;
            NTrace.post(3, TID, "morList[" + type + "]: " + debugMsg);
            return morList;
        }
        /// <summary>
        /// Same conversion as the one-argument version, with two changes: ComputeResource nodes
        /// join the filtered types when retriveComputeResource is true, and a node is kept when its
        /// transparent value is null or equals transparentValue instead of "false". Example: with
        /// transparentValue "true", pool nodes marked "true" or unmarked are kept and those marked
        /// "false" are dropped.
        /// </summary>
        public static object[] buildMorList(List<TopologyNode> nodes, bool retriveComputeResource, string transparentValue)
        {
            if (nodes == null)
            {
                throw new ArgumentException("buildMorList: null argument given");
            }
            
            if (nodes.Count == 0)
            {
                throw new ArgumentException("buildMorList: zero count");
            }
              
            string debugMsg = "";
            VimApi60.ManagedObjectReference[] morList = new VimApi60.ManagedObjectReference[nodes.Count];
            int notTransparentCount = 0;
            if (nodes.Count > 0)
            {
                if (nodes[0].Type == TopologyNode.NodeTypeEnum.ClusterComputeResource
                    || nodes[0].Type == TopologyNode.NodeTypeEnum.ResourcePool
                    || nodes[0].Type == TopologyNode.NodeTypeEnum.VirtualApp
                    || (retriveComputeResource && nodes[0].Type == TopologyNode.NodeTypeEnum.ComputeResource))
                {
                    for (int i = 0; i < nodes.Count; i++)
                    {
                        String transparent = nodes[i].GetProperty(Topology.Property.transparent);
                        // The same test is repeated in the fill loop below; both must match, or
                        // the resized array and the number of writes to it would differ.
                        if (transparent == null || transparent == transparentValue) 
                            notTransparentCount++;
                    }
                    morList = new VimApi60.ManagedObjectReference[notTransparentCount];
                }
            }

            int n = 0;
            for (int i = 0; i < nodes.Count; i++)
            {
                TopologyNode node = nodes[i];
                if (node.Type == TopologyNode.NodeTypeEnum.ClusterComputeResource
                    || node.Type == TopologyNode.NodeTypeEnum.ResourcePool
                    || node.Type == TopologyNode.NodeTypeEnum.VirtualApp
                    || (retriveComputeResource && node.Type == TopologyNode.NodeTypeEnum.ComputeResource))
                {
                    String transparent = node.GetProperty(Topology.Property.transparent);
                    if (transparent == null || transparent == transparentValue)
                    {
                        if (i > 0)
                        {
                            debugMsg += ", ";
                        }
                        debugMsg += node.Id;
                        morList[n] = (VimApi60.ManagedObjectReference)nodes[i].Payload;
                        n++;
                    }
                }
                else
                {
                    if (i > 0)
                    {
                        debugMsg += ", ";
                    }
                    debugMsg += node.Id; ;
                    morList[i] = (VimApi60.ManagedObjectReference)nodes[i].Payload;
                }


            }
            TopologyNode.NodeTypeEnum type = nodes[0].Type;
            NTrace.post(3, TID, "morList[" + type + "]: " + debugMsg);
            return morList;
        }
        
        /// <summary>
        /// Id and serviceId of the vCenter target node, built from the target host name between a
        /// fixed prefix and suffix, for example "VMFOLDER:vc1:lorbetia" for host "vc1".
        /// addDatastore uses it to find that node again.
        /// </summary>
        public static string createTargetId(Target t)
        {
        return "VMFOLDER:" + t.hostname + ":lorbetia";
        }
        
        /// <summary>
        /// Places a datastore node under a named folder hanging off the vCenter target node,
        /// creating the folder on first use. The folder id is folderName, the target host name and
        /// the fixed suffix joined by colons, for example "Datastores:vc1:lorbetia", so repeated
        /// calls for one target reuse a single folder.
        /// </summary>
        public static void addDatastore(Target t, Topology topo, TopologyNode datastore, string folderName, TopologyNode.NodeTypeEnum folderType)
        {
            // Nothing is added when a node whose id equals the datastore's serviceId already
            // exists in the topology, which makes repeated calls for the same datastore harmless.
            if (topo.GetNode(datastore.GetProperty(Topology.Property.serviceId)) != null) {
                return;
            }
            string folderId = folderName + ":" + t.hostname + ":lorbetia";
            TopologyNode stateFolder = topo.GetNode(folderId);
            // The folder is stored with serviceId equal to its id and vmwareId "none", matching
            // the other synthetic nodes in this class, and is attached under the node found by
            // createTargetId.
            if (stateFolder == null) {
                stateFolder = new TopologyNode(folderId, folderType, folderName);
                stateFolder.SetProperty(Topology.Property.serviceId, folderId);
                stateFolder.SetProperty(Topology.Property.vmwareId, "none");
                TopologyNode targetNode = topo.GetNode(createTargetId(t));
                topo.AddChild(targetNode, stateFolder);

            }
            topo.AddChild(stateFolder, datastore);
        }
        /// <summary>
        /// Per-host variant: the folder id is "Datastores:" plus the host node's name, for example
        /// "Datastores:esx1", and the folder is created under the host node itself instead of under
        /// the target node.
        /// </summary>
        public static void addDatastore(Topology topo, TopologyNode hostNode, TopologyNode datastore)
        {
            if (topo.GetNode(datastore.GetProperty(Topology.Property.serviceId)) != null)
            {
                return;
            }
            string folderId = "Datastores:" + hostNode.Name;
            TopologyNode stateFolder = topo.GetNode(folderId);
            if (stateFolder == null)
            {
                stateFolder = new TopologyNode(folderId, TopologyNode.NodeTypeEnum.DSFolder, "Datastores");
                stateFolder.SetProperty(Topology.Property.serviceId, folderId);
                stateFolder.SetProperty(Topology.Property.vmwareId, "none");
                topo.AddChild(hostNode, stateFolder);

            }
            topo.AddChild(stateFolder, datastore);
        }
        /// <summary>
        /// Builds a datastore-centred topology starting from the inventory root folder and returns
        /// the raw ObjectContent through ocList, so the caller can reuse the property values
        /// without a second query. Any failure is logged at level 1 and rethrown unchanged, and the
        /// leave trace in finally runs on both paths.
        /// </summary>
        public static Topology buildDatastoreTopology(VimClient client, out VimApi60.ObjectContent[] ocList, bool datastoreScanInterval, string datastoreCollector)
        {

            NTrace.post(4, TID, "Entered makeDatastoreTopology [" + client.getTarget().hostname + "]");
            Topology topo = new Topology();

            try
            {

                VimApi60.ServiceContent context = client.getServiceContent();
                if (context == null)
                {
                    NTrace.post(3, TID, "Client is not connected. ServiceContent is null.");
                    throw new ArgumentException("Client is not connected. ServiceContent is null.");
                }

                // The root folder is the single starting entity; its type is not HostSystem, so
                // getObjectContentForDatastores uses the recursive traversal.
                VimApi60.ManagedObjectReference[] MORs = new VimApi60.ManagedObjectReference[]{context.rootFolder}; 
                ocList = getObjectContentForDatastores(client, MORs, datastoreScanInterval);
                // An empty cluster table is passed, so every ClusterComputeResource in this
                // topology is marked transparent "true".
                Hashtable tuples = makeTopologyNodeTuple(client, new Hashtable(), ocList, makeVCNode(client, datastoreCollector));
                // A null tuple table is replaced by an empty collection so the loop below simply
                // does nothing.
                ICollection tautoup = tuples == null ? new Hashtable() : tuples.Keys;
                foreach (string stateId in tautoup)
                {
                    try
                    {
                        TopologyTuple tuple = (TopologyTuple)tuples[stateId];
                        // VirtualMachine tuples are not used as starting keys here. An
                        // ArgumentException while adding one node is logged and that node is
                        // skipped, while any other exception ends the whole build through the
                        // outer catch.
                        if (tuple.node.Type != TopologyNode.NodeTypeEnum.VirtualMachine)
                        {
                            topo.AddRecursively(stateId, tuples);
                        }
                    }
                    catch (ArgumentException e)
                    {
                        NTrace.post(4, TID, "Failed while adding node:" + stateId + ". " + e.Message);
                    }
                }
                // For API 2.5 the datastores arrive directly under the vCenter node (see
                // makeTopologyNodeTuple). This block moves them under one "Datastores" folder per
                // datacenter, using the Datacenter datastore property requested only for that
                // version.
                if (client.getVersionApi() == VcVersion.VMAPI25)
                {
                    List<TopologyNode> datacenters = topo.GetChildren(topo.Root, TopologyNode.NodeTypeEnum.Datacenter, true);
                    foreach (TopologyNode node in datacenters) 
                    {
                        for (int j = 0; ocList != null && j < ocList.Length; j++)
                        {
                            if (ocList[j].obj.Value == node.Id)
                            {
                                for (int k = 0; ocList[j].propSet != null && k < ocList[j].propSet.Length; k++)
                                {
                                    if (ocList[j].propSet[k].name == "datastore" && ocList[j].propSet[k].val != null && ((VimApi60.ManagedObjectReference[])ocList[j].propSet[k].val).Length != 0)
                                    {
                                        // Folder id example: datacenter "datacenter-2" gives
                                        // "VMDSFOLDER:datacenter-2:lorbetia", which is also stored
                                        // as its serviceId.
                                        TopologyNode folder = new TopologyNode("VMDSFOLDER:" + node.Id + ":lorbetia" , TopologyNode.NodeTypeEnum.DSFolder, "Datastores");
                                        folder.SetProperty(Topology.Property.serviceId, folder.Id);
                                        topo.AddChild(node, folder); 
                                        for (int l = 0; l < ((VimApi60.ManagedObjectReference[])ocList[j].propSet[k].val).Length; l++)
                                        {
                                            TopologyNode dsnode = topo.GetNode(((VimApi60.ManagedObjectReference[])ocList[j].propSet[k].val)[l].Value);
                                            if (dsnode != null) 
                                            {
                                                // The datastore is removed from its current place
                                                // and then re-added under the new folder; datastores
                                                // listed by the datacenter but absent from the tree
                                                // are skipped.
                                                topo.DeleteNode(dsnode.Id);
                                                topo.AddChild(folder, dsnode);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // Every real inventory Folder becomes a DSFolder, and its serviceId prefix is
                // rewritten, for example "VMFOLDER:vc1:group-s5" becomes
                // "VMDSFOLDER:vc1:group-s5". Network folders were already retyped to DVSFolder and
                // the target node has type Target, so neither is matched here.
                List<TopologyNode> childList = topo.GetChildren(topo.Root, TopologyNode.NodeTypeEnum.Folder, true);
                foreach (TopologyNode child in childList)
                {
                    child.Type = TopologyNode.NodeTypeEnum.DSFolder;
                    child.Properties[Topology.Property.serviceId.Name] = 
                        child.GetProperty(Topology.Property.serviceId).Replace("VMFOLDER", "VMDSFOLDER");
                }
                return topo;
            }
            catch (Exception e)
            {
                NTrace.post(1, TID, "makeDatastoreTopology  failed, " + e.ToString());
                throw;
            }
            finally 
            {
            NTrace.post(4, TID, "Leaving makeDatastoreTopology [" + client.getTarget().hostname + "] ");
            }
        }
      
        /// <summary>
        /// Chooses the property specification and traversal for a datastore query by API version
        /// and by the type of the first entity, then runs one recursive retrieval. A null or empty
        /// entity array is logged and yields an empty array without contacting the server.
        /// </summary>
        public static VimApi60.ObjectContent[] getObjectContentForDatastores(VimClient client, VimApi60.ManagedObjectReference[] entity, bool datastoreScanInterval)
        {
            if (entity == null || entity.Length == 0)
            {
                NTrace.post(3, TID, "getObjectContentForDatastores failed because entity is null or entity.count = 0");
                return new VimApi60.ObjectContent[0];
            }

            bool foldMode = false;
            string[][] propList;
            // Each inner array starts with a type name followed by the properties to read for that
            // type; all branches ask ManagedEntity for name and parent, which
            // makeTopologyNodeTuple needs.
            if (client.getVersionApi() != VcVersion.VMAPI25)
            {             
                // Fold mode applies only when the datastore scan flag is set and the API is newer
                // than 2.5; it adds the VirtualMachine storage and fault-tolerance entries and
                // switches to the traversal that includes VMs. API levels below VMAPI25 take the
                // else branch.
                if (datastoreScanInterval && client.getVersionApi() > VcVersion.VMAPI25)
                {
                    propList = new string[][]{new string[]{"ManagedEntity", "name", "parent"},
                        entity[0].type != "HostSystem" ? getPropertiesListForDS(client, false, true) : getPropertiesListForDS(client, true, true),
                        new string[]{"VirtualMachine", "storage", "config.ftInfo"}};
                    foldMode = true;
                } //List of properties to retrieve for vSphere 4, 5, 6
                else 
                {
                    propList = new string[][]{new string[]{"ManagedEntity", "name", "parent"},
                        entity[0].type != "HostSystem" ? getPropertiesListForDS(client, false, true) : getPropertiesListForDS(client, true, true)};
                }
            } //List of properties to retrieve for vSphere 2.5
            else
            {
                // Version 2.5 also reads the Datacenter datastore list, which
                // buildDatastoreTopology uses to regroup datastores under per-datacenter folders.
                propList = new string[][]{new string[]{"ManagedEntity", "name", "parent"},
                    entity[0].type != "HostSystem" ? getPropertiesListForDS(client, false, true) : getPropertiesListForDS(client, true, true),
                    new string[]{"Datacenter", "datastore"}};
            }
            // A non-host start uses buildDatastoreTraversalWithVm(true) in fold mode and
            // buildDatastoreTraversal(true) otherwise; a HostSystem start uses
            // buildDatastoreTraversal(false) together with the simple property list.
            VimApi60.ObjectContent[] ocRet = client.getContentsRecursively(entity, propList, 
                entity[0].type != "HostSystem" ? foldMode ? client.buildDatastoreTraversalWithVm(true) : client.buildDatastoreTraversal(true) : client.buildDatastoreTraversal(false));
            return ocRet;
        }
       
        /// <summary>
        /// Returns the Datastore property list for a query, led by the type name "Datastore".
        /// simpleQuery picks a short list controlled by a per-server registry flag; otherwise the
        /// list depends on the API and version string. Example: simpleQuery true, flag false,
        /// recursiveQuery true gives {"Datastore","info","summary","host","vm"}, since "config" is
        /// removed afterwards.
        /// </summary>
        public static string[] getPropertiesListForDS(VimClient client, bool simpleQuery, bool recursiveQuery)
        {

            string[] propList;
            if (simpleQuery)
            {
                // The registry key path is built per target host name; the flag defaults to false,
                // giving the longer list that includes info and vm.
                if (RegistryAccess.getInstance().getBoolean(
                    "Config/VIServers/" + client.getTarget().hostname, "Datastores", false))
                {
                    propList = new string[]{"Datastore", "summary", "host", "config"};
                }
                else
                {
                    propList = new string[]{"Datastore", "info", "summary", "host", "config", "vm"};
                }
            }
            else if (client.getVersionApi() == VcVersion.VMAPI70 || client.getVersionApi() == VcVersion.VMAPI50
                || client.getVersionApi() == VcVersion.VMAPI40 || client.getVersionApi() == VcVersion.VMAPI25 )
            {
                // API 7.0, 5.0, or 4.x whose version string lacks "4.0", adds iormConfiguration. A
                // "4.0" version string drops it. Any other case here, in practice VMAPI25, reads
                // summary.name and value instead of name, which is why makeTopologyNodeTuple falls
                // back to summary.name.
                propList = client.getVersionApi() == VcVersion.VMAPI70 || client.getVersionApi() == VcVersion.VMAPI50
                    || (client.getVersionApi() == VcVersion.VMAPI40 && !client.getVersion().Contains("4.0")) ? new string[]{ "Datastore", "info", "summary", "host", "availableField", "customValue", "name", "parent", "iormConfiguration", "vm" } :
                        client.getVersion().Contains("4.0") ? new string[]{ "Datastore", "info", "summary", "host", "availableField", "customValue", "name", "parent", "vm" } :
                            new string[]{ "Datastore", "info", "summary", "host", "availableField", "summary.name", "value" };

            } 
            else
            {
                propList = new string[]{"Datastore", "info", "summary", "host", "name", "parent"};
            }
            // An ArrayList is used so single entries can be removed; Remove deletes only the first
            // match and does nothing when the entry is absent.
            ArrayList listRet = new ArrayList();
            listRet.AddRange(propList);
            // Without recursion the leading type name is removed, leaving only property paths.
            if (!recursiveQuery)
            {
                listRet.Remove("Datastore");
            }
            else
            {
                if (simpleQuery)
                {
                    listRet.Remove("config");
                }
            }
            return (string[])listRet.ToArray(typeof (string));
        }
        /// <summary>
        /// Discovers the whole inventory of one vCenter or host target and annotates it in stages:
        /// connection state and product version on hosts, resource pool and vApp membership on VMs,
        /// transparency of pools and vApps, host back-pointers on VMs and, when power is true, VM
        /// power state. Each stage sets stagetag so a failure log names the stage reached.
        /// </summary>
        public static Topology buildTopology(VimClient client, bool power, string datastoreCollector)
        {
            string[][] propList = new string[][] { new string[] { "ManagedEntity", "name", "parent" } };
            // Stage letters A to K appear in the VU110 error text; they mark progress only and are
            // read solely by the catch blocks.
            string stagetag = "A";
            int timer = Tally.startTimer("buildTopology");
            // Inclusion tables for this target, keyed by compute resource id; clusterHash decides
            // cluster transparency in makeTopologyNodeTuple, and both tables decide pool and vApp
            // transparency further down.
            Hashtable clusterHash = TargetManager.getInstance().getInclusionsCluster(client.getTarget());
            Hashtable notClusterHash = TargetManager.getInstance().getInclusionsNotCluster(client.getTarget());
            List<TopologyNode> transparentHosts = new List<TopologyNode>();
            try
            {
                // grab the root of the inventory.
                VimApi60.ServiceContent context = client.getServiceContent();
                if (context == null)
                {
                    NTrace.post(3, TID, "Client is not connected. ServiceContent is null.");
                    throw new ArgumentException("Client is not connected. ServiceContent is null.");
                }

                VimApi60.ManagedObjectReference[] MORs = { context.rootFolder };
                // One query over the full traversal from the root folder, reading only name and
                // parent for every managed entity; this is the raw material for the tuple table.
                VimApi60.ObjectContent[] ocList = client.getContentsRecursively(MORs, propList, client.buildFullTraversal());
                if (ocList == null)
                {
                    NTrace.post(3, TID, "No inventory contents retrieved");
                    throw new ArgumentException("No inventory contents retrieved, verify login permissions");
                }
                else
                {
                    NTrace.post(3, TID, "Successfully retrieved inventory entities list, "
                                                        + ocList.Length + " items, t=" + client.getTarget().hostname);
                }
                stagetag = "B";
                TopologyNode vcNode = makeVCNode(client, datastoreCollector);
                stagetag = "C";
                // The tuple table includes a root node and the vCenter node ahead of every
                // inventory object.
                Hashtable tuples = makeTopologyNodeTuple(client, clusterHash, ocList, vcNode);
                stagetag = "D";
                Topology topo = new Topology();
                foreach (string stateId in tuples.Keys)
                {
                    try
                    {
                        // Unlike buildDatastoreTopology, a failure on any node is logged with its
                        // id and type and aborts the whole build.
                        topo.AddRecursively(stateId, tuples);
                    }
                    catch
                    {
                        NTrace.post(1, TID, "AddRecursively failed " + stateId + " type " + ((TopologyTuple)tuples[stateId]).node.Type);
                        throw;
                    }
                }
                // Must run after the tree exists, because it looks up datacenter nodes to attach
                // synthetic network folders for API 2.5 and older.
                AddNetworkFolder(client, topo);

                stagetag = "E";
                List<TopologyNode> hosts = topo.GetChildren(topo.Root, TopologyNode.NodeTypeEnum.HostSystem, true);
                // With no hosts the partially built topology is returned without state, pool, vApp
                // or power annotations.
                if (hosts == null || hosts.Count == 0)
                {
                    NTrace.post(2, TID, "No Hosts found - bailing");
                    return topo;
                }

                // retrieve a snapshot of connectionState via targeted call.
                Hashtable stateTable = client.getObjectProperties("@RetrieveProperties-3", buildMorList(hosts), new string[] { "summary.runtime.connectionState", "summary.runtime.inMaintenanceMode" });
                // The two host queries use separate MOR lists over the same hosts. Results are
                // keyed by MOR value, which equals the node id because makeTopologyNodeTuple uses
                // oc.obj.Value as the id.
                Hashtable productVersion = client.getObjectProperties("@RetrieveProperties-3", buildMorList(hosts), new string[] { "summary.config.product.version" });
                // apply the results
                
                foreach (string id in stateTable.Keys)
                {
                    // Connection state and maintenance mode are stored as the text of the returned
                    // values.
                    NTrace.post(3, TID, "Host " + topo.NodeTable[id].Name + " connectionState = " + ((Hashtable)stateTable[id])["summary.runtime.connectionState"].ToString());
                    topo.NodeTable[id].SetProperty(Topology.Property.maintenanceModeEnabled, ((Hashtable)stateTable[id])["summary.runtime.inMaintenanceMode"].ToString());
                    topo.NodeTable[id].SetProperty(Topology.Property.connectionState, ((Hashtable)stateTable[id])["summary.runtime.connectionState"].ToString());
                }
                
                foreach (string id in productVersion.Keys)
                {
                    NTrace.post(3, TID, "Host " + topo.NodeTable[id].Name + " vmwareVersion = " + ((Hashtable)productVersion[id])["summary.config.product.version"].ToString());
                    topo.NodeTable[id].SetProperty(Topology.Property.vmwareVersion, ((Hashtable)productVersion[id])["summary.config.product.version"].ToString());
                }
                
                object[] morList;
                Hashtable poolsHash;

                // Resource pool stage: every VM listed in a pool's vm property gets resourcePoolId
                // set to that pool's node id.
                List<TopologyNode> resPools = topo.GetChildren(topo.Root, TopologyNode.NodeTypeEnum.ResourcePool, true);
                if (resPools == null || resPools.Count == 0)
                {
                    NTrace.post(2, TID, "No Resource Pools found");
                }
                else
                {
                    morList = buildMorList(resPools);
                    poolsHash = client.getObjectProperties("@RetrieveProperties-2a", morList, new string[] { "vm" });

                    stagetag = "F";
                    foreach (TopologyNode node in resPools)
                    {
                        Hashtable prop;
                        // Payload holds the ManagedObjectReference set in makeTopologyNodeTuple,
                        // and its Value is the key used by getObjectProperties results.
                        if (!poolsHash.ContainsKey(((VimApi60.ManagedObjectReference)node.Payload).Value))
                        {
                            NTrace.post(2, TID, "Pool '" + node.Name + "' has no 'vm' property");
                            continue;
                        }
                        else
                        {
                            prop = (Hashtable)poolsHash[((VimApi60.ManagedObjectReference)node.Payload).Value];
                            if (prop == null)
                            {
                                NTrace.post(2, TID, "Pool '" + node.Name + "' has no 'vm' property");
                                continue;
                            }
                        }
                        VimApi60.ManagedObjectReference[] vms = (VimApi60.ManagedObjectReference[])prop["vm"];
                        if (vms == null)
                        {
                            NTrace.post(2, TID, "Resource Pool '" + node.Name + "' has no VMs");
                            continue;
                        }
                        // Only the first VM is checked. If its parent is the vCenter node, meaning
                        // it had no parent property in the inventory, the pool is queued with the
                        // vApps so its VMs are moved under the datacenter VM folder below.
                        if (vms.Length>0)
                        {
                            if (topo.NodeTable.ContainsKey(vms[0].Value))
                                if (topo.NodeTable[vms[0].Value] != null)
                                    if (topo.NodeTable[vms[0].Value].Parent.Id == vcNode.Id)
                                        transparentHosts.Add(node);
                        }
                        // VMs created after the inventory snapshot are absent from the tree; they
                        // are logged and skipped.
                        for (int k = 0; vms != null && k < vms.Length; k++)
                        {
                            string vmid = vms[k].Value;
                            TopologyNode vm = topo.GetNode(vmid);
                            if (vm == null)
                            {
                                NTrace.post(2, TID, "Host '" + node.Name + "' VM: " + vmid + " added since MOR lis retrieval");
                                continue;
                            }
                            vm.SetProperty(Topology.Property.resourcePoolId, node.Id);
                        }
                    }
                }

                // vApps exist from API 4.0 on; queued pools from the previous stage are handled in
                // the same loop.
                if (client.getVersionApi() >= VcVersion.VMAPI40)
                {
                    List<TopologyNode> vApps = topo.GetChildren(topo.Root, TopologyNode.NodeTypeEnum.VirtualApp, true);
                    vApps.AddRange(transparentHosts);
                    if (vApps == null || vApps.Count == 0)
                    {
                        NTrace.post(2, TID, "No vApp found");
                    }
                    else
                    {
                        // The list mixes VirtualApp nodes with queued pools; neither has a
                        // transparent value yet at this point, so buildMorList keeps them all.
                        morList = buildMorList(vApps);
                        poolsHash = client.getObjectProperties("@RetrieveProperties-2a", morList, new string[] { "vm" });
                        List<TopologyNode> datacenters = topo.GetChildren(topo.Root, TopologyNode.NodeTypeEnum.Datacenter, true);
                        Hashtable datacentersHash = new Hashtable();
                        if (datacenters != null && datacenters.Count > 0)
                        {
                            // Each datacenter's vmFolder reference is read once and looked up per
                            // VM through the datacenter found by getDatacenter.
                            datacentersHash = client.getObjectProperties("@RetrieveProperties-2a-1", buildMorList(datacenters), new string[] { "vmFolder" });
                        }
                        stagetag = "F1";
                        foreach (TopologyNode node in vApps)
                        {
                            Hashtable prop;
                            if (!poolsHash.ContainsKey(((VimApi60.ManagedObjectReference)node.Payload).Value))
                            {
                                NTrace.post(2, TID, "vApp '" + node.Name + "' has no 'vm' property");
                                continue;
                            }
                            else
                            {
                                prop = (Hashtable)poolsHash[((VimApi60.ManagedObjectReference)node.Payload).Value];
                                if (prop == null)
                                {
                                    NTrace.post(2, TID, "vApp '" + node.Name + "' has no 'vm' property");
                                    continue;
                                }
                            }
                            VimApi60.ManagedObjectReference[] vms = (VimApi60.ManagedObjectReference[])prop["vm"];
                            if (vms == null)
                            {
                                NTrace.post(2, TID, "vApp '" + node.Name + "' has no VMs");
                                continue;
                            }
                            for (int k = 0; vms != null && k < vms.Length; k++)
                            {
                                string vmid = vms[k].Value;
                                TopologyNode vm = topo.GetNode(vmid);
                                if (vm == null)
                                {
                                    NTrace.post(2, TID, "Host '" + node.Name + "' VM: " + vmid + " added since MOR lis retrieval");
                                    continue;
                                }
                                if (node.Type == TopologyNode.NodeTypeEnum.VirtualApp)
                                {
                                    vm.SetProperty(Topology.Property.vAppId, node.Id);
                                }
                                // Only VirtualApp nodes set vAppId, but VMs of both vApps and
                                // queued pools are reparented under their datacenter's vmFolder
                                // node.
                                TopologyNode dataCenterNode = getDatacenter(node);
                                Hashtable prop1 = (Hashtable)datacentersHash[dataCenterNode.Id];
                                if (prop1 != null)
                                {
                                    VimApi60.ManagedObjectReference mor =
                                        (VimApi60.ManagedObjectReference)prop1["vmFolder"];
                                    if(mor!=null)
                                    {
                                        TopologyNode vmFolderNode = topo.GetNode(mor.Value);
                                        // The VM is detached from its current parent before being
                                        // added, so it ends up under one parent only.
                                        if (vm.Parent != null)
                                        {
                                            topo.RemoveChild(vm.Parent, vm);
                                        }
                                        topo.AddChild(vmFolderNode, vm);
                                    }
                                }
                            }
                        }
                    }
                }

                // For each standalone or clustered compute resource, every descendant resource
                // pool and vApp gets transparent "false" when the resource id is in either
                // inclusion table, and "true" otherwise. Later buildMorList calls on those pools
                // then drop the ones marked "true".
                foreach (TopologyNode node in topo)
                {
                    if (!(node.Type.ToString() == TopologyNode.NodeTypeEnum.ComputeResource.ToString()
                        || node.Type.ToString() == TopologyNode.NodeTypeEnum.ClusterComputeResource.ToString()))
                    { // host notcluster
                        continue;
                    }
                    List<TopologyNode> chresPools = topo.GetChildren(topo.NodeTable[node.Id], TopologyNode.NodeTypeEnum.ResourcePool, true);
                    if(clusterHash.ContainsKey(node.Id) || notClusterHash.ContainsKey(node.Id))
                    {//if cluster in inclusions cl set transparent="false"
                        foreach (TopologyNode resPool in chresPools)
                        {
                            topo.NodeTable[resPool.Id].SetProperty(Topology.Property.transparent, "false");
                        }
                    }
                    else
                    {//if cluster not in inclusions cl set transparent="true"
                        foreach (TopologyNode resPool in chresPools)
                        {
                            topo.NodeTable[resPool.Id].SetProperty(Topology.Property.transparent, "true");
                        }
                    }

                    List<TopologyNode> chvApps = topo.GetChildren(topo.NodeTable[node.Id], TopologyNode.NodeTypeEnum.VirtualApp, true);
                    if (clusterHash.ContainsKey(node.Id) || notClusterHash.ContainsKey(node.Id))
                    {//if cluster in inclusions cl set transparent="false"
                        foreach (TopologyNode vApp in chvApps)
                        {
                            topo.NodeTable[vApp.Id].SetProperty(Topology.Property.transparent, "false");
                        }
                    }
                    else
                    {//if cluster not in inclusions cl set transparent="true"
                        foreach (TopologyNode vApp in chvApps)
                        {
                            topo.NodeTable[vApp.Id].SetProperty(Topology.Property.transparent, "true");
                        }
                    }
                }

                // Host stage: each VM listed in a host's vm property gets its host property set to
                // that host's node id.
                stagetag = "G";
                morList = buildMorList(hosts);
                // get VMIDS back from here ...
                poolsHash = client.getObjectProperties("@RetrieveProperties-2b", morList, new string[] { "vm" });
                stagetag = "H";
                // for each those ids, go and populate their host backpointer
                foreach (TopologyNode node in hosts)
                {
                    // typeId is stamped on every host before the vm check, so hosts without VMs
                    // still carry it.
                    node.SetProperty(Topology.Property.typeId, client.typeId);
                    Hashtable prop;
                    if (!poolsHash.ContainsKey(((VimApi60.ManagedObjectReference)node.Payload).Value))
                    {
                        NTrace.post(2, TID, "Host '" + node.Name + "' has no 'vm' property");
                        continue;
                    }
                    else
                    {
                        prop = (Hashtable)poolsHash[((VimApi60.ManagedObjectReference)node.Payload).Value];
                        if (prop == null)
                        {
                            NTrace.post(2, TID, "Host '" + node.Name + "' has no 'vm' property");
                            continue;
                        }
                    }
                    VimApi60.ManagedObjectReference[] vms = (VimApi60.ManagedObjectReference[])prop["vm"];
                    if (vms == null)
                    {
                        NTrace.post(2, TID, "Host '" + node.Name + "', vmIds null");
                        continue;
                    }
                    for (int k = 0; vms != null && k < vms.Length; k++)
                    {
                        string vmid = vms[k].Value;
                        TopologyNode vm = topo.GetNode(vmid);
                        if (vm == null)
                        {
                            NTrace.post(2, TID, "Host '" + node.Name + "' VM: " + vmid + " added since MOR list retrieval");
                            continue;
                        }
                        vm.SetProperty(Topology.Property.host, node.Id);
                    }
                }
                stagetag = "I";
                // Power state is read only on request, with one runtime query covering every VM in
                // the tree.
                if (power)
                {
                    NTrace.post(3, TID, "Retrieving power state of each VM");
                    List<TopologyNode> vms = topo.GetChildren(topo.Root, TopologyNode.NodeTypeEnum.VirtualMachine, true);
                    if (vms == null || vms.Count == 0)
                    {
                        NTrace.post(2, TID, "No VMs found in topology");
                    }
                    else
                    {
                        morList = buildMorList(vms);
                        Hashtable runtimeHash = client.getObjectProperties("@RetrieveProperties-2c", morList, new string[] { "runtime" });
                        stagetag = "J";
                        foreach (TopologyNode vm in vms)
                        {
                            Hashtable prop = null;
                            // Short-circuit order matters: prop is assigned only when the table
                            // exists and contains the key, and a missing or null entry skips the
                            // VM.
                            if (runtimeHash == null || !runtimeHash.ContainsKey(((VimApi60.ManagedObjectReference) vm.Payload).Value) ||
                               (prop = (Hashtable)runtimeHash[((VimApi60.ManagedObjectReference) vm.Payload).Value]) == null)
                            {
                                NTrace.post(2, TID, "VM '" + vm.Name + "' has no 'runtime' properties");
                                continue;
                            }

                            stagetag = "K";
                            VimApi60.VirtualMachineRuntimeInfo runtime = (VimApi60.VirtualMachineRuntimeInfo)prop["runtime"];
                            if (runtime == null)
                            {
                                NTrace.post(2, TID, "VM '" + vm.Name + "' has no 'runtime' properties");
                                continue;
                            }

                            assert(runtime.powerState, "runtime.PowerState", client.getTarget());
                            vm.SetProperty(Topology.Property.powerState, runtime.powerState.ToString());
                        }
                    }
                }

                NTrace.post(3, TID, "buildTopology: successful, t=" + client.getTarget().hostname);
                return topo;
            }
            catch (ConnectionLostException e)          
            {
                // Connection loss is logged with the stage tag and rethrown unchanged, so callers
                // can tell it apart from other failures.
                NTrace.error("VU110", TID, client.getTarget(), "Cannot build Topology [@" + stagetag + "], " + NTrace.getMessage(e) + "\n" + e.StackTrace);
                throw;
            }
            catch (Exception e)
            {   
                // Any other failure is logged in full with the stage tag, then replaced by a
                // generic exception whose message carries none of the original details.
                NTrace.error("VU110", TID, client.getTarget(), "Cannot build Topology [@" + stagetag + "], " + NTrace.getMessage(e) + "\n" + e.StackTrace);
                throw new Exception("Failed to discover host. Verify connection settings and account privileges used to connect to the vSphere Server");
            }
            finally
            {
                // The timer started at entry is stopped on success, early return and failure
                // alike.
                Tally.stopTimer(timer);
            }
        }
        /// <summary>
        /// Id of a host's security profile, for example "esx1:Security Profile" for host "esx1"; a
        /// null host gives an empty string.
        /// </summary>
        public static String GetSecurityProfileId(TopologyNode hostNode)
        {
            if (hostNode != null)
                return hostNode.Name + ":Security Profile";
            else
                return string.Empty;
        }
        /// <summary>
        /// For API 2.5 and older, datacenters have no network folder in the inventory, so one
        /// DVSFolder named "network" is added to each, numbered in enumeration order: the first
        /// gets id "group-n1" and serviceId "VMDVSFOLDER:vc1:group-n1".
        /// </summary>
        private static void AddNetworkFolder(VimClient client, Topology topo)
        {
            if (client.getVersionApi() <= VcVersion.VMAPI25)
            {
                List<TopologyNode> datacenters = topo.GetChildren(topo.Root, TopologyNode.NodeTypeEnum.Datacenter, true);
                int i = 1;
                foreach (TopologyNode dc in datacenters) 
                {
                    TopologyNode node = new TopologyNode("group-n" + i, TopologyNode.NodeTypeEnum.DVSFolder, "network");
                    node.SetProperty(Topology.Property.serviceId, "VMDVSFOLDER:" + client.getTarget().hostname + ":group-n" + i);
                    topo.AddChild(dc, node);
                    i++;
                }
            }
        }
        /// <summary>
        /// Builds the Target-type node that stands for the vCenter or host connection; it becomes
        /// the child of the synthetic root in the tuple table. fullName is left empty when the
        /// client has no service content.
        /// </summary>
        public static TopologyNode makeVCNode(VimClient client, string datastoreCollector)
        {
            string hostname = "vCenter " + client.getTarget().hostname;
            string id = createTargetId(client.getTarget());
            TopologyNode root = new TopologyNode(id, TopologyNode.NodeTypeEnum.Target, hostname);
            root.SetProperty(Topology.Property.serviceId, id);
            root.SetProperty(Topology.Property.fullName, client.getServiceContent() != null ? client.getServiceContent().about.fullName : "");
            root.SetProperty(Topology.Property.vmwareId, "none");
            root.SetProperty(Topology.Property.targetType, client.getTarget().typeId);
            root.SetProperty(Topology.Property.target, client.getTarget().hostname);
            root.SetProperty(Topology.Property.targetPort, client.getTarget().port);
            root.SetProperty(Topology.Property.vmwareVersion, client.getVersion());
            root.SetProperty(Topology.Property.datastoreCollector, datastoreCollector);
            return root;
        }
        /// <summary>
        /// Converts inventory ObjectContent entries into a Hashtable of id to
        /// TopologyTuple(parentId, node), ready for Topology.AddRecursively. Each node's id is its
        /// MOR value and its Payload is the MOR itself. The type decides the serviceId, the
        /// transparent flag and, for old API levels, whether the parent is overridden to the
        /// vCenter node.
        /// </summary>
        private static Hashtable makeTopologyNodeTuple(VimClient client, Hashtable cluster, VimApi60.ObjectContent[] ocList, TopologyNode vc)
        {
            Hashtable tuples = new Hashtable();
            // Always create root for infrulta.
            string rootid = "VMware_Root";
            // The root has a null parent in its tuple and receives VEM names and the monitoring
            // group, read from Branding and the registry with "N/A" as default.
            TopologyNode rootNode = new TopologyNode(rootid, TopologyNode.NodeTypeEnum.Root, "VMware Infrastructure");
            rootNode.SetProperty(Topology.Property.serviceId, rootid);
            tuples.Add(rootNode.Id, new TopologyTuple(null, rootNode));

            // Add VEM property to root node
            string vemValue = Branding.getInstance().getVEMNetBiosName();
            rootNode.SetProperty(Topology.Property.vem, vemValue);
            string vemFQDNValue = Branding.getInstance().getVEMname();
            rootNode.SetProperty(Topology.Property.vemFQDN, vemFQDNValue);
            string monitoringGroup = RegistryAccess.getInstance().getString("Collector/GlobalSettings", "MonitoringGroup", "N/A");
            rootNode.SetProperty(Topology.Property.monitoringGroup, monitoringGroup);

            // Add the VC root node to the tuple list w/ root as its parent.
            tuples.Add(vc.Id, new TopologyTuple(rootNode.Id, vc));

            VimApi60.ObjectContent oc = null;
            string topNodeId = vc.Id;
            // Hashtable.Add throws ArgumentException if an id repeats, including an inventory id
            // equal to the root or vCenter node id.
            for (int i = 0; i < ocList.Length; i++)
            {
                int namePropIdx = -1;
                int parentPropIdx = -1;

                oc = ocList[i];
                assert(oc, "ObjectContent[" + i + "]", client.getTarget());
                assert(oc.obj, "ObjectContent[" + i + "].obj", client.getTarget());
                assert(oc.obj.type, "ObjectContent[" + i + "].obj.type", client.getTarget());
                assert(oc.propSet, "ObjectContent[" + i + "].propSet", client.getTarget());

                // Gather identifiers.
                for (int j = 0; j < oc.propSet.Length; j++)
                {
                    // The last matching property wins if a name appears more than once in propSet.
                    if (oc.propSet[j].name == "parent")
                        parentPropIdx = j;
                    if (oc.propSet[j].name == "name")
                        namePropIdx = j;
                }

                // Datastore queries for API 2.5 read summary.name instead of name, so it serves as
                // the node name.
                if (namePropIdx == -1) // use summary.name if name is absent
                {
                    for (int j = 0; j < oc.propSet.Length; j++)
                    {
                        
                        if (oc.propSet[j].name == "summary.name")
                        {
                            namePropIdx = j;
                        }
                    }                 
                }
                // A missing object, type, propSet, name or parent value makes assert throw
                // ArgumentException, which stops the whole conversion.
                assert(oc.propSet[namePropIdx], "ObjectContent[" + i + "].propSet[" + namePropIdx + "]", client.getTarget());
                assert(oc.propSet[namePropIdx].val, "ObjectContent[" + i + "].propSet["
                    + namePropIdx + "].val", client.getTarget());

                string id = oc.obj.Value;
                string name = oc.propSet[namePropIdx].val.ToString();
                string type = oc.obj.type.ToString();

                // The node is created with the raw type string; branches below may change its Type
                // to DVSFolder, VmwareDistributedVirtualSwitch or Other.
                TopologyNode node = new TopologyNode(id, type, name);
                node.SetProperty(Topology.Property.vmwareId, id);
                node.Payload = oc.obj;
                string parentId = null;

                if (parentPropIdx != -1)
                {
                    assert(oc.propSet[parentPropIdx], "ObjectContent[" + i + "].propSet[" + parentPropIdx + "]", client.getTarget());
                    assert(oc.propSet[parentPropIdx].val, "ObjectContent[" + i + "].propSet["
                        + parentPropIdx + "].val", client.getTarget());
                    parentId = ((VimApi60.ManagedObjectReference)oc.propSet[parentPropIdx].val).Value;
                    dumpTopo(i, id, name, type, parentId);
                }
                else
                {
                    // An object without a parent property is attached to the vCenter node. Except
                    // for VMs and datastores it is renamed "Hosts and Clusters"; VMs in this state
                    // are the ones buildTopology later moves under a datacenter VM folder.
                    if (!(type == TopologyNode.NodeTypeEnum.VirtualMachine.ToString()
                        || type == TopologyNode.NodeTypeEnum.Datastore.ToString()))
                    {
                        node.Name = "Hosts and Clusters";
                    }
                    parentId = vc.Id;
                    dumpTopo(i, id, name, type, null);
                }

                // ComputeResource example: id "domain-s12" on host "vc1" gives serviceId
                // "VMCR:vc1:domain-s12" and transparent "false".
                if (type == TopologyNode.NodeTypeEnum.ComputeResource.ToString())
                {
                    node.SetProperty(Topology.Property.serviceId, "VMCR:" + client.getTarget().hostname + ":" + id);
                    node.SetProperty(Topology.Property.transparent, "false");
                }
                else if(type == TopologyNode.NodeTypeEnum.ClusterComputeResource.ToString())
                {
                    // Cluster serviceIds include the port, for example "VMCCR:vc1
                    // [443]:domain-c7"; the cluster is transparent unless its id is in the cluster
                    // inclusion table.
                    node.SetProperty(Topology.Property.serviceId, "VMCCR:" + client.getTarget().hostname
                        + " [" + client.getTarget().port + "]:" + id);
                    if (cluster.ContainsKey(node.Id))
                    {
                        node.SetProperty(Topology.Property.transparent, "false");
                    }
                    else
                    {
                        node.SetProperty(Topology.Property.transparent, "true");
                    }
                    NTrace.post(4, TID, "VMCCR:" + client.getTarget().hostname
                        + " [" + client.getTarget().port + "]:" + id);
                }
                else if(type == TopologyNode.NodeTypeEnum.Datacenter.ToString())
                {
                    node.SetProperty(Topology.Property.serviceId, "VMDATA_CENTER:" + client.getTarget().hostname + ":" + id);
                }
                else if(type == TopologyNode.NodeTypeEnum.Folder.ToString()) 
                {
                    node.SetProperty(Topology.Property.serviceId, "VMFOLDER:" + client.getTarget().hostname + ":" + id);
                    // The parent test is a substring match on the parent's MOR value; a datacenter
                    // child named "network" is retyped to DVSFolder with a VMDVSFOLDER serviceId.
                    if (name.CompareTo("vm") == 0 && parentId.Contains("datacenter"))
                    {
                        topNodeId = id;
                        NTrace.post(3, TID, "Parent for vApp VMs is found: " + topNodeId);
                    }
                    if (name.CompareTo("network") == 0 && parentId.Contains("datacenter"))
                    {
                        node.SetProperty(Topology.Property.serviceId, "VMDVSFOLDER:" + client.getTarget().hostname + ":" + id);
                        node.Type = TopologyNode.NodeTypeEnum.DVSFolder;
                    }
                }
                else if(type == TopologyNode.NodeTypeEnum.HostSystem.ToString())
                {
                }
                else if(type == TopologyNode.NodeTypeEnum.ResourcePool.ToString())
                {
                    node.SetProperty(Topology.Property.serviceId, "VMPOOL:" + client.getTarget().hostname + " [" + client.getTarget().port + "]:" + id);
                    NTrace.post(4, TID, "VMPOOL:" + client.getTarget().hostname + " [" + client.getTarget().port + "]:" + id);
                }
                else if(type == TopologyNode.NodeTypeEnum.VirtualApp.ToString())
                {
                    node.SetProperty(Topology.Property.serviceId, "VMVAPP:" + client.getTarget().hostname + " [" + client.getTarget().port + "]:" + id);
                    NTrace.post(4, TID, "VMVAPP:" + client.getTarget().hostname + " [" + client.getTarget().port + "]:" + id);
                }
                else if (type == TopologyNode.NodeTypeEnum.VirtualMachine.ToString())
                {
                }
                else if(type == TopologyNode.NodeTypeEnum.Datastore.ToString() )
                {
                    // For API 2.5 and older, datastores, storage pods, switches and networks are
                    // attached directly to the vCenter node instead of their inventory parent.
                    node.SetProperty(Topology.Property.serviceId, "DS:" + id);
                    if (client.getVersionApi() <= VcVersion.VMAPI25)
                    {
                        parentId = vc.Id;
                    }
                }
                else if (type == TopologyNode.NodeTypeEnum.StoragePod.ToString())
                {
                    node.SetProperty(Topology.Property.serviceId, "CDS:" + client.getTarget().hostname + ":" + id);
                    if (client.getVersionApi() <= VcVersion.VMAPI25)
                    {
                        node.Type = TopologyNode.NodeTypeEnum.Other;
                        parentId = vc.Id;
                    }
                }
                else if (type == TopologyNode.NodeTypeEnum.VmwareDistributedVirtualSwitch.ToString()
                    || type == TopologyNode.NodeTypeEnum.DistributedVirtualSwitch.ToString())
                {
                    // The switch serviceId uses the switch name, not the MOR value, so two
                    // switches with the same name on one target share a serviceId.
                    node.SetProperty(Topology.Property.serviceId, "DVS:" + client.getTarget().hostname + ":" + name);
                    if (client.getVersionApi() > VcVersion.VMAPI25)
                    {
                        node.Type = TopologyNode.NodeTypeEnum.VmwareDistributedVirtualSwitch;
                    }
                    else
                    {
                        node.Type = TopologyNode.NodeTypeEnum.Other;
                        parentId = vc.Id;
                    }
                }
                else if (type == TopologyNode.NodeTypeEnum.Network.ToString()
                 || type == TopologyNode.NodeTypeEnum.DistributedVirtualPortgroup.ToString())
                {
                    if (client.getVersionApi() <= VcVersion.VMAPI25)
                    {
                        parentId = vc.Id;
                    }
                }
                else
                {
                    // Unrecognised types become Other, keep the original type name in fullName and
                    // get an "OTHER-" serviceId.
                    node.SetProperty(Topology.Property.serviceId, "OTHER-" + id);
                    node.SetProperty(Topology.Property.fullName, type);
                    node.Type = TopologyNode.NodeTypeEnum.Other;
                }

                tuples.Add(id, new TopologyTuple(parentId, node));
            }
            return tuples;
        }

        /// <summary>
        /// Walks up parents recursively and returns the nearest Datacenter ancestor, or null if
        /// there is none; the starting node itself is never returned.
        /// </summary>
        public static TopologyNode getDatacenter(TopologyNode node)
        {
            TopologyNode parent = node.Parent;
            if (parent != null && parent.Type != TopologyNode.NodeTypeEnum.Datacenter)
            {
                parent = getDatacenter(parent);
            }
            return parent;
        }
        /// <summary>
        /// Same walk as getDatacenter for any requested type: returns the nearest ancestor of
        /// parentType, or null when the root is passed without a match.
        /// </summary>
        public static TopologyNode getSpecTypeParentNode(TopologyNode node, TopologyNode.NodeTypeEnum parentType)
        {
            TopologyNode parent = node.Parent;
            if (parent != null && parent.Type != parentType)
            {
                parent = getSpecTypeParentNode(parent, parentType);
            }
            return parent;
        }
        /// <summary>
        /// Flattens ObjectContent into a Hashtable of MOR value to a Hashtable of property name to
        /// value. A null array gives an empty table.
        /// </summary>
        public static Hashtable getHashtableFromOjectContent(VimApi60.ObjectContent[] oc, Target target)
        {
            Hashtable ht = new Hashtable();
            try
            {
                for (int i = 0; oc != null && i < oc.Length; i++)
                {
                    Hashtable props = new Hashtable();
                    // A null propSet logs CL130 and ends the outer loop, so later objects are not
                    // converted at all.
                    if (oc[i].propSet == null)
                    {
                        NTrace.error("CL130", TID, target, "oc[" + i + "].propSet is null");
                        break;
                    }
                    for (int j = 0; j < oc[i].propSet.Length; j++)
                    {
                        String propName = oc[i].propSet[j].name;
                        // A null name or value logs and ends only this object's inner loop;
                        // properties read before it are kept and the object is still stored.
                        if (propName == null)
                        {
                            NTrace.error("CL140", TID, target, "oc[" + i + "].propSet[" + j + "].name is null");
                            break;
                        }
                        if (oc[i].propSet[j].val == null)
                        {
                            NTrace.error("CL150", TID, target, "oc[" + i + "].propSet[" + j + "].val is null");
                            break;
                        }
                        props[propName] = oc[i].propSet[j].val;
                    }
                    // A repeated MOR value overwrites the earlier entry instead of throwing, since
                    // the indexer is used rather than Add.
                    string id = oc[i].obj.Value;
                    ht[id] = props;
                }
            }
            catch (Exception e)
            {
                NTrace.post(1, TID, e.ToString());
                throw;
            }
            return ht;
        }
        #region VimApiVersion class
        /// <summary>
        /// Maps a vSphere API version string to the short form used elsewhere, returning
        /// defaultValue when nothing matches or parsing throws. Example: "6.7.0" splits into "6",
        /// "7", "0", is rejoined as "6.7.0", starts with "6." and yields "6"; "2.5" yields "25";
        /// "8.0" yields "7".
        /// </summary>
        internal static string VimApiVer2Version(string apiVersionStr, string defaultValue)
        {
            string result = defaultValue;
            try
            {
                // The keys are chosen so that at most one can be a prefix of any parsed string, so
                // the order in which they are tested does not change the result.
                var dictionary = new Dictionary<string, string>();
                dictionary.Add("2.0", "2");
                dictionary.Add("2.5", "25");
                dictionary.Add("4.0", "4");
                dictionary.Add("4.1", "4");
                dictionary.Add("5.", "5");
                dictionary.Add("6.", "6");
                dictionary.Add("7.", "7");
                dictionary.Add("8.", "7");

                // At most four dot-separated parts are kept, and non-digit characters inside a
                // part are dropped, so "6.7.0 U3" becomes "6.7.03".
                string[] splittedVersion = new string[4];
                StringBuilder number = new StringBuilder(4);
                int i = 0;
                // The inner loop stops on a dot, and the outer loop's str++ then steps past it
                // before the next part starts.
                for (int str = 0; i < splittedVersion.Length && str < apiVersionStr.Length; str++)
                {
                    while (str < apiVersionStr.Length && apiVersionStr[str] != '.')
                    {
                        if (Char.IsDigit(apiVersionStr[str])) number.Append(apiVersionStr[str]);
                        str++;
                    }
                    splittedVersion[i] = number.ToString();
                    number.Length = 0;
                    i++;
                }

                // An empty input gives zero parts and an empty string, and a bare "4" matches
                // neither "4.0" nor "4.1", so both return defaultValue.
                string resultString = string.Join(".", splittedVersion, 0, i);
                var keys = dictionary.Keys.Where(w => resultString.StartsWith(w));

                foreach (var key in keys)
                {
                    result = dictionary[key];
                    break;
                }
            }
            catch (Exception ex)
            {
                // A null input throws inside the try and ends here, so defaultValue is returned
                // and the failure is logged at level 1.
                NTrace.post(1, TID, String.Format("{0}{1}{2}{3}", "VimApiVer2Version failed collector will be use ", defaultValue, " version of api, ", ex));
            }
            return result;
        }
        #endregion
    
        #region DEBUG support
        private static void dumpTopo(int i, string id, string name, string type, string parent) 
        {
            
        }

        /// <summary>
        /// Throws ArgumentException naming the checked item and target host when the value is null;
        /// callers rely on this to stop processing malformed inventory data.
        /// </summary>
        private static void assert(Object obj, string name, Target t)
        {
            if (obj == null)
            {
                string s = String.Format("Assert failure, object '{0}' is null, target {1}", name, t.hostname);
                throw new ArgumentException(s);
            }
        }
        #endregion
    }
}
