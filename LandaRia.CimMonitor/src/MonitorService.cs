/*
 * Builds CIM-XML operation requests, loads lookup tables for sensor queries from a local XML
 * resource, and keeps the CIM service ticket and per-host state used when querying a host.
 * CimCommandHelper assembles each request by calling CimCommandBuilder in a fixed order: the CIM
 * root, MESSAGE, SIMPLEREQ, an IMETHODCALL with its namespace path, then one IPARAMVALUE per
 * parameter gathered in a CimParamValue. Util is a lazily created singleton whose properties read
 * the resource document and mostly cache the resulting maps, retrying the load while the document
 * is missing. CimTicket fetches a ticket through the vSphere API and guards it with a
 * reader-writer lock, and WebClientDetailsHolder bundles a ticket with the request, class queue
 * and retry flags for one host.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Xml;
using LandaRia.CimMonitor.CimQueryInterface;
using VimApi60;
using ixtaNex;

namespace LandaRia.CimMonitor
{
    /// <summary>
    /// Static helpers that each create one CIM-XML element in the given document, append it under
    /// the given parent and return it, so the caller can nest the next element under the result.
    /// </summary>
    internal class CimCommandBuilder
    {
        /// <summary>
        /// Starts a request: the XML declaration is appended before the CIM element, and because an
        /// XmlDocument accepts only one document element, the document passed in must be empty or
        /// the second AppendChild throws. When doc is null a new document is made locally, so the
        /// returned element belongs to that document and is reachable only through its
        /// OwnerDocument.
        /// </summary>
        public static XmlElement CreateCim(XmlDocument doc)
        {
            if (doc == null) doc = new XmlDocument();
            var xmldecl = doc.CreateXmlDeclaration("1.0", "utf-8", null);
            doc.AppendChild(xmldecl);
            var element = doc.CreateElement("CIM");
            element.SetAttribute("CIMVERSION", "2.0");
            element.SetAttribute("DTDVERSION", "2.0");
            doc.AppendChild(element);
            return element;
        }

        /// <summary>
        /// ID and PROTOCOLVERSION are fixed values, so every request built here carries message ID
        /// 1.
        /// </summary>
        public static XmlElement CreateMessage(XmlDocument doc, XmlElement element)
        {
            var message = doc.CreateElement("MESSAGE");
            message.SetAttribute("ID", "1");
            message.SetAttribute("PROTOCOLVERSION", "1.0");
            element.AppendChild(message);
            return message;
        }

        public static XmlElement CreateSimleReq(XmlDocument doc, XmlElement element)
        {
            var simpleReq = doc.CreateElement("SIMPLEREQ");
            element.AppendChild(simpleReq);
            return simpleReq;
        }

        /// <summary>
        /// Turns a slash-separated path into one NAMESPACE child per segment, dropping empty
        /// segments: "root/cimv2" gives NAME="root" then NAME="cimv2", and "root//x/" gives root
        /// and x. A null or empty path yields an empty LOCALNAMESPACEPATH.
        /// </summary>
        public static XmlElement CreateNameSpace(XmlDocument doc, XmlElement element, string path)
        {
            var namespacePath = doc.CreateElement("LOCALNAMESPACEPATH");
            if (!string.IsNullOrEmpty(path))
            {
                var items = path.Split(new string[] { "/" }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var item in items)
                {
                    var nameSpace = doc.CreateElement("NAMESPACE");
                    nameSpace.SetAttribute("NAME", item);
                    namespacePath.AppendChild(nameSpace);
                }
            }
            element.AppendChild(namespacePath);
            return namespacePath;
        }

        /// <summary>
        /// NAME is set only for a non-empty name, which is how VALUE.ARRAY is added without any
        /// attribute.
        /// </summary>
        public static XmlElement CreateElement(XmlDocument doc, XmlElement element, string nodeName, string name)
        {
            var node = doc.CreateElement(nodeName);
            if (!string.IsNullOrEmpty(name))
                node.SetAttribute("NAME", name);
            element.AppendChild(node);
            return node;
        }

        /// <summary>
        /// The value is assigned through InnerXml, so it is parsed as markup: text holding '&lt;'
        /// or '&amp;' must form valid XML or XmlException is thrown. A null or empty value leaves
        /// an empty VALUE element.
        /// </summary>
        public static XmlElement SetValue(XmlDocument doc, XmlElement element, string value)
        {
            var node = doc.CreateElement("VALUE");
            if (!string.IsNullOrEmpty(value))
                node.InnerXml = value;
            element.AppendChild(node);
            return node;
        }
    }

    /// <summary>
    /// Ordered list of parameter ids, each with its key names and a value list. Values are stored
    /// under every key name, not under the id, so Values(id) finds them only when the id is also
    /// one of its keys, as with "PropertyList"; "ClassName" stores its values under "CLASSNAME".
    /// </summary>
    internal class CimParamValue
    {
        /// <summary>
        /// Adding the same id twice appends it again to Id while the key map is overwritten, so the
        /// parameter is emitted twice with the latest keys; a key name shared by two ids also
        /// overwrites the earlier values.
        /// </summary>
        public void Add(string id, List<string> key, List<object> values)
        {
            _id.Add(id);
            _keys[id] = key;
            foreach (var item in key)
            {
                _values[item] = values;
            }
        }

        /// <summary>
        /// _id keeps insertion order, which sets the order of the IPARAMVALUE elements in the
        /// request.
        /// </summary>
        private Dictionary<string, List<string>> _keys = new Dictionary<string, List<string>>();
        private Dictionary<string, List<object>> _values = new Dictionary<string, List<object>>();
        private List<string> _id = new List<string>();
        public List<string> Id => _id;
        /// <summary>
        /// Returns a fresh empty list for an unknown or empty id, so callers can iterate without a
        /// null check.
        /// </summary>
        public List<string> Keys(string id)
        {
            var ret = new List<string>();
            if (!string.IsNullOrEmpty(id) && _keys != null && _keys.TryGetValue(id, out ret)) return ret;
            return new List<string>();
        }

        /// <summary>
        /// An unknown id yields an empty list, but a key stored with a null list returns that null,
        /// as happens with a null propertyList passed to CreateEnumerateInstancesQuery.
        /// </summary>
        public List<object> Values(string id)
        {
            var ret = new List<object>();
            if (!string.IsNullOrEmpty(id) && _values != null && _values.TryGetValue(id, out ret)) return ret;
            return new List<object>();
        }
    }

    /// <summary>
    /// Each public method returns a complete request document for one intrinsic CIM operation;
    /// nameSpace is placed after a fixed "root/" prefix.
    /// </summary>
    public class CimCommandHelper
    {
        /// <summary>
        /// For className "X", nameSpace "cimv2" and properties ["A","B"], the result holds
        /// IMETHODCALL NAME="EnumerateInstances", namespaces root and cimv2, an IPARAMVALUE
        /// ClassName containing CLASSNAME NAME="X", and an IPARAMVALUE PropertyList containing a
        /// VALUE.ARRAY of two VALUE elements. A null or empty propertyList leaves the PropertyList
        /// IPARAMVALUE without children.
        /// </summary>
        public static XmlDocument CreateEnumerateInstancesQuery(string className, string nameSpace, List<object> propertyList)
        {
            var doc = new XmlDocument();
            var simpleReq = CreateCimSimpleReq(doc);
            var methodCall = CreateMethodCallForNS(doc, simpleReq, "EnumerateInstances", nameSpace);
            var cimXmlParamValue = new CimParamValue();
            cimXmlParamValue.Add("ClassName", new[] { "CLASSNAME" }.ToList(), new object[] { className }.ToList());
            cimXmlParamValue.Add("PropertyList", new[] { "PropertyList" }.ToList(), propertyList);
            CreateParamValue(doc, methodCall, cimXmlParamValue);
            return doc;
        }

        /// <summary>
        /// DeepInheritance is stored as a bool, so it is written as a VALUE element containing
        /// "False" rather than as a named element.
        /// </summary>
        public static XmlDocument CreateEnumerateClassNamesQuery(string className, string nameSpace)
        {
            var doc = new XmlDocument();
            var simpleReq = CreateCimSimpleReq(doc);
            var methodCall = CreateMethodCallForNS(doc, simpleReq, "EnumerateClassNames", nameSpace);
            var cimXmlParamValue = new CimParamValue();
            cimXmlParamValue.Add("ClassName", new[] { "CLASSNAME" }.ToList(), new object[] { className }.ToList());
            cimXmlParamValue.Add("DeepInheritance", new[] { "DeepInheritance" }.ToList(), new object[] { false }.ToList());
            CreateParamValue(doc, methodCall, cimXmlParamValue);
            return doc;
        }

        /// <summary>
        /// Same shape as the enumeration requests, with LocalOnly written as a VALUE element
        /// containing "False".
        /// </summary>
        public static XmlDocument CreateGetClassQuery(string className, string nameSpace)
        {
            var doc = new XmlDocument();
            var simpleReq = CreateCimSimpleReq(doc);
            var methodCall = CreateMethodCallForNS(doc, simpleReq, "GetClass", nameSpace);
            var cimXmlParamValue = new CimParamValue();
            cimXmlParamValue.Add("ClassName", new[] { "CLASSNAME" }.ToList(), new object[] { className }.ToList());
            cimXmlParamValue.Add("LocalOnly", new[] { "LocalOnly" }.ToList(), new object[] { false }.ToList());
            CreateParamValue(doc, methodCall, cimXmlParamValue);
            return doc;
        }

        /// <summary>
        /// Emits one IPARAMVALUE per id in insertion order. All keys are skipped when
        /// Values(paramId) is null, which leaves that IPARAMVALUE without children.
        /// </summary>
        private static void CreateParamValue(XmlDocument doc, XmlElement parentElement, CimParamValue cimXmlParamValue)
        {
            foreach (var paramId in cimXmlParamValue.Id)
            {
                var paramNode = CimCommandBuilder.CreateElement(doc, parentElement, "IPARAMVALUE", paramId);
                foreach (var key in cimXmlParamValue.Keys(paramId).Where(value => value != null && cimXmlParamValue.Values(paramId) != null))
                {
                    // The branch test reads Values(paramId) while the loops read Values(key). For
                    // ClassName the id differs from its key CLASSNAME, so the test sees an empty
                    // list and the else branch runs; for PropertyList and DeepInheritance the id
                    // and key match. An empty PropertyList has count 0 and also takes the else
                    // branch, which then adds nothing.
                    if (cimXmlParamValue.Values(paramId).Count > 1 || (paramId == "PropertyList" && cimXmlParamValue.Values(paramId).Count == 1))
                    {
                        // With more than one value, or a single PropertyList entry, each becomes a VALUE child of one VALUE.ARRAY,
                        // e.g. two properties give VALUE.ARRAY holding two VALUE elements.
                        var arryNode = CimCommandBuilder.CreateElement(doc, paramNode, "VALUE.ARRAY", null);
                        foreach (var valueParam in cimXmlParamValue.Values(key))
                        {
                            var value = valueParam;
                            CimCommandBuilder.SetValue(doc, arryNode, value.ToString());
                        }
                    }
                    else
                    {
                        foreach (var valueParam in cimXmlParamValue.Values(key).Where(valueParam => valueParam != null))
                        {
                            var value = valueParam;
                            // A bool becomes a VALUE element, e.g. false gives VALUE "False"; any
                            // other value becomes an element named after the key carrying a NAME
                            // attribute, e.g. CLASSNAME NAME="X".
                            if (value is bool)
                                CimCommandBuilder.SetValue(doc, paramNode, value.ToString());
                            else
                                CimCommandBuilder.CreateElement(doc, paramNode, key, value.ToString());
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A null or empty nameSpace still gives "root/", which yields the single namespace root.
        /// The path element is appended first, so the IPARAMVALUE elements added later follow it
        /// inside IMETHODCALL.
        /// </summary>
        private static XmlElement CreateMethodCallForNS(XmlDocument doc, XmlElement parentElement, string method, string nameSpace)
        {
            var methodCall = CimCommandBuilder.CreateElement(doc, parentElement, "IMETHODCALL", method);
            var namespacePath = CimCommandBuilder.CreateNameSpace(doc, methodCall, "root/" + nameSpace);
            return methodCall;
        }

        /// <summary>
        /// Must be the first call on a fresh document, because CreateCim appends the declaration
        /// and the sole root element.
        /// </summary>
        private static XmlElement CreateCimSimpleReq(XmlDocument doc)
        {
            var cimElement = CimCommandBuilder.CreateCim(doc);
            var messageElement = CimCommandBuilder.CreateMessage(doc, cimElement);
            var simpleReqElement = CimCommandBuilder.CreateSimleReq(doc, messageElement);
            return simpleReqElement;
        }
    }
}

namespace LandaRia.CimMonitor.CimUtil
{
    /// <summary>
    /// Process-wide singleton that reads collector_cimxml.xml from the Resources folder under the
    /// working directory and exposes its sections as lists, maps and queues. Each cached property
    /// is built on first read and kept even when it came out empty, so a later successful load does
    /// not refill it.
    /// </summary>
    public class Util
    {
        private const string TID = "UTIL";
        /// <summary>
        /// Fixed at type initialization by plain string concatenation of the working directory and
        /// the relative resource path.
        /// </summary>
        private static string _pathName = Branding.getInstance().getWorkingDirectory() + @"Resources\collector_cimxml.xml";
        /// <summary>
        /// Marked volatile so the unlocked null check in GetInstance observes a fully published
        /// instance.
        /// </summary>
        private static volatile Util _instance;
        private static object _lock = new Object();
        /// <summary>
        /// Shared by every builder; null means the last load failed and CheckXmlDoc will try again.
        /// </summary>
        private static XmlDocument _doc;
        private const string _ROOT_PROPERTY_LIST_TAG = "CommonPropertyList";
        private const string _ROOT_SENSOR_QUERY_TAG = "SensorsQueryClass";
        private const string _ROOT_SINGLE_QUERY_TAG = "SingleQueryClass";
        private const string _ROOT_SENSOR_TYPE_TAG = "SensorType";
        private const string _ROOT_BASE_UNIT_TAG = "BaseUnitType";
        private const string _ROOT_HEALTH_STATE_TAG = "HealthStateType";
        private const string _ROOT_SENSOR_CLASS_TYPE_TAG = "SensorTypeToClass";
        private const string _ROOT_SENSOR_MONITOR_TYPE_TAG = "SensorTypeToMPMonitor";

        /// <summary>
        /// Tag and attribute names used in the resource; items carry their data in attributes, e.g.
        /// a Class element with name and ns attributes.
        /// </summary>
        public const string _CLASS_TAG = "Class";
        public const string _VALUE_TAG = "value";
        public const string _SENSOR_TYPE_TAG = "IpmiSensorType";
        public const string _BASE_UNIT_TAG = "BaseUnits";
        public const string _HEALTH_STATE_TAG = "HealthState";
        public const string _NAME_TAG = "name";
        public const string _NAME_SPACE_TAG = "ns";
        private List<string> _requestSensorsProperty;
        private Dictionary<string, List<string>> _sensorsQueryClass;
        private Dictionary<string, List<string>> _simpleQueryClass;
        private Dictionary<string, string> _ipmiSensorType;
        private Dictionary<string, string> _baseUnit;
        private Dictionary<string, string> _healthState;
        private Dictionary<string, string> _classToSensorType;
        private Dictionary<string, string> _monitorTargetSensorType;

        /// <summary>
        /// Double-checked locking: the document load and construction run at most once, under
        /// _lock. A failed load is only logged; the instance is still created and later property
        /// reads retry the load through CheckXmlDoc.
        /// </summary>
        public static Util GetInstance()
        {
            if (_instance == null)
            {
                lock (_lock)
                {
                    if (_instance == null)
                    {
                        try
                        {
                            _doc = new XmlDocument();
                            _doc.Load(_pathName);
                        }
                        catch (Exception ex)
                        {
                            _doc = null;
                            NTrace.post(4, TID, "Loading collector_cimxml.xml failed, " + ex.Message);
                        }
                        _instance = new Util();
                    }
                }
            }

            return _instance;
        }

        /// <summary>
        /// Text of each value element under CommonPropertyList, in document order; the name and ns
        /// arguments only have to pass the non-empty check.
        /// </summary>
        public List<string> RequestSensorsProperty
        {
            get
            {
                if (_requestSensorsProperty == null) _requestSensorsProperty = MakeList(_ROOT_PROPERTY_LIST_TAG, _VALUE_TAG, _NAME_TAG, _NAME_SPACE_TAG);
                return _requestSensorsProperty;
            }
        }

        /// <summary>
        /// Class name to namespaces from SensorsQueryClass; a class listed under several namespaces
        /// maps to all of them.
        /// </summary>
        public Dictionary<string, List<string>> SensorsQueryClass
        {
            get
            {
                if (_sensorsQueryClass == null) _sensorsQueryClass = MakeDictionaryKeyList(_ROOT_SENSOR_QUERY_TAG, _CLASS_TAG, _NAME_TAG, _NAME_SPACE_TAG);
                return _sensorsQueryClass;
            }
        }

        /// <summary>
        /// Not cached: each read rebuilds a new Queue, so every caller dequeues from its own copy.
        /// </summary>
        public Queue SensorsQueue => MakeClassDictionary(_ROOT_SENSOR_QUERY_TAG, _CLASS_TAG, _NAME_TAG, _NAME_SPACE_TAG);

        public Dictionary<string, List<string>> SimpleQueryClass
        {
            get
            {
                if (_simpleQueryClass == null) _simpleQueryClass = MakeDictionaryKeyList(_ROOT_SINGLE_QUERY_TAG, _CLASS_TAG, _NAME_TAG, _NAME_SPACE_TAG);
                return _simpleQueryClass;
            }
        }

        public Queue SimpleQueryQueue => MakeClassDictionary(_ROOT_SINGLE_QUERY_TAG, _CLASS_TAG, _NAME_TAG, _NAME_SPACE_TAG);

        /// <summary>
        /// Class names only, rebuilt on each read, with duplicates kept.
        /// </summary>
        public List<string> SimpleClassLsit => MakeClassLsit(_ROOT_SINGLE_QUERY_TAG, _CLASS_TAG, _NAME_TAG, _NAME_SPACE_TAG);

        /// <summary>
        /// Maps each IpmiSensorType item's value attribute to its name attribute.
        /// </summary>
        public Dictionary<string, string> IpmiSensorType
        {
            get
            {
                if (_ipmiSensorType == null)
                    _ipmiSensorType = MakeDictionaryKeyValue(_ROOT_SENSOR_TYPE_TAG, _SENSOR_TYPE_TAG, _VALUE_TAG,
                        _NAME_TAG);
                return _ipmiSensorType;
            }
        }

        public Dictionary<string, string> BaseUnit
        {
            get
            {
                if (_baseUnit == null) _baseUnit = MakeDictionaryKeyValue(_ROOT_BASE_UNIT_TAG, _BASE_UNIT_TAG, _VALUE_TAG, _NAME_TAG);
                return _baseUnit;
            }
        }

        public Dictionary<string, string> HealthState
        {
            get
            {
                if (_healthState == null) _healthState = MakeDictionaryKeyValue(_ROOT_HEALTH_STATE_TAG, _HEALTH_STATE_TAG, _VALUE_TAG, _NAME_TAG);
                return _healthState;
            }
        }

        /// <summary>
        /// Uses Class items under SensorTypeToClass, keyed by their value attribute.
        /// </summary>
        public Dictionary<string, string> ClassToSensorType
        {
            get
            {
                if (_classToSensorType == null) _classToSensorType = MakeDictionaryKeyValue(_ROOT_SENSOR_CLASS_TYPE_TAG, _CLASS_TAG, _VALUE_TAG, _NAME_TAG);
                return _classToSensorType;
            }
        }

        public Dictionary<string, string> MonitorTargetSensorType
        {
            get
            {
                if (_monitorTargetSensorType == null)
                    _monitorTargetSensorType = MakeDictionaryKeyValue(_ROOT_SENSOR_MONITOR_TYPE_TAG, _SENSOR_TYPE_TAG,
                        _VALUE_TAG, _NAME_TAG);
                return _monitorTargetSensorType;
            }
        }

        /// <summary>
        /// For every parent element anywhere in the document, reads its direct children named tag
        /// and maps attribute key to attribute value. Items missing either attribute are skipped,
        /// and a repeated key keeps the last one, e.g. value="1" name="a" then value="1" name="b"
        /// gives ["1"]="b". A failed load or an empty argument gives an empty map.
        /// </summary>
        private Dictionary<string, string> MakeDictionaryKeyValue(string parent, string tag, string key, string value)
        {
            var dictionary = new Dictionary<string, string>();
            if (CheckXmlDoc())
            {
                if (!string.IsNullOrEmpty(parent) && !string.IsNullOrEmpty(tag) && !string.IsNullOrEmpty(key) && !string.IsNullOrEmpty(value))
                {
                    var nodes = _doc.GetElementsByTagName(parent);
                    foreach (XmlNode node in nodes)
                    {
                        var xmlNodeList = node.SelectNodes(tag);
                        if (xmlNodeList != null)
                            foreach (XmlNode itemNode in xmlNodeList)
                            {
                                if (itemNode.Attributes?[key] != null && itemNode.Attributes[value] != null)
                                {
                                    dictionary[itemNode.Attributes[key].Value] = itemNode.Attributes[value].Value;
                                }
                            }
                    }
                }
                else
                {
                    NTrace.post(3, TID, "MakeDictionaryKeyValue: some of parameters is null or empty");
                }
            }
            return dictionary;
        }

        /// <summary>
        /// Like MakeDictionaryKeyValue but groups repeats instead of overwriting: name="A" ns="x"
        /// followed by name="A" ns="y" gives ["A"] = ["x","y"], in document order.
        /// </summary>
        private Dictionary<string, List<string>> MakeDictionaryKeyList(string parent, string tag, string key, string value)
        {
            var dictionary = new Dictionary<string, List<string>>();
            if (CheckXmlDoc())
            {
                if (!string.IsNullOrEmpty(parent) && !string.IsNullOrEmpty(tag) && !string.IsNullOrEmpty(key) && !string.IsNullOrEmpty(value))
                {
                    var nodes = _doc.GetElementsByTagName(parent);
                    foreach (XmlNode node in nodes)
                    {
                        var xmlNodeList = node.SelectNodes(tag);
                        if (xmlNodeList != null)
                            foreach (XmlNode itemNode in xmlNodeList)
                            {
                                if (itemNode.Attributes?[key] != null && itemNode.Attributes[value] != null)
                                {
                                    List<string> list = null;
                                    if (dictionary.TryGetValue(itemNode.Attributes[key].Value, out list))
                                    {
                                        list.Add(itemNode.Attributes[value].Value);
                                    }
                                    else
                                    {
                                        list = new List<string>();
                                        list.Add(itemNode.Attributes[value].Value);
                                    }
                                    dictionary[itemNode.Attributes[key].Value] = list;
                                }
                            }
                    }
                }
                else
                {
                    NTrace.post(3, TID, "MakeDictionaryKeyList: some of parameters is null or empty");
                }
            }
            return dictionary;
        }

        /// <summary>
        /// Turns each qualifying item into a QueryEntity with ClassName from the key attribute and
        /// NameSpace from the value attribute, enqueued in document order so classes are dequeued
        /// first to last.
        /// </summary>
        private Queue MakeClassDictionary(string parent, string tag, string key, string value)
        {
            var queue = new Queue();
            if (CheckXmlDoc())
            {
                if (!string.IsNullOrEmpty(parent) && !string.IsNullOrEmpty(tag) && !string.IsNullOrEmpty(key) && !string.IsNullOrEmpty(value))
                {
                    var nodes = _doc.GetElementsByTagName(parent);
                    foreach (XmlNode node in nodes)
                    {
                        var xmlNodeList = node.SelectNodes(tag);
                        if (xmlNodeList != null)
                            foreach (XmlNode itemNode in xmlNodeList)
                            {
                                if (itemNode.Attributes?[key] != null && itemNode.Attributes[value] != null)
                                {
                                    var item = new QueryEntity
                                    {
                                        NameSpace = itemNode.Attributes[value].Value,
                                        ClassName = itemNode.Attributes[key].Value
                                    };
                                    queue.Enqueue(item);
                                }
                            }
                    }
                }
                else
                {
                    NTrace.post(3, TID, "MakeDictionaryKeyList: some of parameters is null or empty");
                }
            }
            return queue;
        }

        /// <summary>
        /// An item is listed only if it also has the value attribute, even though only the key is
        /// kept.
        /// </summary>
        private List<string> MakeClassLsit(string parent, string tag, string key, string value)
        {
            var list = new List<string>();
            if (CheckXmlDoc())
            {
                if (!string.IsNullOrEmpty(parent) && !string.IsNullOrEmpty(tag) && !string.IsNullOrEmpty(key) && !string.IsNullOrEmpty(value))
                {
                    var nodes = _doc.GetElementsByTagName(parent);
                    foreach (XmlNode node in nodes)
                    {
                        var xmlNodeList = node.SelectNodes(tag);
                        if (xmlNodeList != null)
                            foreach (XmlNode itemNode in xmlNodeList)
                            {
                                if (itemNode.Attributes?[key] != null && itemNode.Attributes[value] != null)
                                {
                                    list.Add(itemNode.Attributes[key].Value);
                                }
                            }
                    }
                }
                else
                {
                    NTrace.post(3, TID, "MakeDictionaryKeyList: some of parameters is null or empty");
                }
            }
            return list;
        }

        /// <summary>
        /// Unlike the other builders, reads element text rather than attributes, so any child named
        /// tag is taken whatever its attributes.
        /// </summary>
        private List<string> MakeList(string parent, string tag, string key, string value)
        {
            var list = new List<string>();
            if (CheckXmlDoc())
            {
                if (!string.IsNullOrEmpty(parent) && !string.IsNullOrEmpty(tag) && !string.IsNullOrEmpty(key) && !string.IsNullOrEmpty(value))
                {
                    var nodes = _doc.GetElementsByTagName(parent);
                    foreach (XmlNode node in nodes)
                    {
                        var xmlNodeList = node.SelectNodes(tag);
                        if (xmlNodeList != null)
                            foreach (XmlNode itemNode in xmlNodeList)
                            {
                                if (itemNode != null)
                                {
                                    list.Add(itemNode.InnerText);
                                }
                            }
                    }
                }
                else
                {
                    NTrace.post(3, TID, "MakeList: some of parameters is null or empty");
                }
            }
            return list;
        }

        /// <summary>
        /// Reloads when the document is null, so builders that have not cached yet pick up a
        /// resource that becomes loadable later; on failure it logs and returns false, and callers
        /// return empty results.
        /// </summary>
        private bool CheckXmlDoc()
        {
            if (_doc == null)
            {
                try
                {
                    _doc = new XmlDocument();
                    _doc.Load(_pathName);
                    return true;
                }
                catch (Exception ex)
                {
                    _doc = null;
                    NTrace.post(4, TID, "Loading collector_cimxml.xml failed, " + ex.Message);
                    return false;
                }
            }
            return true;
        }

    }
}

namespace LandaRia.CimMonitor.CimQueryInterface
{
    /// <summary>
    /// Holds one host's managed object reference and its most recent CIM services ticket, with the
    /// ticket and client read and written inside lock scopes on _lock.
    /// </summary>
    public class CimTicket
    {
        private const string TID = "TICK";
        private ManagedObjectReference _morRef;
        private HostServiceTicket _ticket;
        /// <summary>
        /// NoRecursion means a thread must not take this lock again while holding it, so
        /// AcquireCimTicket calls the remote service before entering the write scope.
        /// </summary>
        private ReaderWriterLockSlim _lock = new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);
        private VimService _client;

        public CimTicket(VimService client, ManagedObjectReference host)
        {
            _client = client;
            _morRef = host;
        }

        /// <summary>
        /// Empty string until a ticket has been acquired, and again after an acquisition that
        /// returned null.
        /// </summary>
        public string SessionId
        {
            get
            {
                using (new ixtaNex.ThreadSafeDictionary.ReadLock(_lock))
                {
                    return _ticket == null ? "": _ticket.sessionId;
                }
            }
        }

        public string HostName
        {
            get
            {
                using (new ixtaNex.ThreadSafeDictionary.ReadLock(_lock))
                {
                    return _ticket == null ? "" : _ticket.host;
                }
            }
        }

        public ManagedObjectReference HostMorRef => _morRef;

        /// <summary>
        /// The setter ignores null, so the client can only be swapped for another one; the getter
        /// is private to this class.
        /// </summary>
        public VimService VimService
        {
            private get
            {
                using (new ixtaNex.ThreadSafeDictionary.ReadLock(_lock))
                {
                    return _client;
                }
            }
            set
            {
                using (new ixtaNex.ThreadSafeDictionary.WriteLock(_lock))
                {
                    if (value != null)
                        _client = value;
                }
            }
        }

        /// <summary>
        /// Calls AcquireCimServicesTicket for the host and stores the result, including null when
        /// no client is set. On an exception the previous ticket is kept, the failure is logged
        /// with its host or the reference value, and null is returned.
        /// </summary>
        public HostServiceTicket AcquireCimTicket()
        {
            HostServiceTicket ticket = null;
            try
            {
                ticket = VimService?.AcquireCimServicesTicket(_morRef);
                // Logged before storing, naming the reference value when no ticket came back.
                NTrace.post(4, TID, "AcquireCimTicket ticket [" + ((ticket == null) ? _morRef.Value : ticket.host) + "]");
                using (new ixtaNex.ThreadSafeDictionary.WriteLock(_lock))
                {
                    _ticket = ticket;
                }
            }
            catch (Exception ex)
            {
                NTrace.post(1, TID, "AcquireCimTicket failed [" + ((_ticket == null)? _morRef.Value : _ticket.host) + "], " + ex.Message);
            }
            return ticket;
        }
    }

    /// <summary>
    /// Collects sensor query responses in a set and single-query responses keyed by string.
    /// </summary>
    public class CimQueryResult
    {
        /// <summary>
        /// XmlDocument does not override equality, so the set keeps each document instance
        /// separately even when contents match.
        /// </summary>
        private HashSet<XmlDocument> _sesorsQueryResult = new HashSet<XmlDocument>();
        private ixtaNex.ThreadSafeDictionary.SynchronizationDictionary<string, XmlDocument> _singleQueryResult = new ixtaNex.ThreadSafeDictionary.SynchronizationDictionary<string, XmlDocument>();
        public HashSet<XmlDocument> SensorsQueryResult { get => _sesorsQueryResult; set => _sesorsQueryResult = value; }
        public ixtaNex.ThreadSafeDictionary.SynchronizationDictionary<string, XmlDocument> SingleQueryResult { get => _singleQueryResult; set => _singleQueryResult = value; }
    }

    /// <summary>
    /// Per-host state for asynchronous queries. The constructor acquires a ticket at once; a
    /// failure there is only logged, leaving Ticket with an empty SessionId.
    /// </summary>
    public class WebClientDetailsHolder
    {
        public WebClientDetailsHolder(VimService service, ManagedObjectReference host, bool mMode)
        {
            MMode = mMode;
            Ticket = new CimTicket(service, host);
            Ticket.AcquireCimTicket();
        }

        public TopologyNode HostNode { get; set; }

        public HttpWebRequest HttpWebReauest { get; set; }
        public bool MMode { get; set; }
        public string QClass { get; set; }
        public CimTicket Ticket { get; set; }
        public string QNameSpace { get; set; }
        public IAsyncResult AsyncResult { get; set; }
        public bool MustRetry { get; set; }
        public bool AsyncQuryFailed { get; set; }
        public Queue ClassQueue { get; set; }
    }
}
