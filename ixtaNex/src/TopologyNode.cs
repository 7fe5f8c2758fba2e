using System;
using System.Collections.Generic;
using System.Xml.Serialization;

/**
 * Represents a single node in a topology tree
 * */
namespace ixtaNex
{
    //Contains information about a single node in a topology tree. This class
    //is used in the following topology operations: publish, update, and push.
    [Serializable]
    public class TopologyNode : IComparable, IComparable<TopologyNode>
    {
        //Specifies the type of topology node
        public enum NodeTypeEnum
        {
            ComputeResource,
            ClusterComputeResource,
            Cpu,
            Datastore,
            DSFolder,
            StoragePod,
            Disk,
            HostDisk,
            HBA,
            Folder,
            Datacenter,
            HostSystem,
            VmwareDistributedVirtualSwitch,
            DistributedVirtualSwitch,
            HostVirtualSwitch,
            DistributedVirtualPortgroup,
            Network,
            Net,
            ResourcePool,
            Root,
            VirtualMachine,
            CpuContainer,
            DiskContainer,
            NetContainer,
            Memory,
            VirtualApp,
            Segment,
            Target,
            DVSFolder,
            SecurityProfile,
            /// <summary>
            /// Members before this are numbered 0 to 29 implicitly. A member added after
            /// SecurityProfile would also get 30 and collide with Other.
            /// </summary>
            Other = 30
        }

        private string id;                              //Node id
        private TopologyNode.NodeTypeEnum type;         //Node type
        private string name;                            //Node name
        private TopologyNode parent;                    //Parent node
        private List<TopologyNode> children;            //Child nodes
        private TopologyNodePropertyCollection properties; //Node properties

        private object payload;                         //Specifies the payload of the custom node. Used mostly by the arcitecture
                                                        //to mintain a coherent data tansition
        private TopologyNodePropertyCollection customAttributes; //customAttributes 
        private string _uid = string.Empty;
        private const String TID = "TN";

        /// <summary>
        /// Used by XML deserialization; it leaves id and name null.
        /// </summary>
        public TopologyNode()
        {
            customAttributes = new TopologyNodePropertyCollection();
            properties = new TopologyNodePropertyCollection();
        }

        public TopologyNode(String id, String type, String name)
            : this(id, NodeTypeEnum.Other, name)
        {
            try
            {
                // Case-insensitive. Unknown names keep Other, and Enum.Parse also accepts numeric
                // strings.
                this.type = (NodeTypeEnum)Enum.Parse(typeof(NodeTypeEnum), type, true);
            }
            catch (Exception)
            {
                // The unknown types are allowed
            }
        }

        /**
         * Constructs the node with an id, type, and name.
         * @param id the node id
         * @param type the node type
         * @param name the node name
         */
        public TopologyNode(String id, NodeTypeEnum type, String name)
        {
            // An id is required because CompareTo and DeleteChild match on it. A missing name
            // becomes "[noname]".
            if (string.IsNullOrEmpty(id))
            {
                throw new ArgumentException("TopologyNode: Invalid id empty or null");
            }
            if (string.IsNullOrEmpty(name))
            {
                name = "[noname]";
            }

            this.id = id;
            this.name = name;
            this.type = type;
            this.parent = parent = null;
            this.children = null;
            properties = null;
            payload = null;

            customAttributes = new TopologyNodePropertyCollection();
            properties = new TopologyNodePropertyCollection();
        }

        //Gets and sets the parent node
        [XmlIgnore]
        public TopologyNode Parent
        {
            // Not serialized, so parent and child links cannot loop. After deserialization, Parent
            // is null.
            get
            {
                return this.parent;
            }
            set
            {
                this.parent = value;
            }
        }

        //Gets and sets the payload
        [XmlIgnore]
        public Object Payload
        {
            get
            {
                return this.payload;
            }
            set
            {
                this.payload = value;
            }
        }

        /**
         * Gets and sets the id of the node.
         * @return the id
         */
        [XmlAttribute(AttributeName = "id")]
        public String Id
        {
            get
            {
                return this.id;
            }
            set
            {
                this.id = value;
            }
        }

        //Gets and sets the type of the node.
        [XmlAttribute(AttributeName = "type")]
        public NodeTypeEnum Type
        {
            get
            {
                return this.type;
            }
            set
            {
                this.type = value;
            }
        }

        //Gets and sets the name of the node.
        [XmlAttribute(AttributeName = "name")]
        public String Name
        {
            get
            {
                return this.name;
            }
            set
            {
                this.name = value;
            }
        }

