using System;
using System.Collections;
using System.IO;
using System.Xml;

namespace ixtaNex
{
	/// <summary>
	/// Dictionary of metric classes and elements.
	/// </summary>
	public class Dictionary	{
		private string _version;						// dictionary version string
		/// <summary>
		/// Maps each class name to the single letter given by parseMetricClass, in file order; the
		/// letter keys _metricTbl and _letters maps it back.
		/// </summary>
		private Hashtable _classes;					// classname -> letterform
		private Hashtable _letters;					// letterform -> classname
		/// <summary>
		/// Keys are letter + "." + metric name, for example "a.cpuUsage" for the first class read;
		/// only exported metrics get an entry.
		/// </summary>
		private Hashtable _metricTbl;					// classname.metricname(letterform) -> dictionaryCell
		private Hashtable _classList;					// classname -> list of field names(full)
		private Hashtable _codaTbl;					// classname -> coda mapping(CodaCell)
		/// <summary>
		/// Filled from classNames after sortClassNames runs, so it follows spec file order, not the
		/// order of the table in the source.
		/// </summary>
		private ArrayList _codaList;					// list of classnames, the order should be sorted

		/// <summary>
		/// Keys are trimmed monitor_name values; a later metric with the same monitor name replaces
		/// the earlier entry.
		/// </summary>
		private Hashtable _monitorTbl;				// monitor(coda) metric names -> 'class.metricname'

		/// <summary>
		/// Gets the current Dictionary instance.
		/// </summary>
		/// <returns></returns>
		public static Dictionary getInstance() {
			// Lazy singleton guarded by _lock; the first caller's path wins and every later call
			// returns that instance, including callers of the overload that takes a path.
			lock(_lock) {
				if (_inst == null) {
					string pathname = Branding.getInstance().getWorkingDirectory() + "Resources\\dictionary.xml";
					_inst = new Dictionary(pathname);
				}
				return _inst;
			}
		}

		/// <summary>
		/// The path is only used when no instance exists yet; once one is built, pathName is
		/// ignored.
		/// </summary>
		public static Dictionary getInstance(string pathName)
		{
			lock(_lock)
			{
				if (_inst == null)
				{
					_inst = new Dictionary(pathName);
				}
				return _inst;
			}
		}


		/// <summary>
		/// Classes that the collector supports.
		/// [0] = class name, (metric class)
		/// [1] = spec file, (coda class)
		/// [2] = coda class name
		/// [3] = coda id
		/// </summary>
		private string[,] classNames = {
										// generic names
										{ "Cluster",			"cr_stats", "HOST_CLUSTER", "654320"},
										{ "ResourcePool",		"pool_stats", "RESOURCE_POOL", "654321"},
										{ "HostProperties",	"host_properties", "HOST_PROPERTIES", "654322"},
										{ "HostStats",		"host_stats", "HOST_STATS", "654323"},
										{ "HostCPUStats",		"host_cpus", "HOST_CPUS", "654324"},
										{ "HostDiskStats",	"host_disks", "HOST_DISKS", "654325"},
										{ "HostNetStats",		"host_nets", "HOST_NETS", "654326"},
										{ "DatastoreStats",	"datastores", "HOST_VDF", "654327"},
										{ "SensorStats",		"sensor_stats", "HOST_SENSOR_STATS", "654329"},
										{ "HardwareStatus",	"hardware_status", "HARDWARE_STATUS", "654330"},
										{ "VMProperties",		"vm_properties", "VM_PROPERTIES", "654331"},
										{ "VMStats",			"vm_stats", "VM_STATS", "654332"},
										{ "VMDiskProperties",	"vm_disk_props", "VM_DISK_PROPERTIES", "654333"},
										{ "VMDiskStats",		"vm_disks", "VM_DISKS", "654334"},
										{ "VMNetStats",		"vm_nets", "VM_NETS", "654335"}};

