/*
 * Base for interval parsers. A subclass must make isInitialized true before Parse does anything.
 * Parse checks that the XML has an Interval root with Start and End children, then passes that
 * node and its Title node to the subclass's SetInternalValues. That method fills the protected
 * fields, and the two getters read the dates back.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.XPath;

namespace Cyleno.Visualization.Library.Common.SCOM
{
    /// <summary>
    /// Reads an interval of the form &lt;Interval&gt;&lt;Title/&gt;&lt;Start/&gt;&lt;End/&gt;&lt;/Interval&gt;.
    /// Nothing is parsed before the parser is initialized; an interval that is not of that form
    /// leaves the values as they were.
    /// </summary>
    public abstract class SCOMIntervalParserBase
    {
        public const string XmlNodeNameInterval = "Interval";
        public const string XmlNodeNameTitle = "Title";
        public const string XmlNodeNameStartInterval = "Start";
        public const string XmlNodeNameEndInterval = "End";

        protected string interval;
        protected string title;
        /// <summary>
        /// Until SetInternalValues assigns them, both dates hold default(DateTime), and the getters
        /// return that value.
        /// </summary>
        protected DateTime startDateTime;
        protected DateTime endDateTime;
        protected bool isInitialized;

        protected void Parse(string intervalXml)
        {
            if (!isInitialized || string.IsNullOrWhiteSpace(intervalXml))
                return;
            XPathNavigator intervalNavigator;
            try
            {
                // Only an Interval element at the document root is selected. Text that is not
                // well-formed XML throws XmlException, which is caught so that bad input is
                // ignored.
                intervalNavigator = new XPathDocument(new StringReader(intervalXml)).CreateNavigator().SelectSingleNode(XmlNodeNameInterval);
            }
            catch (XmlException)
            {
                return;
            }
            // Start and End are both required. A missing Title does not stop parsing, so
            // titleNavigator can be null.
            if (intervalNavigator == null || intervalNavigator.SelectSingleNode(XmlNodeNameStartInterval) == null
                || intervalNavigator.SelectSingleNode(XmlNodeNameEndInterval) == null)
                return;
            SetInternalValues(intervalNavigator.SelectSingleNode(XmlNodeNameTitle), intervalNavigator);
        }

        /// <summary>
        /// Receives the Title node or null, together with the Interval node, whose Start and End
        /// children are known to exist.
        /// </summary>
        protected abstract void SetInternalValues(XPathNavigator titleNavigator, XPathNavigator intervalNavigator);

        public DateTime GetIntervalStartDateTime()
        {
            return startDateTime;
        }

        public DateTime GetIntervalEndDateTime()
        {
            return endDateTime;
        }
    }
}