        //Gets and sets the child nodes
        [XmlElement(ElementName = "topologyNode")]
        public List<TopologyNode> Children
        {
            get
            {
                // Null when there are no children, not an empty list.
                return this.children;
            }
            set
            {
                this.children = value;
            }
        }

        //Gets and sets the node properties
        [XmlElement(ElementName = "property")]
        public TopologyNodePropertyCollection Properties
        {
            get
            {
                return this.properties;
            }
            set
            {
                this.properties = value;
            }
        }

        //Gets and sets the node custom attributes
        public TopologyNodePropertyCollection CustomAttributes
        {
            get
            {
                return this.customAttributes;
            }
            set
            {
                // Null is ignored, so the collection is never null after construction.
                if (value != null)
                {
                    this.customAttributes = value;
                }
            }
        }

        /**
         * Gets the description of the topology node. This property is automatically created by the topology nodes.
         * The description text is created based on the node type. VirtualMachines are described by their PowerState, OverallStatus, and OS Name
         */
        [XmlIgnore]
        public String Description
        {
            get
            {
                return BuildDescriptionString();
            }
        }

        /** 
         * Adds a child node to the node.
         * @param child the child node
         */
        public void AddChild(TopologyNode child)
        {
            // Sets the child's Parent. The child is not removed from any earlier parent's
            // Children.
            if (this.children == null)
            {
                this.children = new List<TopologyNode>();
            }
            this.children.Add(child);
            child.Parent = this;

        }

        /**
         * Deletes a child node from the parent node.
         * @param id the child node id
         */
        public void DeleteChild(String id)
        {
            // Throws when there are no children or no match; only the first child with the id is
            // removed.
            if (this.children == null)
            {
                throw new ArgumentException("deleteChild: No children, deleting " + id);
            }
            for (int i = 0; i < this.children.Count; i++)
            {
                TopologyNode child = this.children[i];
                if (child.id == id)
                {
                    // Removing the last child sets the list back to null.
                    if (this.children.Count == 1)
                    {
                        this.children = null;
                    }
                    else
                    {
                        this.children.RemoveAt(i);
                    }
                    return;
                }
            }
            throw new ArgumentException("deleteChild: Unknown child, " + id);
        }

        //Sets the value of a node property based on the supplied property spec.
        /**
         * Sets a node property
         */
        public void SetProperty(SpecProperty name, String value)
        {
            if (this.properties == null)
            {
                this.properties = new TopologyNodePropertyCollection();
            }
            // Values are stored encoded and decoded by GetProperty; reading Properties directly
            // gives the encoded text. For example, "a'b" is stored as "a&#39;b", and null stays
            // null.
            this.properties[name.Name] = XML_UTF8.encode(value);
        }

        /**
         * Sets a node property
         */
        public void SetProperty(String name, String value)
        {
            if (this.properties == null)
            {
                this.properties = new TopologyNodePropertyCollection();
            }
            this.properties[name] = XML_UTF8.encode(value);
        }

        //Gets the value of a node property based on the supplied property spec.
        /**
         * Gets a node property
         */
        public String GetProperty(SpecProperty name)
        {
            if (this.properties == null)
            {
                return null;
            }
            else
            {
                return XML_UTF8.decode(this.properties[name.Name]);
            }
        }

        //Gets a value of a node property given a node property name.
        /**
         * Gets a node property
         */
        public String GetProperty(String name)
        {
            if (this.properties == null)
            {
                return null;
            }
            else
            {
                return XML_UTF8.decode(this.properties[name]);
            }
        }

        //Removes a node property based on it's node property spec.
        /**
         * Removes a node property
         */
        public void RemoveProperty(SpecProperty name)
        {
            if (this.properties != null)
            {
                // Removing a missing name does nothing.
                TopologyNodeProperty prop = this.properties.GetByName(name.Name);
                if (prop != null)
                    this.properties.Remove(prop);
            }
        }

        //Gets and sets the unique id for this node.
        public String GetUID
        {
            // A property despite its name; it holds the unique id.
            get
            {
                return this._uid;
            }
            set
            {
                this._uid = value;
            }
        }

