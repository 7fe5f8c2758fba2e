/*
 * Identifies a host's server type by opening one raw VI API connection, reading the client's
 * typeId and disconnecting straight away. getSystemType wraps doVC2Connection with three
 * additions: an optional cache keyed by hostname, a status callback, and rewording of errors. The
 * static helpers turn a type string into a VC test or a capability bitmask. The cache belongs to
 * this instance and is written only after a successful connection that reported a non-null type.
 */
using ixtaNex.Collectors;
using System;
using System.Collections;
using System.Security.Cryptography.X509Certificates;

namespace ixtaNex
{
    // Queries type and capabilities of each VM host server.  Logins are performed
    // using credentials with VI API level capabilities.

    public class Identify
    {
        /// <summary>
        /// Tag passed with every NTrace call in this class.
        /// </summary>
        private const string TID = "IDent";

        private Hashtable _types;
        /// <summary>
        /// Maps hostname to type string. Only addToCache writes it, and getSystemType reads it only
        /// when useCache is true. Nothing here removes entries, so a cached host keeps its first
        /// identified type.
        /// </summary>
        private Hashtable _cache = new Hashtable();
        private Hashtable _uuids;
        private IdentifyCallback _statusCB;

        /// <summary>
        /// Status values sent through IdentifyCallback; this class raises only attemptingConnect.
        /// </summary>
        public enum IdentifyState
        {
            attemptingConnect,
            firstLoginOk,
            firstLoginFailed,
            retrieveServersDone
        };

        // These should go somewhere else
        public const int C_VC       = 0x0010;
        /// <summary>
        /// Distinct single-bit flags that getCapabilities ORs together, so a single capability is
        /// tested with a bitwise AND.
        /// </summary>
        public const int C_METRICS  = 0x0001;
        public const int C_EVENTS   = 0x0002;
        public const int C_FILESYS  = 0x0004;
        public const int C_PROCESS  = 0x0008;

		public Identify(IdentifyCallback cb)
		{
            _statusCB = cb;
        }

		/// <summary>
		/// Returns the cached type when useCache is set and an entry exists; otherwise it connects.
		/// An "unable to connect" failure, or any error not matched below, is rethrown as a new
		/// Exception naming the host. Login failures and "503: service unavailable" are rethrown as
		/// the original exception.
		/// </summary>
		public string getSystemType(Target t, bool useCache)
		{
            if(useCache)
            {
                string type = (string)_cache[t.hostname];
                if(type != null)
                    return type;
            }

		    string typeId;
			try
			{
				// Raised before every uncached attempt, including attempts that then fail.
				callback(IdentifyState.attemptingConnect, "Attempting VI API connection...");
                
				typeId = doVC2Connection(t);
				
				return typeId;
			}
			catch(Exception e)
			{
			    if(e.Message.StartsWith("The underlying connection was closed: Unable to connect to the remote server"))
                {
                    throw new Exception("Cannot identify " + t.hostname + ", last error: " + e.Message);
                }
                else if(e.Message.ToLower().IndexOf("login failed") >= 0)
                {
                    // This will only happen if the password is wrong, we'll abort early
                    throw e;
                }
                else if(e.Message.ToLower().IndexOf("503: service unavailable") >= 0)
                {
                    throw e;
                }
                else
                {
                    throw new Exception("Cannot identify " + t.hostname + ", last error: " + e.Message);
                }
            }
		}

		/// <summary>
		/// A null type counts as VC; otherwise only a "VC" prefix, as in "VC:api4", makes this
		/// true.
		/// </summary>
		public static bool isVC(string typeId)
		{
            // returns true for legacy servers and VC
            return typeId == null || typeId.StartsWith("VC");
        }

        /// <summary>
        /// Matching is exact and case-sensitive. For example, "ESX:api4" gives
        /// 0x0001|0x0002|0x0004|0x0008 = 0x000F and "ESXi:api4" gives 0x0003. "VC:api1" and any
        /// unlisted string give 0.
        /// </summary>
        public static int getCapabilities(string typeId)
        {
            switch(typeId)
            {
                // API2 supports events
                case "ESX:api2":
                    return C_METRICS | C_EVENTS | C_FILESYS | C_PROCESS;

                // API2.5 supports events
                case "ESX:api25":
                    return C_METRICS | C_EVENTS | C_FILESYS | C_PROCESS;
                case "ESXi:api25":
                    return C_METRICS | C_EVENTS;

                // API4 
                case "ESX:api4":
                    return C_METRICS | C_EVENTS | C_FILESYS | C_PROCESS;
                case "ESXi:api4":
                    return C_METRICS | C_EVENTS;

                case "ESX:api5":
                    return C_METRICS | C_EVENTS | C_FILESYS | C_PROCESS;
                case "ESXi:api5":
                    return C_METRICS | C_EVENTS;
                case "ESXi:api6":
                    return C_METRICS | C_EVENTS;
                case "ESXi:api7":
                    return C_METRICS | C_EVENTS;

                case "VC:api1":
                    return 0;

                case "VC:api2":
                    return C_METRICS | C_EVENTS;
                case "VC:api25":
                    return C_METRICS | C_EVENTS;
                case "VC:api4":
                    return C_METRICS | C_EVENTS;
                case "VC:api5":
                    return C_METRICS | C_EVENTS;
                case "VC:api6":
                    return C_METRICS | C_EVENTS;
                case "VC:api7":
                    return C_METRICS | C_EVENTS;
            }
            return 0;
        }

		private void addToCache(string hostname, string typeId)
		{
		    // A null type is not cached, so the next cached lookup for that host connects again.
		    if(typeId != null)
    			_cache[hostname] = typeId;
		}

		/// <summary>
		/// Connects only to learn typeId, caches it, and returns it. The finally block disconnects
		/// whenever a client was constructed, after success as well as failure, so no session
		/// outlives identification.
		/// </summary>
		public string doVC2Connection(Target t)
		{
            VimClient c = null;
            try
            {
                NTrace.post(3, TID,"doVC2Connection Beginning");

                c = new VimClient();                    
                String url = VimClient.createURL(t.hostname, t.port);
                NTrace.post(3, TID,"[1] Connecting to: " + url );
                
                c.rawConnect(t);
                
                NTrace.post(3, TID, "[1] Identified " + t.hostname + " as type " + c.typeId);
                string typeId = c.typeId;
                addToCache(t.hostname, typeId);
                
                return typeId;
            }
            catch(Exception ex)
            {
                // Failure is traced and rethrown; getSystemType decides how it is reworded.
                NTrace.post(2, TID,"[1] Connect attempt failed, " + t.hostname + ", " + ex.Message);
                throw ex;                
            }
            finally
            {
                if(c != null)
                    c.rawDisconnect();
                
                NTrace.post(3, TID,"doVC2Connection Ending");
            }
        }
        
        // Used by VC plugin to piggyback on already created hash
        public Hashtable retrieveSystemTypes()
        {
        	// Never returns null: when _types is unset, a fresh empty Hashtable is returned and
        	// changes to it are not kept.
        	if(_types != null)
	        	return _types;
	        else
	        	return new Hashtable();
        }

        public Hashtable retrieveHostUUIDs()
        {
        	return _uuids;
        }

        /// <summary>
        /// Forwards status to the callback given to the constructor; with a null callback, updates
        /// are dropped.
        /// </summary>
        private void callback(IdentifyState current, string message)
        {
            if(_statusCB != null)
                _statusCB.identifyStatusUpdate(current, message);
        }
    }    
}
