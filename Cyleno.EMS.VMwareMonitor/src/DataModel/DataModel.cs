/*
 * Maps VMware managed-object type names to node classes and defines those node classes with their
 * calculated attributes. Each NodeType registers itself in a static name table when it is
 * constructed, and Match looks names up there, falling back to Generic. Each node constructor
 * builds attribute definitions that pair a raw property path with an output attribute name. Each
 * definition converts the raw value through an adapter or an InspectRawProperty override.
 * VirtualInfrastructure is a tree over these nodes whose root is the RootNode assigned to it, and
 * ExcecuteCalculateAttributes starts attribute initialisation from that root.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using Cyleno.EMS.Common.ADT;
using Cyleno.EMS.Core.Data;
using Cyleno.EMS.Core.Data.Model;
using Cyleno.EMS.VMwareMonitor.Connector;

namespace Cyleno.EMS.VMwareMonitor.DataModel
{
    abstract class NodeType
    {
        /// <summary>
        /// Static initializers run in textual order, so this table must stay declared above the
        /// NodeType fields below; otherwise it would still be null when their constructors call
        /// Add. A duplicate name makes Add throw, which surfaces as a type initialization failure
        /// of NodeType.
        /// </summary>
        private static Dictionary<string, NodeType> TypeTable = new Dictionary<string, NodeType>();

        #region Configuration corporation
        
        /// <summary>
        /// Exact, case-sensitive lookup by name: "HostSystem" yields HostSystem, while any name not
        /// registered below yields Generic rather than null. A null typeName makes TryGetValue
        /// throw ArgumentNullException.
        /// </summary>
        public static NodeType Match(string typeName)
        {
            NodeType result;
            if (TypeTable.TryGetValue(typeName, out result))
                return result;
            return Generic;
        }     

        #endregion

        #region Logic corporation

        public readonly string Name;
        public readonly Type NodeImplType;


        /// <summary>
        /// Protected so that instances come only from subclasses; the static fields below are the
        /// instances, each created once during type initialization.
        /// </summary>
        protected NodeType(string name, Type nodeImplementationType)
        {
            Cyleno.EMS.Common.Utils.Assert.ArgumentNotNullOrEmpty(name, "name");
            Cyleno.EMS.Common.Utils.Assert.ArgumentNotNull(nodeImplementationType, "nodeImplementationType");

            Name = name;
            NodeImplType = nodeImplementationType;
            // The key is ToString(), which returns Name, so Match looks types up by the same
            // string passed to the constructor.
            TypeTable.Add(this.ToString(), this);
        }

        public override string ToString()
        {
            return Name;
        }

        #endregion

        #region Types corporation
        public static readonly NodeType Root = new VmwareNodeType<RootNode>("Root");
        public static readonly NodeType Cluster = new VmwareNodeType<ClusterResource>("ClusterComputeResource");
        public static readonly NodeType Datastore = new VmwareNodeType<DataModel.Datastore>("Datastore");
        public static readonly NodeType Folder = new VmwareNodeType<DataModel.Folder>("Folder");
        public static readonly NodeType Datacenter = new VmwareNodeType<DataModel.Datacenter>("Datacenter");
        public static readonly NodeType ComputeResource = new VmwareNodeType<DataModel.ComputeResource>("ComputeResource");
        public static readonly NodeType HostSystem = new VmwareNodeType<DataModel.HostSystem>("HostSystem");
        public static readonly NodeType VirtualMachine = new VmwareNodeType<DataModel.VirtualMachine>("VirtualMachine");
        public static readonly NodeType StoragePod = new VmwareNodeType<DataModel.StoragePod>("StoragePod");
        public static readonly NodeType VirtualApp = new VmwareNodeType<DataModel.VirtualApp>("VirtualApp");
        public static readonly NodeType ResourcePool = new VmwareNodeType<DataModel.ResourcePool>("ResourcePool");
        public static readonly NodeType DistrVSwitch = new VmwareNodeType<DataModel.DistrVSwitch>("VmwareDistributedVirtualSwitch");

        /// <summary>
        /// Fallback returned by Match for unregistered names; it is also registered under its own
        /// name like the others.
        /// </summary>
        public static readonly NodeType Generic = new VmwareNodeType<GenericType>("__Generic_Type");
        #endregion    
    }


    /// <summary>
    /// Binds a type name to the node class T, with T constrained to NodeBase; the internal
    /// constructor keeps instance creation inside this assembly.
    /// </summary>
    sealed class VmwareNodeType<T> : NodeType where T: NodeBase
    {
        internal VmwareNodeType(string name) : base(name, typeof(T))
        {
        }
    }

    /// <summary>
    /// Root of the tree, always created with the fixed RootID as its id and carrying a single
    /// calculated attribute.
    /// </summary>
    class RootNode : NodeBase
    {
        public RootNode(PropertySet propertySet)
            : base(RootID, propertySet)
        {
            // Assigning the readonly field inside the array initializer both keeps a typed
            // reference and registers the attribute in one step; the same pattern is used by the
            // other node constructors.
            SetCalculateAttributes(new AttributeDefinitionBase[]
                                       {
                                           Version = new ServiceApiVersion(this),
                                       });
        }

        public static readonly string RootID = "VmwareRootNode";

        public readonly ServiceApiVersion Version;

        public override NodeType GetNodeType()
        {
            return NodeType.Root;
        }

        public override string ToString()
        {
            return "[VmwareVirtualInfrastructureRoot]";
        }
        
        public class ServiceApiVersion : AttributeDefinition<string, string>
        {
            public const string VEM_ATTRIBUTE_NAME = "Vmware.ServiceApiVersion";

            /// <summary>
            /// Reads the raw "ApiVersion" property into the attribute named by VEM_ATTRIBUTE_NAME
            /// through the Helpers.Dummy adapter.
            /// </summary>
            public ServiceApiVersion(RootNode owner) : base("ApiVersion", VEM_ATTRIBUTE_NAME,
                new AttributeValueAdapter<string, string>(Helpers.Dummy<string>))
            {
                OwnerNode = owner;
            }
        }
    }

    /// <summary>
    /// Host node whose attributes count network and storage hardware, list hosted VM ids and read
    /// the CPU package count.
    /// </summary>
    class HostSystem : NodeBase
    {
        public readonly NetCountAttr Nets;
        public readonly VswitchCountAttr VswitchCount;
        public readonly BusAdapterCountAttr BusAdapterCount;
        public readonly VmListAttr VmList;
        public readonly NumCpuPackagesAttr NumCpuPackages;

        public HostSystem(string id, PropertySet propertySet)
            : base(id, propertySet)
        {
            SetCalculateAttributes(new AttributeDefinitionBase[]
                                       {   
                                           Nets = new NetCountAttr(this),
                                           VswitchCount = new VswitchCountAttr(this),
                                           BusAdapterCount = new BusAdapterCountAttr(this),
                                           VmList = new VmListAttr(this),
                                           NumCpuPackages = new NumCpuPackagesAttr(this),
                                       });
        }

        public override NodeType GetNodeType()
        {
            return NodeType.HostSystem;
        }
        /// <summary>
        /// Takes the "config.network.pnic" array and turns it into an int through
        /// Helpers.ArrayGetLengthOrZero; the next two attributes do the same for their own paths.
        /// </summary>
        public class NetCountAttr : AttributeDefinition<Array, int>
        {
            public NetCountAttr(HostSystem owner) : base(
                "config.network.pnic", 
                Cyleno.EMS.Core.Data.Model.SchemaV1.Host.Attributes.Nets,                
                new AttributeValueAdapter<Array, int>(Helpers.ArrayGetLengthOrZero))
            {
                OwnerNode = owner;
            }
        }

        #region Inventory

        public class VswitchCountAttr : AttributeDefinition<Array, int>
        {
            public VswitchCountAttr(HostSystem owner) : base(
                "config.network.vswitch",
                Cyleno.EMS.Core.Data.Model.SchemaV1.Host.Attributes.Vswitch,
                new AttributeValueAdapter<Array, int>(Helpers.ArrayGetLengthOrZero))
            {
                OwnerNode = owner;
            }
        }

        public class BusAdapterCountAttr : AttributeDefinition<Array, int>
        {
            public BusAdapterCountAttr(HostSystem owner) : base(
                "config.storageDevice.hostBusAdapter",
                Cyleno.EMS.Core.Data.Model.SchemaV1.Host.Attributes.BusAdapters,
                new AttributeValueAdapter<Array, int>(Helpers.ArrayGetLengthOrZero))
            {
                OwnerNode = owner;
            }
        }

        public class VmListAttr : AttributeDefinition<VimApi50.ManagedObjectReference[], string[]>
        {
            public VmListAttr(HostSystem owner) : base(
                "vm",
                Cyleno.EMS.Core.Data.Model.SchemaV1.Host.Attributes.VmIdList,
                new AttributeValueAdapter<VimApi50.ManagedObjectReference[], string[]>(GetVmNameList))
            {                
                OwnerNode = owner;
            }

            /// <summary>
            /// Returns each reference's Value in input order; for example, references with values
            /// "vm-12" and "vm-15" give { "vm-12", "vm-15" }. A null array throws at Length.
            /// </summary>
            static string[] GetVmNameList(VimApi50.ManagedObjectReference[] vmMorList)
            {
                var ids = new List<string>(vmMorList.Length);
                foreach (var mor in vmMorList)
                    ids.Add(mor.Value);
                return ids.ToArray();
            }
        }

        #region HW inventory

        public class NumCpuPackagesAttr : AttributeDefinition<short, int>
        {

            /// <summary>
            /// The short-to-int conversion is a widening one, so Convert.ToInt32 cannot overflow
            /// here.
            /// </summary>
            public NumCpuPackagesAttr(HostSystem owner)
                : base("hardware.cpuInfo.numCpuPackages",
                    Cyleno.EMS.Core.Data.Model.SchemaV1.Host.Attributes.NumCpuPackages,
                    new AttributeValueAdapter<short, int>(Convert.ToInt32))
            {
                OwnerNode = owner;
            }
        }

        #endregion

        #endregion

        /// <summary>
        /// Entries are lower case because callers compare them against a lowered sensor name.
        /// </summary>
        static readonly string[] SensorsToSkip = new[] { "bios", "firmware", "vmware esx" };
        
        /// <summary>
        /// Strips a trailing status word from a sensor name. With bSensorStatusClass, the name is
        /// cut at its last colon, or falls through to the status-word loop if it has none. Names
        /// starting with "raid" are cut at the first comma. Names starting with "drive" lose a
        /// trailing assert or deassert, otherwise both kinds are cut at the last hyphen or returned
        /// unchanged.
        /// </summary>
        private static string RemoveStatusFromSensorName(string name, bool bSensorStatusClass)
        {
            String[] strStatuses = new[] { "deassert", "assert", "abnormal", "normal", "enabled", "disabled", "state asserted", "state deasserted" };
            
            // Matching is done on the lowered copy, but every substring is taken from the original
            // name so that its casing is kept.
            string lowerName = name.ToLower();
            
            if (bSensorStatusClass)
            {
                int ind = name.LastIndexOf(":");
                if (ind >= 0)
                    return name.Substring(0, ind).Trim();
            }
            else if (lowerName.StartsWith("drive") || lowerName.StartsWith("raid"))
            {
                if (lowerName.StartsWith("raid"))
                {
                    int ind = name.IndexOf(",");
                    if (ind >= 0)
                        return name.Substring(0, ind).Trim();
                }
                if (lowerName.StartsWith("drive"))
                {
                    int smallStatus = 0;
                    // "deassert" must be tested first because every name ending in "deassert" also
                    // ends in "assert". For example, "Drive Slot 3 - Assert" loses 6 characters,
                    // then the trailing hyphen, giving "Drive Slot 3".
                    if (lowerName.EndsWith("deassert"))
                        smallStatus = "deassert".Length;
                    else if (lowerName.EndsWith("assert"))
                        smallStatus = "assert".Length;

                    if (smallStatus > 0)
                    {
                        var removedName = name.Substring(0, name.Length - smallStatus).Trim();

                        if (removedName.EndsWith(":") || removedName.EndsWith("-"))
                            removedName = removedName.Substring(0, removedName.Length - 1).Trim();

                        return removedName;
                    }
                }
                // Reached by raid names without a comma and drive names without an assert suffix;
                // "Drive Bay 2-Fault" becomes "Drive Bay 2".
                int ind1 = name.LastIndexOf("-");

                if (ind1 >= 0)
                    return name.Substring(0, ind1).Trim();

                return name;
            }
            
            // The first suffix that matches wins, which is why "deassert" precedes "assert" and
            // "abnormal" precedes "normal". "Fan 1: Abnormal" loses "Abnormal" and then the colon,
            // giving "Fan 1".
            foreach (var status in strStatuses)
            {
                if (lowerName.EndsWith(status))
                {
                    var removedName = name.Substring(0, name.Length - status.Length).Trim();

                    if (removedName.EndsWith(":") || removedName.EndsWith("-"))
                        removedName = removedName.Substring(0, removedName.Length - 1).Trim();

                    return removedName;
                }
            }
            return name;
        }

        private static bool IsInterestingSensorType(VimApi50.HostNumericSensorInfo sensorInfo)
        {
            // True only when sensorType equals "Software Components" exactly (case-sensitive) and
            // the lowered name equals one of SensorsToSkip in full; partial matches such as "bios
            // version" do not count.
            return string.Equals(sensorInfo.sensorType, "Software Components") && Array.IndexOf(SensorsToSkip, sensorInfo.name.ToLower()) >= 0;
        }
    }

    /// <summary>
    /// VM node whose attributes count datastores, disks and network devices and read uuid,
    /// fault-tolerance role and template flag.
    /// </summary>
    class VirtualMachine : NodeBase
    {
        public readonly DatastoreCount Datastores;
        public readonly DiskCount Disks;
        public readonly NetCount Nets;
        public readonly VmUuid Uuid;
        public readonly VMTemplate IsVMTemplate;

        /// <summary>
        /// Written only by FaultTolerancePrimaryVm.InspectRawProperty, so it stays false until that
        /// attribute has inspected its raw value. It records whether config.ftInfo existed, not
        /// whether this VM is the primary.
        /// </summary>
        private bool _faultTolerance = false;
        public readonly FaultTolerancePrimaryVm IsFaultTolerancePrimaryVm;
        public bool FaultTolerance
        {
            get
            {
                return _faultTolerance;
            }
        }

        public VirtualMachine(string id, PropertySet propertySet)
            : base(id, propertySet)
        {
            SetCalculateAttributes(new AttributeDefinitionBase[]
                                       {
                                           Datastores = new DatastoreCount(this),
                                           Disks = new DiskCount(this),
                                           Nets = new NetCount(this),
                                           Uuid = new VmUuid(this),
                                           IsFaultTolerancePrimaryVm = new FaultTolerancePrimaryVm(this),
                                           IsVMTemplate = new VMTemplate(this)
                                       });
        }

        public override NodeType GetNodeType()
        {
            return NodeType.VirtualMachine;
        }
        
        public class VmUuid : AttributeDefinition<string, string>
        {
            /// <summary>
            /// A null adapter is passed, so the conversion comes from the InspectRawProperty
            /// override instead.
            /// </summary>
            public VmUuid(VirtualMachine owner)
                : base("config.uuid", "uuid", (AttributeValueAdapter<string, string>)null)
            {
                OwnerNode = owner;
            }

            protected override string InspectRawProperty(string rawValue, bool exist)
            {
                // A missing uuid becomes an empty string rather than null.
                if (exist)
                    return rawValue;
                return string.Empty;
            }
        }
        public class FaultTolerancePrimaryVm : AttributeDefinition<VimApi50.FaultToleranceConfigInfo, bool>
        {
            public FaultTolerancePrimaryVm(VirtualMachine owner): base("config.ftInfo", "FaultTolerancePrimaryVm", (AttributeValueAdapter<VimApi50.FaultToleranceConfigInfo, bool>)null)
            {
                OwnerNode = owner;
            }

            /// <summary>
            /// Besides computing its value, this sets the owning VM's FaultTolerance flag as a side
            /// effect.
            /// </summary>
            protected override bool InspectRawProperty(VimApi50.FaultToleranceConfigInfo rawValue, bool exist)
            {
                (OwnerNode as VirtualMachine)._faultTolerance = exist;
                // The exist check comes first, so rawValue is not read when the property is
                // absent; the result is true only for a present config whose role equals 1.
                return exist && rawValue.role == 1;
            }
            
        }
        public class VMTemplate : AttributeDefinition<bool, bool>
        {
            public VMTemplate(VirtualMachine owner)
                : base("config.template", "template", (AttributeValueAdapter<bool, bool>)null)
            {
                OwnerNode = owner;
            }

            protected override bool InspectRawProperty(bool rawValue, bool exist)
            {
                // The exist flag is ignored, so a missing property yields whatever raw value the
                // base class passes in.
                return rawValue;
            }
        }

        #region Inventory
        public class DatastoreCount : AttributeDefinition<Array, int>
        {
            public DatastoreCount(VirtualMachine owner) : base(
                "datastore",
                "Datastores",
                new AttributeValueAdapter<Array, int>(Helpers.ArrayGetLengthOrZero))
            {
                OwnerNode = owner;
            }
        }

        public class DiskCount : AttributeDefinition<Array, int>
        {
            public DiskCount(VirtualMachine owner) : base(
                "guest.disk",
                "Disks",
                new AttributeValueAdapter<Array, int>(Helpers.ArrayGetLengthOrZero))
            {
                OwnerNode = owner;
            }
        }

        public class NetCount : AttributeDefinition<VimApi50.VirtualHardware, int>
        {
            public NetCount(VirtualMachine owner) : base(
                "config.hardware",
                "Nets",
                new AttributeValueAdapter<VimApi50.VirtualHardware, int>(GetVmNetsCount))
            {
                OwnerNode = owner;
            }

            /// <summary>
            /// A null hardware object counts as zero; otherwise only devices whose key lies in the
            /// half-open range 4000 to 4999 are counted. Keys 1000, 4000, 4001 and 5000 give 2.
            /// </summary>
            static int GetVmNetsCount(VimApi50.VirtualHardware source)
            {
                if (source == null)
                    return 0;
                var devices = source.device;
                var count = 0;
                foreach (var device in devices)
                {
                    if (device.key >= 4000 && device.key < 5000)
                        count++;
                }
                return count;
            }
        }
        #endregion
    }

    /// <summary>
    /// The tree's root is not created here; it must be assigned through RootNode, and GetRootNode
    /// returns whatever is assigned.
    /// </summary>
    class VirtualInfrastructure : BaseTree<NodeBase>
    {
        private RootNode m_rootNode;

        public VirtualInfrastructure()
        {
        }

        internal RootNode RootNode
        {
            get { return m_rootNode; }
            set { m_rootNode = value; }
        }
        
        /// <summary>
        /// Delegates to RootNode.InitAttributesDeep, so RootNode must be set first, or this throws
        /// NullReferenceException.
        /// </summary>
        internal void ExcecuteCalculateAttributes()
        {
            RootNode.InitAttributesDeep();
        }

        protected override NodeBase GetRootNode()
        {
            return RootNode;
        }
    }
}
