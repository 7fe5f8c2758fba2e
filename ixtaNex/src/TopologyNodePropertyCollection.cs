using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace ixtaNex
{
    /// <summary>
    /// The named values of a topology node, in the order they were first set. Indexed by name it
    /// reads null for a missing name and adds the name on first assignment; the XML serializer
    /// reads and writes it as a list of TopologyNodeProperty elements.
    /// </summary>
    [Serializable]
    public class TopologyNodePropertyCollection : Collection<TopologyNodeProperty>
    {
        public string this[string name]
        {
            get
            {
                TopologyNodeProperty property = GetByName(name);
                return property == null ? null : property.Value;
            }
            set
            {
                TopologyNodeProperty property = GetByName(name);
                if (property == null)
                {
                    Add(new TopologyNodeProperty(name, value));
                }
                else
                {
                    property.Value = value;
                }
            }
        }

        public TopologyNodeProperty GetByName(string name)
        {
            foreach (TopologyNodeProperty property in this)
            {
                if (property.Name == name)
                {
                    return property;
                }
            }
            return null;
        }

        public IEnumerable<string> Names
        {
            get { return this.Select(property => property.Name); }
        }

        public bool ContainsName(string name)
        {
            return GetByName(name) != null;
        }
    }
}
