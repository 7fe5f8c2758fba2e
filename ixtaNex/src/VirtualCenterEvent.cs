using System;
using System.Xml.Serialization;

namespace ixtaNex {
	/// <summary>
	/// VC Event structure
	/// Updated on 06/09/2005 to fit RH2005 event spec
	/// </summary>
	[Serializable]
	public class VirtualCenterEvent {
		/// <summary>
		/// Fields not set here default to null anyway; datastore and version fields are left to the
		/// caller.
		/// </summary>
		public VirtualCenterEvent() {
			hostName = null;
			guestName = null;
			vmUniqueId = null;
			farm = null;
			userName = null;
			computeResource = null;
			dataCenter = null;
			dvsName = null;
			arg0 = null;
			NodeName = null;
			ems_node = null;
			segment = null;
		}

		/// <summary>
		/// You can get following information from this fucntion
		/// [eventId] [Severity] [Event Timestamp] [VC server] [Host Name]
		/// </summary>
		/// <returns></returns>
		public override string ToString()	{
			return "VCEvent: " + eventId + ", severity=" + severity + ", timeStamp=" + timeStamp 
				+ ", server=" + server + ", hostName=" + (hostName == null ? "" : hostName) + ", eventMsg=" + eventMsg;
		}

		public string eventId;
		public string severity;
		public string timeStamp;
		public string server;
		public string targetType;
		public string vcversion;
		public string group;
		public string eventMsg;
		public string hostName;
		public string guestName;
		public string vmUniqueId;
		public string farm;
		public string userName;
		public string computeResource;
		public string dataCenter;
		public string datastoreName;
		public string datastoreURL;
		public string dvsName;
		public string arg0;
		/// <summary>
		/// Left out of XML serialization; these fields are for local routing only.
		/// </summary>
		[XmlIgnore]
		public string NodeName;
		[XmlIgnore]
		public string ems_node;
		[XmlIgnore]
		public string segment;

		/// <summary>
		/// Template file that getAllNotVerboseEvents reads, through the same _templates table.
		/// </summary>
		public const string CATALOG = "vcEvents.xml";
	}
}
