namespace ixtaNex {
	using System;
	using System.Collections;
	using System.Xml;
	using System.IO;
	using  ixtaNex.Utils;


	/// <summary>
	/// Enum to match VSM, which might be changed in the future...
	/// </summary>
	public class Event {
		/// <summary>
		/// The enum values are same as one in VSM.
		/// </summary>
		public const int SV_Critical = 1;
		public const int SV_Major    = 2;
		public const int SV_Minor    = 3;
		public const int SV_Normal   = 4;
		public const int SV_Unknown  = 5;
		public const int SV_Warning  = 6;

		/// <remarks>
		/// Construct an event type
		/// </remarks>
		public Event() {
			eventId = "";
			cid = 0;
			severity = SV_Normal;
			ovoObject = "";
			group = "";
			optionVar = "";
			eventMsg = "";
			since = "";
			reference = "";
		}

		/// <summary>
		/// The suffixes in the comments describe how each flavor names its event; the enum itself
		/// does not use them.
		/// </summary>
		public  enum Flavor {
			normal,						// no suffix
			upFirst,                    // "_down"
			UpAnother,                  // "_down_another" for each alert metric which alerts up
			downFirst,					// "_up"
			downAnother,				// "_up_another" for each alert metric which alerts down
		};

		/// <summary>
		/// Managed Object definitions
		/// </summary>
		public static  string [] managedObjects = { "Collector", "VM Guest", "VM Host", "Licensing", "SVCDISC", "VC1", "VC2", "VC"} ;

		public static string [] oldMessageGroups = { "VMSPI", "VMGuestState", "VMHostState", "VMHost" };

		/// <summary>
		/// Message Group definitions
		/// </summary>
		public static string [] messageGroups = { "VC", "Cluster", "ESXHost", "ESXHostStorage", "ESXHostNetwork", "ESXHostHardware", "VirtualMachine", "Syslog" } ;

		/// <summary>
		/// Gets a hashtable of event string templates, returns all never verbose events.
		/// </summary>
		/// <param name="firstVer">value of the first server version number.</param>
		/// <param name="lastVer">value of the second server version number.</param>
		/// <returns></returns>
		public static System.Collections.Generic.IList<string> getAllNotVerboseEvents(int firstVer, int lastVer) {
			// Reads only templates already loaded; it never triggers a load, and returns null if
			// vcEvents.xml has not been loaded yet.
			if (_templates["vcEvents.xml"] == null) return null;
			System.Collections.Generic.IList<string> events = new System.Collections.Generic.List<string>();
			int intSince = 0;
			int intOldSince = 0;
			foreach (object tmpObj in ((Hashtable)_templates["vcEvents.xml"]).Values) {
				// since must be like "4.1": the first character is the major number and everything
				// after the first two characters is the minor; "4.10" gives 4 and 10.
				if ((tmpObj as Event) != null && ((Event)tmpObj).since.Length >= 2 && int.TryParse(((Event)tmpObj).since.Remove(0, 2), out intSince)) {
					if (int.TryParse(((Event)tmpObj).since[0].ToString(), out intOldSince)) {
						if (String.Compare(((Event)tmpObj).severityText, "verbose") != 0 &&
								new System.Version(intOldSince, intSince) <= new System.Version(firstVer, lastVer)) {
							events.Add(((Event)tmpObj).eventId);
						}
					}
				}
			}
			return ((System.Collections.Generic.List<string>)events).AsReadOnly();
		}

		/// <summary>
		/// Truns EventID to Event
		/// </summary>
		/// <param name="eventId"></param>
		/// <param name="catalog"></param>
		/// <returns></returns>
		public static Event lookup(string eventId, string catalog) {
			Hashtable tbl = null;			// list of templates for the given catalog
			// Loading happens under the same lock as getTemplates, so one catalog file is parsed
			// once even with concurrent callers.
			lock (_templates) {
				tbl = (Hashtable) _templates[catalog];
			
				if (tbl == null) {
					// create this template list
					tbl = getTemplates(catalog);
				}
			}

			// The lookup is done outside the lock; once a table is loaded it is only read, and
			// assignTemplate replaces whole tables rather than editing them.
			Event ret = (Event) tbl[eventId];
			if (ret == null)
				throw new System.ArgumentException("Event: No such eventId, '" + eventId + "'");

			return ret;
		}

		/// <summary>
		/// Assigns a Hashtable of Event templates for the given catalog
		/// </summary>
		/// <param name="filename"></param>
		/// <param name="tbl"></param>
		public static void assignTemplate(string filename, Hashtable tbl) 
		{
			// Does not take the _templates lock; callers from outside must not run it alongside
			// lookup.
			_templates[filename] = tbl;
		}

