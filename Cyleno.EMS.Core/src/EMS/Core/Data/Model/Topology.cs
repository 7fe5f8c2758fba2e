/*
 * Supplies weight sources for topology elements and typed descriptors of named element attributes.
 * WeightTopoItSelf gives every element the same fixed weight. WeightMetaAttribute reads an integer
 * attribute from the element and scales it by a multiplier. MetaAttribute carries only the
 * attribute name and resolves values through TopologyElement.GetAttribute, and
 * GenericMetaAttribute adds the value type.
 */
using System;

using Cyleno.EMS.Core.Data.Model;
using static Cyleno.EMS.Core.Data.Model.TopologyElement;

namespace Cyleno.EMS.Core.Data.Model
{
    /// <summary>
    /// Weight source that ignores the element and returns the constant passed at construction;
    /// values below 1 are rejected with ArgumentException.
    /// </summary>
    sealed class WeightTopoItSelf<T> : ITopoWeight<T> where T : TopologyElement
    {
        int _weight = 1;

        internal WeightTopoItSelf(int weight)
        {
            if (weight < 1)
            {
                throw new ArgumentException("weight");
            }
            _weight = weight;
        }

        int ITopoWeight<T>.GetWeight(T topoEl)
        {
            return _weight;
        }
    }

    public abstract class MetaAttribute
    {
        public readonly string Name;
        public abstract Type AttrType { get; }

        /// <summary>
        /// Parameterless construction throws, so derived types must go through the protected
        /// constructor that sets Name.
        /// </summary>
        MetaAttribute() { throw new InvalidProgramException("MetaAttribute cctor"); }
        protected MetaAttribute(string name)
        {
            Name = name;
        }

        /// <summary>
        /// Lets an attribute be passed wherever its name string is expected; converting a null
        /// attribute throws NullReferenceException on the Name access.
        /// </summary>
        public static implicit operator string(MetaAttribute obj)
        {
            return obj.Name;
        }

        protected T Get<T>(TopologyElement topoEl, T defaultVal = default(T))
        {
            return topoEl.GetAttribute<T>(Name, defaultVal);
        }

        public override string ToString()
        {
            return Name;
        }
    }

    public class GenericMetaAttribute<T> : MetaAttribute
    {
        internal GenericMetaAttribute(string name)
            : base(name)
        {
        }
        public override Type AttrType { get { return typeof(T); } }

        internal T Get(TopologyElement topoEl, T defaultVal = default(T))
        {
            return Get<T>(topoEl, defaultVal);
        }
    }

    public sealed class WeightMetaAttribute<T> : GenericMetaAttribute<int>, ITopoWeight<T>
          where T : TopologyElement
    {
        int _weight = 1;
        internal WeightMetaAttribute(string name, int weight)
            : base(name)
        {
            if (weight < 1)
            {
                throw new ArgumentException("weight");
            }
            _weight = weight;
        }

        /// <summary>
        /// The weight is the element's integer attribute times the multiplier, and a missing
        /// attribute reads as 0. For example, attribute 3 with weight 2 gives 6, and no attribute
        /// gives 0.
        /// </summary>
        internal int GetWeight(T topoEl)
        {
            return Get(topoEl, 0) * _weight;
        }

        internal int Weight { get { return _weight; } }

        int ITopoWeight<T>.GetWeight(T topoEl)
        {
            return Get(topoEl, 0) * _weight;
        }
    }
}
