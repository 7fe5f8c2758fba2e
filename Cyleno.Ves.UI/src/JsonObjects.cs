/*
 * Data shapes exchanged as JSON with the browser. Each class holds only public fields; the
 * handler's RPC methods accept or return them, and Jayrock turns them into JSON objects and back.
 * Nothing here validates or computes anything; the only code is constructors that copy arguments
 * into fields. Several counts and dates are carried as strings, so formatting happens wherever
 * they are filled.
 */
using System.Collections.Generic;
using Jayrock.Json;
using Cyleno.Ves.UI.Utils;
using System.Web;

namespace Cyleno.Ves.UI
{
	/// <summary>
	/// Totals and counts are strings here, while the license and overload state flags are booleans.
	/// </summary>
	public class JsonInformationData
	{
		public string licenseError;
		public string licenseType;
		public string licenseShortMessage;
		public string licenseTotal;
		public string licenseUsed;
		public string licenseRemaining;
		public string licenseExpirationDate;
		public string supportExpirationDate;
		public bool licenseSupportFinished;
		public bool licenseExpired;
		public bool licenseExpiring;
		public string collectorsTotal;
		public string collectorsActive;
		public string collectorsInactive;
		public string collectorsFailed;
		public string failoverGroupsNumber;
		public string hostsTotal;
		public string hostsVC;
		public string hostsESX;
		public string serversVC;
		public string serversESX;
		public string serversUnreachable;
		public string objectsTotal;
		public string objectsActive;
		public string objectsIgnored;
		public string objectsUnlicensed;
		public string jobsUndefined;
		public bool overloadedFG;
		public bool overloadedCollector;
		public bool incorrectCollectorVerston;
	}
	public class JsonIsLogon
    {
        public string mcVersion;
        public string uiVersion;
        public bool isLogon;
    }
	/// <summary>
	/// Returned by GetState.
	/// </summary>
	public class JsonState
	{
		public bool isVMwareSupport;
		public bool isHypervSupport;
		public bool isMpEnterprisePlus;
		public string userName;
	}
	/// <summary>
	/// GetProgressStatus fills this: percents is progress divided by 100 (0.45 for 45), and end is
	/// true only at 100.
	/// </summary>
	public class JsonExportLogs
    {
        public double percents;
		public bool end;
		public string error;
    }
	/// <summary>
	/// EndExportLogs sets message and error to empty strings; filePath is set only when the
	/// export's file path was obtained.
	/// </summary>
	public class JsonEndExportLogs
	{
		public string message;
		public string error;
		public string filePath;
	}
	/// <summary>
	/// Returned by GetLicense. Dates and socket counts travel as text, and error carries failure
	/// text.
	/// </summary>
	public class JsonLicense
	{
		public string company;
		public string email;
		public string expirationDate;
		public string firstName;
		public string lastName;
		public string licenseType;
		public string vmwareSockets;
		public string product;
		public string supportExpirationDate;
		public string version;
		public string error;
		public string supportID;
		public string edition;
		public string hypervSockets;
		public string platform;
	}
	public class JsonClusterInfo
	{
		public string name;
		public int objectCount;
		public JsonObjectRow[] objects;
	}
	public class JsonHostInfo
	{
		public string name;
		public int objectCount;
	}
	public class JsonCollector
	{
		/// <summary>
		/// The parameterless constructor leaves name and guid null.
		/// </summary>
		public JsonCollector()
		{
		}
		public JsonCollector(string name, string guid)
		{
			this.name = name;
			this.guid = guid;
		}
		public string name;
		public string guid;
	}	
	public class JsonCollectorInfo
	{
		public string version;
		public string status;
		public int capacity;
		public int objectCount;
		public List<string> objects;
		public JsonGlobalCollectorSettings settings;
		public JsonObjectRow[] jobs;
		public bool isSPI;
	}
	public class JsonGlobalCollectorSettings
	{
		public int id;
		public string collectionInterval;
		public string cosPartitionInterval;
		public bool enableSyslog;
		public string syslogSeverity;
	}
	/// <summary>
	/// One setting row. value sits beside defaultValue and parentValue, validateRegEx and
	/// allowBlank carry its input rules, and type comes from SettingType.
	/// </summary>
	public class JsonCollectorSetting
	{
		public string name;
		public string displayName;
		public string value;
		public SettingType type;
		public string defaultValue;
		public string description;
		public string parentValue;
		public string validateRegEx;
		public bool allowBlank;
	}
	/// <summary>
	/// Travels both ways: the Get settings RPC methods return it and the Set and Save ones accept
	/// it, including the manager-level GetEMSettings and SetEMSettings.
	/// </summary>
	public class JsonCollectorSettings
	{
		public string id;
		public bool overriden;
		public JsonCollectorSetting[] settings;
	}
	/// <summary>
	/// status uses the CollectorStatus enum rather than text.
	/// </summary>
	public class JsonCollectorStatus
	{
		public int id;
		public CollectorStatus status;
		public int capacity;
		public int objectCount;
	}
	public class JsonObjectRow
	{
		public string server;
		public string name;
		public JsonIcon[] icons;
		public bool boldFont;
		public double capacity;
		public int objectCount;
		public string collector;
		public bool[] redFonts;
	}

