/*
 * Defines attributes that tag properties with an array of topology node types, plus a small holder
 * for a named spec property. The four concrete attributes store NodeType in the field they inherit
 * from the abstract base, so they differ only by type, which is what reflection over tagged
 * properties can tell apart.
 */
using System;

namespace ixtaNex {

    public abstract class BufferAttribute : Attribute {
        /// <summary>
        /// Backing array for every subclass's NodeType; it stays null unless NodeType is set in the
        /// attribute usage.
        /// </summary>
        protected TopologyNode.NodeTypeEnum[] _nodeType;

        public abstract TopologyNode.NodeTypeEnum[] NodeType {
            get;
            set;
        }

        /// <summary>
        /// Protected, so only subclasses are created; none takes constructor arguments, so NodeType
        /// can only be given as a named property.
        /// </summary>
        protected BufferAttribute() {
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class TopologyBufferAttribute : BufferAttribute {
        public override TopologyNode.NodeTypeEnum[] NodeType {
            get {
                return _nodeType;
            }
            set {
                _nodeType = value;
            }
        }

        public TopologyBufferAttribute() {
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class PropertyBufferAttribute : BufferAttribute {
        public override TopologyNode.NodeTypeEnum[] NodeType {
            get {
                return _nodeType;
            }
            set {
                _nodeType = value;
            }
        }

        public PropertyBufferAttribute() {
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class FirewallAttribute : BufferAttribute {
        public override TopologyNode.NodeTypeEnum[] NodeType {
            get {
                return _nodeType;
            }
            set {
                _nodeType = value;
            }
        }

        public FirewallAttribute() {
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class ServiceAttribute : BufferAttribute {
        public override TopologyNode.NodeTypeEnum[] NodeType {
            get {
                return _nodeType;
            }
            set {
                _nodeType = value;
            }
        }

        public ServiceAttribute() {
        }
    }

    public class SpecProperty {
        /// <summary>
        /// The constructor overwrites this empty default with whatever is passed, including null.
        /// </summary>
        private String _name = "";

        public SpecProperty(String name) {
            _name = name;
        }

        public String Name {
            get {
                return _name;
            }
        }
    }
}