        //Creates a clone of the topology node and its properties.
        /**
         * Creates a clone of the topology node and its properties
         */
        public TopologyNode Clone()
        {
            // The clone has no parent and no children. Payload and CustomAttributes are shared by
            // reference, not copied.
            try
            {
                TopologyNode node = new TopologyNode(this.id, this.type, this.name);
                node.parent = null;
                node.payload = this.payload;
                node.GetUID = GetUID;
                if (this.properties != null)
                {
                    // Only properties whose names match a public property of Topology.Property are
                    // copied; all others are dropped.
                    foreach (System.Reflection.PropertyInfo pi in typeof(Topology.Property).GetProperties())
                    {
                        try
                        {
                            if (pi != null && this.properties != null && this.properties.ContainsName(pi.Name))
                            {
                                // Decoded, then encoded again by SetProperty. A failure is logged
                                // and only that property is skipped.
                                node.SetProperty(pi.Name, this.GetProperty(pi.Name));
                            }
                        }
                        catch (Exception ex1)
                        {
                            NTrace.post(NTrace.EventLevel.Error, TID,
                                string.Format("Error while process property {0}, node name {1}, node type {2}, {3}",
                                pi.Name,
                                this.name,
                                this.type,
                                ex1.Message)
                            );
                        }
                    }
                }

                if (this.customAttributes != null && this.customAttributes.Count > 0)
                {
                    node.CustomAttributes = this.customAttributes;
                }

                return node;
            }
            catch (Exception ex)
            {
                NTrace.post(NTrace.EventLevel.Error, TID, ex.ToString());
                // Logged, then rethrown with its original stack.
                throw;
            }
        }

        /// <summary>
        /// Sets the custom attribute for properties collector
        /// </summary>
        /// <param name="attributesDictionary"></param>
        public void SetCustomAttributes(Dictionary<string, string> attributesDictionary)
        {
            if (attributesDictionary != null)
            {
                foreach (string attrName in attributesDictionary.Keys)
                {
                    // An existing name is overwritten; a null dictionary changes nothing.
                    customAttributes[attrName] = attributesDictionary[attrName];
                }
            }
        }

        //Compares this node to another one
        /**
         * Comparator for TopologyNode.
         * @param obj The TopologyNode to be compared.
         * @return A signed value indicating the relative values.
         */
        public int CompareTo(object obj)
        {
            // This node reports less than anything that is not a TopologyNode, including null.
            if (obj is TopologyNode)
                return CompareTo((TopologyNode)obj);
            else return -1;
        }

        //Compares this node to another one
        /**
         * Method that compares this TopologyNode with another object
         */
        public int CompareTo(TopologyNode other)
        {
            // Culture-sensitive comparison of ids. A node from the parameterless constructor has a
            // null id and throws here.
            return this.id.CompareTo(other.id);
        }

        //Computes a description string for this node.
        /*
         * Creates a topology node description used by the UI and the external collectors.
         */
        private String BuildDescriptionString()
        {
            // Starts with the name. Any exception below returns an empty description.
            String desc = this.name;
            try
            {
                if (Type == NodeTypeEnum.HostSystem)
                {
                    desc = AddToDescription(this, new SpecProperty[] { Topology.Property.systemModel, Topology.Property.cpuCores,
                        Topology.Property.memoryTotalMem, Topology.Property.vmwareVersion }, desc);

                }
                else if (Type == NodeTypeEnum.VirtualMachine)
                {
                    desc = AddToDescription(this,
                        new SpecProperty[] { Topology.Property.powerState, Topology.Property.overallStatus, Topology.Property.guestOSFullName },
                        desc);
                }
                else if (Type == NodeTypeEnum.Cpu)
                {
                    desc = AddToDescription(this, new SpecProperty[] { Topology.Property.cpuModel }, desc);
                }
                else if (Type == NodeTypeEnum.Net)
                {
                    desc = "Network Adapter " + Name;
                    desc = AddToDescription(this, new SpecProperty[] { Topology.Property.speed }, desc);

                }
                else if (Type == NodeTypeEnum.Datastore)
                {
                    desc = AddToDescription(this, new SpecProperty[] { Topology.Property.capacity,
                        Topology.Property.fstype,Topology.Property.version }, desc);
                }
            }
            catch
            {
                return string.Empty;
            }
            return desc;
        }

        /// <summary>
        /// Appends " - " and then the "name: value" pairs of the properties present, joined by ",
        /// ". For example, with two of them present, "vm1" becomes "vm1 - a: on, b: green". Absent
        /// properties are skipped, but empty values are still appended.
        /// </summary>
        private String AddToDescription(TopologyNode node, SpecProperty[] propertyList, String description)
        {
            String append = String.Empty;
            foreach (SpecProperty p in propertyList)
            {
                String value = node.GetProperty(p);
                if (value != null)
                {
                    if (!string.IsNullOrEmpty(append))
                    {
                        append += ", ";
                    }
                    append += p.Name + ": " + value;
                }
            }
            if (!string.IsNullOrEmpty(append))
            {
                description = description + " - " + append;
            }
            return description;
        }


    }
}