		/// <summary>
		/// Instantiates a Dictionary object, based on the given Dictionary XML file.
		/// </summary>
		/// <param name="pathname">The Dictionary file</param>
		private Dictionary(string pathname) {
			_version = null;
			_classes = new Hashtable();
			_letters = new Hashtable();
			_metricTbl = new Hashtable();
			_classList = new Hashtable();
			_monitorTbl = new Hashtable();
			// Must run before _codaTbl and _codaList are filled, or _codaList would follow the
			// table's source order instead of the spec file order.
			sortClassNames();
			_codaTbl = new Hashtable();
			_codaList = new ArrayList();
			// Length of a 2-D array counts every cell, so Length / 4 is the row count: 15 rows
			// give 60 / 4 = 15.
			for (int i = 0; i < classNames.Length / 4; i++) {
				// class1_name[0], spec_file[1], coda_class1_name[2], coda_class1_id[3]
				CodaCell cell = new CodaCell();
				cell.metricClass = classNames[i, 0];
				cell.specFilename = classNames[i, 1];
				cell.codaClass = classNames[i, 2];
				cell.codaId = classNames[i, 3];
				_codaTbl[cell.metricClass] = cell;
				_codaList.Add(cell.metricClass);
			}

			// Loads last so the coda tables exist even if the XML is rejected; any exception from
			// the load leaves the constructor and no instance is stored.
			loadDictionary(pathname);
		}

		/// <summary>
		/// Gets the Dictionary version.
		/// </summary>
		/// <returns></returns>
		public string getVersion() {
			return _version;
		}

		/// <summary>
		/// Gets the ArrayList of class names.
		/// </summary>
		/// <returns></returns>
		public ArrayList getMetricClasses() {
			// Hands back the internal list itself, so a caller that changes it changes the
			// dictionary.
			return _codaList;
		}

		/// <summary>
		/// Gets a class (object) name for specfile, with a given metric class name.
		/// </summary>
		/// <param name="metricClass">metric class name</param>
		/// <returns></returns>
		public string getCodaClass(string metricClass) {
			// Throws NullReferenceException for a class name not in classNames, since the table
			// lookup returns null.
			return ((CodaCell) _codaTbl[metricClass]).codaClass;
		}

		/// <summary>
		/// Gets a specfile name, with a given metric class name.
		/// </summary>
		/// <param name="metricClass">metric class name</param>
		/// <returns></returns>
		public string getCodaFilename(string metricClass) {
			return ((CodaCell) _codaTbl[metricClass]).specFilename;
		}

		/// <summary>
		/// Gets a class ID for specfile, with a given metric class name.
		/// </summary>
		/// <param name="metricClass">metric class name</param>
		/// <returns></returns>
		public string getCodaId(string metricClass) {
			return ((CodaCell) _codaTbl[metricClass]).codaId;
		}

		/// <summary>
		/// Gets an ArrayList of FIELD NAMES of given class name.
		/// </summary>
		/// <param name="className"></param>
		/// <returns></returns>
		public ArrayList getFieldNames(string className) {
			// Returns null for a class with no exported metrics or an unknown name.
			return (ArrayList) _classList[className];
		}

		/// <summary>
		/// Gets the ArrayList of all metric names
		/// </summary>
		/// <returns>an ArrayList of all metric names in full forms</returns>
		public ArrayList getAllNames() {
			// Rebuilds full names by swapping the letter prefix back, for example "a.cpuUsage"
			// becomes "Cluster.cpuUsage" when "Cluster" was the first class; this relies on the
			// letter being exactly one character.
			ArrayList names = new ArrayList();
			foreach (string key in _metricTbl.Keys) {
				string prefix = key.Substring(0, 1);
				names.Add(_letters[prefix] + key.Substring(1));
			}
			// Ordinal order of full names, not the order in the XML.
			names.Sort();
			return names;
		}

		public ArrayList getSpecFiles() {
			ArrayList files = new ArrayList();
			for (int i = 0; i < (classNames.Length / 4); i++) {
				files.Add(classNames[i, 1]);
			}
			return files;
		}

		/// <summary>
		/// Gets the id of a metric.
		/// </summary>
		/// <param name="fullName">The full name of a metric</param>
		/// <returns>The metric id in string</returns>
		public string getId(string fullName) {
			// mapToLetterName throws ArgumentException for null, dotless or unknown-class names;
			// null comes back only when the class is known but the metric is missing or
			// unexported.
			DictionaryCell cell = (DictionaryCell) _metricTbl[mapToLetterName(fullName)];
			if (cell == null) {
				return null;
			}
			return cell.id;
		}

		/// <summary>
		/// Gets the full name of a monitor metric name.
		/// </summary>
		/// <param name="name"></param>
		/// <returns></returns>
		public string mapMonitorName(string name) {
			string fullname = (string) _monitorTbl[name];
			return fullname;
		}