	public class JsonIcon
	{
		/// <summary>
		/// The two-argument constructor chains to the one-argument one to set cls, then sets title.
		/// The parameterless one leaves both fields null.
		/// </summary>
		public JsonIcon()
		{
		}
		public JsonIcon(string p_cls, string p_title)
			: this(p_cls)
		{
			this.title = p_title;
		}
		public JsonIcon(string p_cls)
		{
			this.cls = p_cls;
		}

		public string cls;
		public string title;
	}	
	public class JsonHostWithTable
	{
		public string hostname;
		public bool live;
		public int port;
		public string proxyHost;
		public int proxyPort;
		public bool events;
		public bool metrics;
		public bool autoBalance;
		public bool isStandalone;
		public string notes;
		public string failoverGroupName;
		public List<JsonServerTableRow> table;
	}
	public class JsonSetHostResult
	{
		public List<string> servers;
		public List<JsonJobInfo> jobs;
		public JsonJobInfo datastoreJob;
		public bool isValidationOK;
		public string errorMessage;
		public string type;
	}
	public class JsonSummary
	{
		public int licenseRemaining;
		public List<JsonFGSummary> failoverGroups;
	}
	public class JsonFGSummary
	{
		public string failoverGroup;
		public int availableCollectors;
		public int recommendedCollectors;
	}
	/// <summary>
	/// Returned by ValidateSslCertificate. Validity dates and the serial number travel as text, and
	/// errorMessage carries failure text.
	/// </summary>
	public class JsonCertificate
	{
		public string serialNumber;
		public string version;
		public string subject;
		public string issuer;
		public string notBefore;
		public string notAfter;
		public string thumbprint;
		public string algorithm;
		public bool isTrusted;
		public bool isRevoked;
		public string errorMessage;
	}
	public class JsonESXSocket
	{
		public string server;
		public int vmCount;
		public int socketCount;
		public bool[] redFonts;
		public bool boldFont;
	}
	public class JsonServerTableRow
	{
		public string server;
		public string job;
		public string group;
		public int socketCount;
		public bool boldFont;
		public JsonIcon[] icons;
		public bool[] redFonts;
	}
	public class JsonObjectInfo
	{
		public string failoverGroup;
		public List<JsonESXSocket> sockets;
	}
	/// <summary>
	/// Pairs a string job id with an integer collector id.
	/// </summary>
	public class JsonJobBind
	{
		public string jobId;
		public int collectorId;
	}
	/// <summary>
	/// failoverGroupID is an integer id, while elsewhere failover groups appear by name.
	/// </summary>
	public class JsonJobInfo
	{
		public string name;
		public string iconCls;
		public int objectCount;
		public int socketCount;
		public bool assigned;
		public int failoverGroupID;
	}

	public class JsonMonitoringGroup
	{
		public int id;
		public string name;
	}
	/// <summary>
	/// fg_Jobs holds the job list for one host name.
	/// </summary>
	public class JsonObjectCount
	{
		public string hostname;
		public JsonJobInfo[] fg_Jobs;
	}
}
