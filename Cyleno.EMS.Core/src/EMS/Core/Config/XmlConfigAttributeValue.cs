/*
 * Binds one XML attribute to a typed value. Init finds the attribute by name on the node it is
 * given. Value then converts between the attribute text and T through the supplied adapter on
 * every read and write, and falls back to a default string when the attribute is absent.
 */
using System;
using System.Xml;
using Cyleno.EMS.Common.Utils;

namespace Cyleno.EMS.Core.Config
{
    public class XmlConfigAttributeValue<T> : XmlConfigValue<T>, IXmlConfigElement
    {
        private String attrName = null;
        private XmlNode attribute = null;
        private XmlNode targetNode = null;
        private IXmlConfigValueAdapter<T> adapter = null;
        private bool readOnly;
        private String defaultValue = null;

        /// <summary>
        /// With no default, reading Value throws when the attribute is missing.
        /// </summary>
        public XmlConfigAttributeValue(String name, IXmlConfigValueAdapter<T> valueAdapter, bool readOnly)
            : this(name, null, valueAdapter, readOnly)
        { }

        public XmlConfigAttributeValue(String name, String defaultValue, IXmlConfigValueAdapter<T> valueAdapter, bool readOnly)
        {           
            Assert.ArgumentNotNull(name, "name");
            Assert.ArgumentNotNull(valueAdapter, "valueAdapter");
            this.attrName = name;
            this.adapter = valueAdapter;
            this.attribute = null;
            this.defaultValue = defaultValue;
            this.readOnly = readOnly;
        }

        public override T Value
        {
            get
            {
                // Nothing is cached, so each read reparses the current attribute text; for
                // example, a missing level attribute with default "7" gives
                // adapter.FromString("7").
                if (this.attribute != null)
                {
                    return this.adapter.FromString(this.attribute.Value);
                }
                else if (this.defaultValue != null)
                {
                    return this.adapter.FromString(this.defaultValue);
                }
                else
                    throw new AppConfigException(String.Format(Resources.ConfigCannotGetAttValue, targetNode.Name, attrName));
            }
            set
            {
                // readOnly set to true makes every write throw, whether or not the attribute
                // exists.
                if (CanWrite == false)
                    throw new AppConfigException(Resources.ConfigEntryReadOnly);

                // A write only replaces the text of an existing attribute; a missing attribute is
                // not created, even when a default exists.
                if (this.attribute != null)
                {
                    attribute.Value = this.adapter.ToString(value);
                    return;
                }
                else
                    throw new AppConfigException(String.Format(Resources.ConfigCannotSetAttValue, targetNode.Name, attrName));
            }
        }

        public void Init(XmlNode node, XmlNamespaceManager nsmanager)
        {
            this.targetNode = node;
            // GetNamedItem gives null when the node lacks the attribute, and a null node also
            // leaves attribute null, so later reads use the default.
            this.attribute = this.targetNode != null ? this.targetNode.Attributes.GetNamedItem(this.attrName) : null;
        }

        public override bool CanWrite
        {
            get
            {
                // Passing true for readOnly to the constructor refuses writes.
                return !this.readOnly;
            }
        }
    }
}