		/// <summary>
		/// Maps MessageGroup names. Registry support.
		/// </summary>
		/// <param name="groupName">Default MessageGroup name</param>
		/// <returns>Modified MessageGroup name</returns>
		public static string mapMsgGroup(string groupName) 
		{
			// Add 2005/07/21 to support flexible registry setting
			lock (msgGroupTable) {
				// The registry is read only when the table is empty; resetMsgGroupTable forces a
				// fresh read on the next call.
				if (msgGroupTable.Count == 0) {
					RegistryAccess reg = RegistryAccess.getInstance();
					string regRoot = "Collector/MessageGroups";
					msgGroupTable["MsgGroupVC"] = (string)reg.getString(regRoot, "MsgGroupVC", "VM_SPI");
					msgGroupTable["MsgGroupCluster"] = (string)reg.getString(regRoot, "MsgGroupCluster", "VM_SPI");
					msgGroupTable["MsgGroupPool"] = (string)reg.getString(regRoot, "MsgGroupPool", "VM_SPI");
					msgGroupTable["MsgGroupHost"] = (string)reg.getString(regRoot, "MsgGroupHost", "VM_SPI");
					msgGroupTable["MsgGroupHostState"] = (string)reg.getString(regRoot, "MsgGroupHostState", "VM_SPI_HOST_STATE");
					msgGroupTable["MsgGroupVM"] = (string)reg.getString(regRoot, "MsgGroupVM", "VM_SPI");
					msgGroupTable["MsgGroupVMState"] = (string)reg.getString(regRoot, "MsgGroupVMState", "VM_SPI_GUEST_STATE");
					msgGroupTable["MsgGroupVEM"] = (string)reg.getString(regRoot, "MsgGroupVEM", "VM_SPI");
				}
				string ret = (string)msgGroupTable[groupName];
				// Unknown group names fall back to "VM_SPI", the same default as most registry
				// entries.
				if (ret == null) ret = "VM_SPI";
				return ret;
			}
		}

		public static void resetMsgGroupTable() {
			lock (msgGroupTable) {
				msgGroupTable.Clear();
			}
		}


		/// <summary>
		/// Gets a hashtable of event string templates
		/// </summary>
		/// <param name="filename"></param>
		/// <returns></returns>
		public static Hashtable getTemplates(string filename) {
			lock (_templates) {
				if (_templates[filename] == null) {
					assignTemplate(filename, loadEvents(
						Branding.getInstance().getWorkingDirectory() + "Resources\\" + filename));
				}

				return (Hashtable) _templates[filename];
			}
		}

		/// <summary>
		/// Loads event template from given file
		/// </summary>
		/// <param name="pathname"></param>
		/// <returns></returns>
		public static Hashtable loadEvents(string pathname) {
			try {
				XmlTextReader reader = new XmlTextReader(pathname);
				reader.XmlResolver = null;
				Hashtable ret = loadEvents(reader);
				reader.Close();
				return ret;
			}
			catch (Exception e) {
				// Any load or parse error comes back as ArgumentException with the original
				// message text; the inner exception is not kept.
				throw new ArgumentException("Event: " + e.Message);
			}
		}

		/// <summary>
		/// Loads event template using given reader
		/// </summary>
		/// <param name="reader"></param>
		/// <returns></returns>
		private static Hashtable loadEvents(XmlTextReader reader) {
			Hashtable tbl = new Hashtable();

			const string collectorEvents = "collector_events";
			string revision = string.Empty;
			while (reader.Read()) {
				if (reader.MoveToContent() == XmlNodeType.Element && reader.Name == collectorEvents) {
					// Only the revision attribute is read; the loop stops at the first non-empty
					// revision.
					while (string.IsNullOrEmpty(revision) && reader.MoveToNextAttribute()) {
						if (reader.Name == "revision") {
							revision = reader.Value.Trim();
							NTrace.post(3, "Events", "Successfully loaded from file. Revision : " + revision);
						}
					}
				}
				else if (reader.NodeType == XmlNodeType.Element && reader.Name == "event" ) {
					// parse <event>
					parseEvent(reader, tbl);
				}
				else if ((reader.NodeType == XmlNodeType.EndElement) && (reader.Name == collectorEvents)) {
					return tbl;
				}
			}

			// revision is never null here, so a missing root always gives the "missing end"
			// message.
			if (revision == null) 
				throw new IOException("Invalid events file, no " + collectorEvents );
			else 
				throw new IOException("Invalid events file, missing end to " + collectorEvents + " element");
		}

