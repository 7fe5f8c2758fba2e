/*
 * Records one host's I/O view of one datastore; identity joins host name and datastore ID, so the
 * same datastore seen from two hosts yields two separate records and service IDs.
 */
using ixtaNex;
using System;

namespace ixtaNex
{
	[Serializable]
    public class VMwareDatastoreHostStats : MetricClass
	{
		public string   datastoreName;
        public string   datastoreId;
        public string   url;
        public string   hostName;

        public long hostIOPS;
        public long reads;
        public long writes;

        public long write;      // No longer exists?
        public long read;       // No longer exists?

        public long maxDeviceLatency;	

        public string vcName;
        /// <summary>
        /// Left null by the constructor; ToString writes a null value as empty.
        /// </summary>
        public string fstype;

        public VMwareDatastoreHostStats()
        {
            datastoreName         =  "";
            hostName              =  "";
            datastoreId           =  "";
            url                   =  "";
            hostIOPS              =  0;     // Kind of a kludge but should suffice
            write                 =   0;  
            read                  =   0;  
            writes                =   0;            
            reads                 =   0; 
            maxDeviceLatency      =   0;
            vcName                =  "";
        }

        public override string  EntityID
        {
            // Example: host "esx1" and datastore "ds-12" give "esx1:ds-12", whose service ID is
            // "VMHOST:DATASTORE:esx1:ds-12".
            get { return hostName + ":" + datastoreId; }
        }
        
        public override string  createServiceId()
        {
            return "VMHOST:DATASTORE:" + EntityID;
        }
	}
}
