/*
 * Defines one node attribute. It reads a raw value of type S from the node's PropertySet under
 * AttributeName, converts it to T with an adapter, and publishes the result into the owner node's
 * Attributes under AttributeAlias. Init does this once, and later calls return at once.
 */
using Cyleno.EMS.Common.ADT;

namespace Cyleno.EMS.VMwareMonitor.DataModel
{
    internal abstract class AttributeDefinitionBase
    {
        public abstract void Init(PropertySet propertySet);
    }


    internal class AttributeDefinition<S, T> : AttributeDefinitionBase
    {
        public readonly string AttributeAlias;
        public readonly string AttributeName;
       
        private T m_Value;
        
        private S m_rawValue;


        private AttributeValueAdapter<S, T> ValueAdapter;

        private NodeBase _ownerNode;
        private bool _initialized = false;

        public AttributeDefinition(string attrName, string attrAlias, AttributeValueAdapter<S, T> adapter)
        {
            AttributeName = attrName;
            AttributeAlias = attrAlias;
            ValueAdapter = adapter;
        }

        public AttributeDefinition(string attrName, AttributeValueAdapter<S, T> adapter)
            : this(attrName, attrName, adapter) { }


        /// <summary>
        /// When the property is missing, the adapter still runs on default(S), so the attribute
        /// gets whatever the adapter returns for an absent value. For example, MultipleHostAccess
        /// yields false. TryGet's cast throws if the stored value is not an S.
        /// </summary>
        public override void Init(PropertySet propertySet)
        {
            if (_initialized == false)
            {
                S oldValue;
                if (propertySet.TryGet<S>(AttributeName, out oldValue))
                {
                    m_rawValue = oldValue;
                    m_Value = this.InspectRawProperty(m_rawValue, true);
                }
                else
                {
                    m_Value = this.InspectRawProperty(m_rawValue, false);
                }

                if (OwnerNode != null)
                {
                    OwnerNode.Attributes.Add(AttributeAlias, m_Value);
                }

                _initialized = true;
            }

        }

        /// <summary>
        /// Overrides can use exist to tell a missing property from a present one that holds
        /// default(S); the base ignores it.
        /// </summary>
        protected virtual T InspectRawProperty(S rawValue, bool exist)
        {
            return this.ValueAdapter(rawValue);
        }

        public T Value { get { return m_Value; } }

        /// <summary>
        /// Lets an attribute be used directly as T, giving the value set by Init, or default(T)
        /// before Init.
        /// </summary>
        public static implicit operator T(AttributeDefinition<S, T> obj)
        {
            return obj.Value;
        }

        internal NodeBase OwnerNode
        {
            get
            {
                return _ownerNode;
            }

            set
            {
                this._ownerNode = value;
            }
        }
    }
}
