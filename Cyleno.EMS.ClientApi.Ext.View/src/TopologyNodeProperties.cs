/*
 * Exposes a string-to-string property map in two ways: through an indexer and TryGetValue, and
 * through DynamicObject member access. The constructor keeps a reference to the dictionary it
 * receives. EnumProperties returns that dictionary's Keys through a LazyNotThreadSafe factory.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;

namespace Cyleno.EMS.ClientApi.Ext.View
{
    public sealed class TopologyNodeProperties : DynamicObject
    {
        private IDictionary<string, string> _properties;
        private LazyNotThreadSafe<IEnumerable<string>> _propertieNames;

        internal TopologyNodeProperties(IDictionary<string, string> properties)
        {
            _properties = properties;
            _propertieNames = new LazyNotThreadSafe<IEnumerable<string>>(
                () => { return _properties.Keys; } );
        }

        public string this[string name]
        {
            get 
            {
                // A null or empty name throws ArgumentException, and a name that is not found
                // throws KeyNotFoundException carrying the name.
                if ( string.IsNullOrEmpty(name) )
                    throw new ArgumentException("name");

                string val;
                if (_properties.TryGetValue(name, out val))
                    return val;

                throw new KeyNotFoundException(name);
            }
        }

        public bool TryGetValue(string name, out string val)
        {
            return _properties.TryGetValue(name, out val);
        }

        public IEnumerable<string> EnumProperties()
        {
            return _propertieNames.Value;
        }

        /// <summary>
        /// Returns this same instance, so callers can assign it to a dynamic variable and use
        /// member syntax.
        /// </summary>
        public object AsDynamic()
        {
            return this;
        }



        /// <summary>
        /// Dynamic property accessor
        /// </summary>
        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {         
            Console.WriteLine(binder.Name);
            string member = binder.Name;

            // A member access such as props.Hosts looks up the key "Cluster.Hosts"; a value of "3"
            // gives 3, a null value gives 0 and non-numeric text makes Convert.ToInt32 throw
            // FormatException.
            result = Convert.ToInt32(_properties["Cluster."+member]);
            return true;
        }

        public override bool TryConvert(ConvertBinder binder, out object result)
        {
            Console.WriteLine(binder.Type);
            // The call is handed to DynamicObject's own TryConvert, which reports that no
            // conversion is available.
            return base.TryConvert(binder, out result);
        }
    }
}
