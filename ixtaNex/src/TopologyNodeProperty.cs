using System;
using System.Xml.Serialization;

namespace ixtaNex
{
    //Data class used to send data to an external topology collector. This class is used by the push and update topology operations.
    [Serializable]
    public class TopologyNodeProperty
    {
        private String name;        //Specifies the property name
        private String value;       //Specifies the property value

        /// <summary>
        /// Used by XML deserialization; fields default to empty strings, not null.
        /// </summary>
        public TopologyNodeProperty()
        { 
            name = string.Empty;
            value = string.Empty;
         }

        /// <summary>
        /// Stored as given; no encoding happens here.
        /// </summary>
        public TopologyNodeProperty(String name, String value)
        {
            this.name = name;
            this.value = value;
        }

        //Gets and sets the property name
        [XmlAttribute("name")]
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

        //Gets and sets the property value
        [XmlAttribute("value")]
        public String Value
        {
            get
            {
                return this.value;
            }
            set
            {
                this.value = value;
            }
        }
    }
}