		/// <summary>
		/// Parses 
		/// </summary>
		/// <param name="reader"></param>
		private static void parseEvent( XmlTextReader reader, Hashtable tbl) {
			Event tmpEvent = new Event();

			int lineNumber = reader.LineNumber;
			try {
				// atrtributes of <event...>
				for (int i = 0; i < reader.AttributeCount; i++) {
					reader.MoveToNextAttribute();
					string name = reader.Name;
					string value = reader.Value;

					if (name == "id") 
						tmpEvent.eventId = value.Trim();
					else if (name == "cid")
						tmpEvent.cid = Int32.Parse(value.Trim());
					else if (name == "severity" ) {
						string severity = value.Trim().ToLower();
						tmpEvent.severityText = severity;
						if (severity == "normal")
							tmpEvent.severity = Event.SV_Normal;
						else if (severity == "minor")
							tmpEvent.severity = Event.SV_Minor;
						else if (severity == "major")
							tmpEvent.severity = Event.SV_Major;
						else if (severity == "warning")
							tmpEvent.severity = Event.SV_Warning;
						else if (severity == "critical")
							tmpEvent.severity = Event.SV_Critical;
						else if (severity == "info")
							tmpEvent.severity = 20;
						else if (severity == "warning")
							tmpEvent.severity = 21;
						else if (severity == "error")
							tmpEvent.severity = 22;
						else if (severity == "user")
							tmpEvent.severity = 23;
						else if (severity == "alert")
							tmpEvent.severity = 24;
						else
							tmpEvent.severity = Event.SV_Unknown;
					}
				}

				// the rest of attributes are in <event>...</event>
				while (reader.Read()) {
					if (reader.MoveToContent() == XmlNodeType.Element &&
						reader.Name == "managedobject") {
						string name = reader.ReadString().Trim();
						// normalize the names
						for (int k=0; k < managedObjects.Length; k++) {
							if (name.ToLower() == managedObjects[k].ToLower()) {
								tmpEvent.ovoObject = managedObjects[k];
								name = null;
								break;
							}
						}
						if (name != null) {
							throw new IOException("Unknown ManagedObject '" + name + "'");
						}
					}
					else if (reader.NodeType == XmlNodeType.Element &&
							 reader.Name == "group") {
						string name = reader.ReadString().Trim();
						for (int k=0; k < messageGroups.Length; k++) {
							if (name.ToLower() == messageGroups[k].ToLower()) {
								tmpEvent.group = messageGroups[k];
								name = null;
								break;
							}
						}
						if (name != null) {
							throw new IOException("Unknown MessageGroup '" + name + "'");
						}
					}
					else if (reader.NodeType == XmlNodeType.Element &&
							 reader.Name == "optionvar") {
						tmpEvent.optionVar = Macro.normalizeSpace(reader.ReadString().Trim());
					}else if (reader.NodeType == XmlNodeType.Element && reader.Name == "message") {
						tmpEvent.eventMsg = reader.ReadString().Trim();
					}else if (reader.NodeType == XmlNodeType.Element && reader.Name == "reference") {
						tmpEvent.reference = reader.ReadString().Trim();
					}else if(reader.NodeType == XmlNodeType.Element && reader.Name == "since") {
						tmpEvent.since = reader.ReadString().Trim();
					} else if (reader.NodeType == XmlNodeType.EndElement && reader.Name == "event") {
						// A missing id attribute leaves eventId as "", so two events without ids
						// count as duplicates.
						if (tbl.ContainsKey(tmpEvent.eventId)) {
							throw new IOException("Duplicate event: " + tmpEvent.eventId);
						}
						//Load the events in hashtable
						tbl[tmpEvent.eventId] = tmpEvent;
						return;
					}
				}
				throw new IOException("Missing end element </event> from line #" + lineNumber);

			}
			catch (Exception e) {
				// Wraps every failure, including the duplicate and unknown-name IOExceptions, into
				// a plain Exception with the reader's current line.
				throw new Exception("@ line #" + reader.LineNumber + ": " + e.Message);
			}
		}

		/// <summary>
		/// To abbreviate human readable form...
		/// </summary>
		/// <returns></returns>
		public override string ToString() {
			// severityText is null for a template without a severity attribute and prints as
			// empty.
			return eventId + " [" + severity + "-" + severityText + "]: " + eventMsg;
		}

		public string eventId;
		public int cid;
		public int severity ;
		public string severityText;
		public string ovoObject;
		public string group;
		public string optionVar;
		public string eventMsg;
		public string since;
		public string reference;
		public string eventSource;

		private static Hashtable _templates = new Hashtable();
		/// <summary>
		/// Public, so outside code can change the mapping; mapMsgGroup and resetMsgGroupTable lock
		/// on this object.
		/// </summary>
		public static Hashtable msgGroupTable = new Hashtable();
	}
}										// end of namespace ixtaNex