		/// <summary>
		/// Gets the value of "length" (data size?) of a metric
		/// </summary>
		/// <param name="fullName">The full name of a metric</param>
		/// <returns>The value of length</returns>
		public string getLength(string fullName) {
			DictionaryCell cell = (DictionaryCell) _metricTbl[mapToLetterName(fullName)];
			if (cell == null) {
				return null;
			}
			return cell.length;
		}

		/// <summary>
		/// Gets the value of "rollup" of a metric
		/// </summary>
		/// <param name="fullName">The full name of a metric</param>
		/// <returns>The value of rollup</returns>
		public string getRollup(string fullName) {
			DictionaryCell cell = (DictionaryCell) _metricTbl[mapToLetterName(fullName)];
			if (cell == null) {
				return null;
			}
			return cell.rollup;
		}

		public string getMetricType(string fullName) {
			DictionaryCell cell = (DictionaryCell) _metricTbl[mapToLetterName(fullName)];
			if (cell == null) {
				return null;
			}
			return cell.metricType;
		}

		public string getPrecision(string fullName) {
			DictionaryCell cell = (DictionaryCell) _metricTbl[mapToLetterName(fullName)];
			if (cell == null) {
				return null;
			}
			return cell.precision;
		}

		/// <summary>
		/// 0 for a missing metric, while a metric found without demoMinValue gives -1, so callers
		/// can tell the two cases apart.
		/// </summary>
		public int getMinValue(string fullName) {
			DictionaryCell cell = (DictionaryCell) _metricTbl[mapToLetterName(fullName)];
			if (cell == null) {
				return 0;
			}
			return cell._minValue;
		}

		public int getMaxValue(string fullName) {
			DictionaryCell cell = (DictionaryCell) _metricTbl[mapToLetterName(fullName)];
			if (cell == null) {
				return 0;
			}
			return cell._maxValue;
		}

		public string getValue(string fullName) {
			DictionaryCell cell = (DictionaryCell) _metricTbl[mapToLetterName(fullName)];
			if (cell == null) {
				return null;
			}

			return cell._defaultValue;
		}

		/// <summary>
		/// int.MinValue is both the not-found result and the cell's unset default, so it cannot
		/// tell those apart.
		/// </summary>
		public int getStartValue(string fullName) {
			DictionaryCell cell = (DictionaryCell) _metricTbl[mapToLetterName(fullName)];
			if (cell != null) {
				return cell._startValue;
			}
			return int.MinValue;
		}

		public int getEndValue(string fullName) {
			DictionaryCell cell = (DictionaryCell) _metricTbl[mapToLetterName(fullName)];
			if (cell != null) {
				return cell._endValue;
			}
			return int.MinValue;
		}

		public int getDeltaValue(string fullName) {
			DictionaryCell cell = (DictionaryCell) _metricTbl[mapToLetterName(fullName)];
			if (cell != null) {
				return cell._deltaValue;
			}
			return int.MinValue;
		}

		public int getShiftUpValue(string fullName) {
			DictionaryCell cell = (DictionaryCell) _metricTbl[mapToLetterName(fullName)];
			if (cell != null) {
				return cell._shiftUpValue;
			}
			return int.MinValue;
		}

		public int getPointsPerIntValue(string fullName) {
			DictionaryCell cell = (DictionaryCell) _metricTbl[mapToLetterName(fullName)];
			if (cell != null) {
				return cell._pointsPerIntValue;
			}
			return int.MinValue;
		}

		/// <summary>
		/// Maps a metric name (class.element) to a letter name, a(x) or h(y).
		/// </summary>
		/// <param name="fullName"></param>
		/// <returns></returns>
		private string mapToLetterName(string fullName) {
			// Splits only at the first dot, so anything after it, dots included, is kept as the
			// metric part.
			if (fullName == null) {
				throw new ArgumentException("dictionary: fullName is null");
			}
			int dot = fullName.IndexOf(".");
			if (dot < 0) {
				throw new ArgumentException("dictionary: '" + fullName + "' contains no dot");
			}
			string cname = fullName.Substring(0, dot);
			string label = (string) _classes[cname];
			if (label == null) {
				throw new ArgumentException("dictionary: unknown classname of '" + fullName + "'");
			}
			// fullName.Substring(dot) keeps the dot: "Cluster.x" with letter "a" gives "a.x", the
			// same form parseMetric stores.
			string letterName = label + fullName.Substring(dot);
			return letterName;
		}

