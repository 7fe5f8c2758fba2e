using System;
using System.Collections;
using System.Xml.Serialization;
using ixtaNex.Utils;

namespace ixtaNex {
	/// <summary>
	/// Event structure
	/// </summary>
	[Serializable]
	public class CollectorEvent	{
		//New constructor added for 1.0 agent
		//New fileds for hostName, uuId, guestName
		public CollectorEvent(string eventId, string hostName, string uuId, string guestName):
			this(eventId, hostName, uuId, guestName, "", "", "", "") {
		}

		//New constructor added for 1.0 agent - including arg0, arg1
		//New fileds for hostName, uuId, guestName, arg0, arg1
		public CollectorEvent(string eventId, string hostName, string uuId, string guestName, string arg0, string arg1):
			this(eventId, hostName, uuId, guestName, "", arg0, arg1, "") {
		}

		//New constructor added for 1.0 agent - including arg0, arg1, arg2
		//New fileds for hostName, uuId, guestName, arg0, arg1, arg2, removed groupFlag
		public CollectorEvent(string eventId, string hostName, string uuId, string guestName, string guestHostName, string arg0, string arg1, string arg2) {
			// Throws ArgumentException for an unknown eventId, or when the catalog file fails to
			// load, so construction fails before any field is set.
			Event ev = Event.lookup(eventId, CATALOG);
			this.eventId = ev.eventId;
			this.severity = ev.severity;
			this.ovoObject = ev.ovoObject;

			// The template group is one of Event.messageGroups; it is not passed through
			// Event.mapMsgGroup here.
			this.msgGroup = ev.group;

			this.hostName = hostName;
			this.uuId = uuId;
			this.guestName = guestName;
			this.guestHostName = guestHostName;
			this.arg0 = arg0;
			this.arg1 = arg1;
			this.arg2 = arg2;

			NodeName = "";
			VCName = "";

			ems_node = null;
			segment = null;

			// Keys are the macro names the template text may use; the timestamp is taken when the
			// event is built, not when it is sent.
			Hashtable tbl = new Hashtable();
			tbl["timestamp"] = DateTimeUtil.Now().ToString();
			tbl["hostname"] = hostName;
			tbl["vm.uuid"] = uuId;
			tbl["vm.name"] = guestName;
			tbl["vm.guestHostName"] = guestHostName;
			tbl["arg0"] = arg0;
			tbl["arg1"] = arg1;
			tbl["arg2"] = arg2;

			// Substitution runs on copies of the template text, so the shared Event template is
			// not changed.
			optionVar = ixtaNex.Macro.replaceText(ev.optionVar, tbl);
			eventMsg = ixtaNex.Macro.replaceText(ev.eventMsg, tbl);

		}

		/// <summary>
		/// This function simply returns eventId + ": " + eventMsg
		/// </summary>
		/// <returns></returns>
		
		public override string ToString()	{
			return eventId + ": " + eventMsg;
		}

		[XmlIgnore]
		public bool IsVEMEvent
		{
			get
			{
				// True only when msgGroup equals "MsgGroupVEM", ignoring case; template groups
				// from Event.messageGroups never hold that value, so it must be set after
				// construction.
				return (String.Compare(this.msgGroup, "MsgGroupVEM", true) == 0);
			}
		}

		public string eventId;
		public int severity;
		public string ovoObject;
		public string msgGroup;
		public string optionVar;
		public string eventMsg;

		public string hostName;
		public string uuId;
		public string guestName;
		public string guestHostName;

		public string arg0;
		public string arg1;
		public string arg2;

		public string NodeName;
		public string VCName;

		public string ems_node;
		public string segment;

		public const string CATALOG = "collectorEvents.xml";
	}
}