		/// <summary>
		/// Sort the classNames for demo mode.
		/// </summary>
		private void sortClassNames() {
			// copy the 2-dim array
			ArrayList array = new ArrayList();
			for (int i = 0; i < (classNames.Length / 4); i++) {
				string[] entry = new string[4];
				for (int j = 0; j < 4; j++) {
					entry[j] = classNames[i, j];
				}
				array.Add(entry);
			}

			// sort
			array.Sort(new SpecComparer());

			// recover the 2-dim array - now sorted for demo mode(by spec name)
			for (int i = 0; i < (classNames.Length / 4); i++) {
				string[] entry = (string[]) array[i];
				for (int j = 0; j < 4; j++) {
					classNames[i, j] = entry[j];
				}
			}
		}

		/// <summary>
		/// Loads metric classes from the file.
		/// </summary>
		/// <param name="filename"></param>
		private void loadDictionary(string filename) {
			try {
				XmlTextReader reader = new XmlTextReader(filename);
				// A null resolver keeps the reader from fetching external DTDs or entities named
				// in the file.
				reader.XmlResolver = null;
				loadDictionary(reader);
				reader.Close();
			}
			catch (Exception e) {
				throw e;
			}
		}

		/// <summary>
		/// The root element has to come before any metric_class; any other element at this level
		/// stops the load with its line number.
		/// </summary>
		private void loadDictionary(XmlTextReader reader) {
			while (reader.Read()) {
				if ((reader.MoveToContent() == XmlNodeType.Element) && (reader.Name == "lorbetia_metrics")) {
					// Takes the first attribute as the version whatever its name; a root with no
					// attributes leaves Value empty, so the version becomes "".
					reader.MoveToFirstAttribute();
					_version = reader.Value.Trim();
				}
				else if ((reader.NodeType == XmlNodeType.Element) && (reader.Name == "metric_class")) {
					parseMetricClass(reader);
				}
				else if (reader.NodeType == XmlNodeType.Element) {
					throw new Exception("Unexpected element <" + reader.Name + "> found at " + reader.LineNumber);
				}
				else if ((reader.NodeType == XmlNodeType.EndElement) && (reader.Name == "lorbetia_metrics")) {
					return;
				}
			}
			// Reaching the end of input without the closing root tag always throws; the only
			// normal exit is the return on </lorbetia_metrics>.
			if (_version == null) {
				throw new IOException("Invalid Dictionary file, no <lorbetia_metrics>");
			}
			else {
				throw new IOException("Invalid Dictionary file, missing </lorbetia_metrics> element");
			}
		}

		/// <summary>
		/// Parses &lt;metric_class name=&quot;...&quot;&gt; tag
		/// </summary>
		/// <param name="reader"></param>
		private void parseMetricClass(XmlTextReader reader) {
			string className = "";
			// Letters go 'a', 'b', ... by class count; past 26 classes they leave the lowercase
			// range, and a class without a name attribute uses its letter without being counted,
			// so the next class gets the same letter.
			string letter = Convert.ToString((char) ('a' + _classes.Count));

			for (int i = 0; i < reader.AttributeCount; i++) {
				reader.MoveToNextAttribute();
				string attrName = reader.Name;
				string attrValue = reader.Value;
				if (attrName == "name") {
					className = attrValue;
					// A repeated class name keeps its old letter in _letters but points _classes
					// at the new letter, so metrics under the earlier letter can no longer be
					// reached by full name.
					_classes[className] = letter;
					_letters[letter] = className;
				}
			}
			int lineNumber = reader.LineNumber;
			// Elements other than metric are skipped without error inside a class.
			while (reader.Read()) {
				if ((reader.MoveToContent() == XmlNodeType.Element) && (reader.Name == "metric")) {
					lineNumber = reader.LineNumber;
					parseMetric(reader, className, letter);
				}
				else if ((reader.NodeType == XmlNodeType.EndElement) && (reader.Name == "metric_class")) {
					return;
				}
			}
			throw new IOException("Missing end element </metric_class> after line #" + lineNumber);
		}

		/// <summary>
		/// Parses &lt;metric ...&gt; tag
		/// </summary>
		/// <param name="reader"></param>
		/// <param name="metricClassName"></param>
		/// <param name="letter"></param>
		private void parseMetric(XmlTextReader reader, string metricClassName, string letter) {
			string name = null;
			string fullname = null;
			string metricType = null;
			string id = null;
			// A metric with no exported attribute counts as exported; any value other than "yes",
			// in any case, turns it off.
			bool exported = true;
			DictionaryCell cell = null;
			bool isEmpty = reader.IsEmptyElement;

			for (int i = 0; i < reader.AttributeCount; i++) {
				reader.MoveToNextAttribute();
				string attrName = reader.Name;
				string attrValue = reader.Value;
				if (attrName == "name") {
					name = attrValue;
					// Without a name attribute fullname stays null, and storing it as a Hashtable
					// key throws ArgumentNullException.
					fullname = letter + '.' + name;
				}
				else if (attrName == "id") {
					id = attrValue;
				}
				else if (attrName == "type") {
					metricType = attrValue;
				}
				else if (attrName == "exported") {
					exported = (attrValue.ToLower() == "yes");
				}
			}
			if (exported) {
				// store this cell
				cell = new DictionaryCell(id, metricType);
				_metricTbl[fullname] = cell;
				ArrayList fieldNames = (ArrayList) _classList[metricClassName];
				if (fieldNames == null) {
					fieldNames = new ArrayList();
					_classList[metricClassName] = fieldNames;
				}
				// Field names keep XML order and repeat if a name repeats, while _metricTbl keeps
				// only the last cell.
				fieldNames.Add(name);
			}
			int lineNumber = reader.LineNumber;
			if (isEmpty) {
				return;
			}
			// the rest are inside <metric> and </metric>
			while (reader.Read()) {
				lineNumber = reader.LineNumber;
				if ((reader.MoveToContent() == XmlNodeType.Element) && (reader.Name == "coda_metric_name")) {
					string codaName = reader.ReadString();
					codaName = codaName.Trim();
					// For unexported metrics cell is null, so child elements are read and dropped;
					// empty text never overwrites a value.
					if ((cell != null) && (codaName != "")) {
						cell.codaName = codaName;
					}
				}
				else if ((reader.NodeType == XmlNodeType.Element) && (reader.Name == "monitor_name")) {
					string monitorName = reader.ReadString();
					monitorName = monitorName.Trim();
					if ((cell != null) && (monitorName != "")) {
						cell.monitorName = monitorName;
						// Maps to the real class name, not the letter form, so the result can go
						// straight into getId and the other getters.
						_monitorTbl[monitorName] = metricClassName + "." + name;
					}
				}
				else if ((reader.NodeType == XmlNodeType.Element) && (reader.Name == "label")) {
					string label = reader.ReadString();
					label = label.Trim();
					if ((cell != null) && (label != "")) {
						cell.label = label;
					}
				}
				else if ((reader.NodeType == XmlNodeType.Element) && (reader.Name == "length")) {
					string length = reader.ReadString();
					length = length.Trim();
					if ((cell != null) && (length != "")) {
						cell.length = length;
					}
				}
				else if ((reader.NodeType == XmlNodeType.Element) && (reader.Name == "rollup")) {
					string rollup = reader.ReadString();
					rollup = rollup.Trim();
					if ((cell != null) && (rollup != "")) {
						cell.rollup = rollup;
					}
				}
				else if ((reader.NodeType == XmlNodeType.Element) && (reader.Name == "precision")) {
					string precision = reader.ReadString();
					precision = precision.Trim();
					if ((cell != null) && (precision != "")) {
						cell.precision = precision;
					}
				}
				else if ((reader.NodeType == XmlNodeType.Element) && (reader.Name == "demoMinValue")) {
					string strValue = reader.ReadString();
					strValue = strValue.Trim();
					if (cell != null) {
						if (strValue != "") {
							// A value that does not parse is ignored and the -1 default stays.
							try {
								cell._minValue = Int32.Parse(strValue);
							}
							catch {
							}
						}
					}
				}
				else if ((reader.NodeType == XmlNodeType.Element) && (reader.Name == "demoMaxValue")) {
					string strValue = reader.ReadString();
					strValue = strValue.Trim();
					if (cell != null) {
						if (strValue != "") {
							try {
								cell._maxValue = Int32.Parse(strValue);
							}
							catch {
							}
						}
					}
				}
				else if ((reader.NodeType == XmlNodeType.Element) && (reader.Name == "demoValue")) {
					string strValue = reader.ReadString();
					strValue = strValue.Trim();
					if ((cell != null) && (strValue != "")) {
						cell._defaultValue = strValue;
					}
				}
				else if ((reader.NodeType == XmlNodeType.Element) && (reader.Name == "demoStartValue")) {
					string strValue = reader.ReadString();
					strValue = strValue.Trim();
					if (cell != null) {
						if (strValue != "") {
							// TryParse writes 0 to the field when parsing fails, so a bad value
							// becomes 0, not int.MinValue.
							Int32.TryParse(strValue, out cell._startValue);
						}
					}
				}
				else if ((reader.NodeType == XmlNodeType.Element) && (reader.Name == "demoEndValue")) {
					string strValue = reader.ReadString();
					strValue = strValue.Trim();
					if (cell != null) {
						if (strValue != "") {
							Int32.TryParse(strValue, out cell._endValue);
						}
					}
				}
				else if ((reader.NodeType == XmlNodeType.Element) && (reader.Name == "demoDeltaValue")) {
					string strValue = reader.ReadString();
					strValue = strValue.Trim();
					if (cell != null) {
						if (strValue != "") {
							Int32.TryParse(strValue, out cell._deltaValue);
						}
					}
				}
				else if ((reader.NodeType == XmlNodeType.Element) && (reader.Name == "demoShiftUpValue")) {
					string strValue = reader.ReadString();
					strValue = strValue.Trim();
					if (cell != null) {
						if (strValue != "") {
							Int32.TryParse(strValue, out cell._shiftUpValue);
						}
					}
				}
				else if ((reader.NodeType == XmlNodeType.Element) && (reader.Name == "demoPointsPerIntValue")) {
					string strValue = reader.ReadString();
					strValue = strValue.Trim();
					if (cell != null) {
						if (strValue != "") {
							Int32.TryParse(strValue, out cell._pointsPerIntValue);
						}
					}
				}
				else if ((reader.NodeType == XmlNodeType.EndElement) && (reader.Name == "metric")) {
					return;
				}
			}
			throw new IOException("Missing end element </metric> after line #" + lineNumber);
		}

		private static Dictionary _inst = null;
		private static object _lock = new object();

		/// <summary>
		/// Resource key: metric name
		/// </summary>
		public const string LASTVALUE = "lastvalue";
		public const string SUMMATION = "summation";
		public const string AVERAGE = "average";
		public const string MAXIMUM = "maximum";
		public const string MINIMUM = "minimum";
	}		// end of class


	/// <summary>
	/// Comparer for sorting
	/// </summary>
	public class SpecComparer : IComparer	{
		/// <summary>
		/// Compares only column 1, the spec file name, with culture-aware string comparison.
		/// </summary>
		public int Compare(object x, object y) {
			string[] xx = (string[]) x;
			string[] yy = (string[]) y;
			return xx[1].CompareTo(yy[1]);
		}
	}


	/// <summary>
	/// A dictionary cell for non-demo protocol given by VSS.
	/// </summary>
	public class DictionaryCell	{
		public string id;
		public string metricType;
		public string codaName;
		public string monitorName;
		public string label;
		public string length;
		public string rollup;
		public string precision;

		/// <summary>
		/// -1 and int.MinValue mark a value the XML never set; the getters pass them on unchanged.
		/// </summary>
		public int _minValue = -1;
		public int _maxValue = -1;
		public string _defaultValue = "";
		public int _startValue = int.MinValue;
		public int _endValue = int.MinValue;
		public int _deltaValue = int.MinValue;
		public int _shiftUpValue = int.MinValue;
		public int _pointsPerIntValue = int.MinValue;

		public DictionaryCell(string id, string type) {
			this.id = id;
			this.metricType = type;
			this.codaName = null;
			this.monitorName = null;
			this.label = null;
			this.length = null;
			this.rollup = null;
			this.precision = null;
		}
	}


	/// <summary>
	/// Coda cell
	/// </summary>
	public class CodaCell {
		/// <summary>
		/// One row of classNames; the key used in _codaTbl is metricClass.
		/// </summary>
		public string metricClass;
		public string specFilename;
		public string codaClass;
		public string codaId;
	}
}												// end of namespace
