using System;
using System.Globalization;

namespace ixtaNex
{
	/// <summary>
	/// Collection bits for partitioning type of views collected.
	/// 
	/// Note: when not set in the registry these settings default to the preceding bit
	///   HostAdapterStats <- HostDiskStats
	///   DatastoreHostStats <- HostStats
	///   DatastoreCluster <- DatastoreStats
	///   DatastoreVmStats <- VMProperties
	/// </summary>
	public class Configuration : ICloneable
	{
		/// <summary>
		/// Field names must equal the bits names without the leading 'm', because reflection maps
		/// them.
		/// </summary>
		public int Cluster = 1;
		public int ResourcePool = 1;
		public int HostProperties = 1;
		public int HostStats = 1;
		public int HostCPUStats = 1;
		public int HostDiskStats = 1;
		public int HostAdapterStats = 1;
		public int HostNetStats = 1;
		public int DatastoreCluster = 1;
		public int DatastoreHostStats = 1;
		public int DatastoreStats = 1;
		public int SensorStats = 1;
		public int VMProperties = 1;
		public int VMStats = 1;
		public int DatastoreVmStats = 1;
		public int VMDiskProperties = 1;
		public int VMDiskStats = 1;
		public int VMNetStats = 1;
		public bool XmlExport;
		public bool ServiceViews = true;


        /// <summary>Flag definitions indicting what type of data to collect.</summary>
        public enum bits
        {
            /// <summary>
            /// Enum order is significant: position i maps to mask bit 31-i, and loadConfiguration
            /// takes some defaults from position i-1.
            /// </summary>
            mVMProperties,
            mDatastoreVmStats,
            mVMDiskProperties,
            mVMDiskStats,
            mVMNetStats,
            mVMStats,
            mHostProperties,
            mHostDiskStats,
            mHostAdapterStats,	
            mHostNetStats,
            mSensorStats,
            mHostStats,
            mDatastoreHostStats,
            mDatastoreStats,
            mDatastoreCluster,
            mResourcePool,
            mCluster,
            mXmlExport,
            mServiceViews,
		}

        /// <summary>Default constructor</summary>
		public Configuration() 
		{
			XmlExport = false;
		}

        /// <summary>Constructor</summary>
		public Configuration(string bitMask)
		{
			// Parses hex, so 0x80000000 selects VMProperties alone.
			int mask = int.Parse(bitMask, NumberStyles.HexNumber);

            // just check the bits related to collections
			for(int i=(int)(bits.mVMProperties); i<= (int)(bits.mServiceViews); i++)
			{
				// Int fields receive 0 or 1; bool fields receive false or true.
				setField((bits)i, Convert.ToInt32((mask & toPosition(i)) != 0));
			}
        }

        /// <summary>Clone another instance of the config</summary>
		public object Clone()
		{
			// The copy goes through the mask, so any nonzero int field comes back as 1.
			Configuration newConfig = new Configuration(toMask());
			return (newConfig);
		}

		/// <summary>Strip off leading 'm'</summary>
        public string getFieldName(bits bit)
		{
			string s = bit.ToString();
			return (s.Substring(1));
		}

        /// <summary>Get the 'bit' value</summary>
        public int isSet(bits bit)
        {
            string fieldName = getFieldName(bit);
            System.Reflection.FieldInfo fi = GetType().GetField(fieldName);

            // XmlExport and ServiceViews are bool and are reported as 0 or 1.
            if (fi.FieldType != typeof(int))
            {
                return Convert.ToInt32((bool)fi.GetValue(this));
            }
            else
            {
                return (int)fi.GetValue(this);
            }
        }

        /// <summary>Get the 'bit' value</summary>
        public int isSet(String fieldName)
        {
            System.Reflection.FieldInfo fi = GetType().GetField(fieldName);

            if (fi.FieldType != typeof(int))
            {
                return Convert.ToInt32((bool)fi.GetValue(this));
            }
            else
            {
                return (int)fi.GetValue(this);
            }
        }

        /// <summary>Set the 'bit' value</summary>
        private void setField(bits bit, int value)
        {
            string fieldName = getFieldName(bit);
            System.Reflection.FieldInfo fi = GetType().GetField(fieldName);

            if (fi.FieldType == typeof(int))
            {
                fi.SetValue(this, value);
            }
            else
            {
                fi.SetValue(this, Convert.ToBoolean(value));
            }
        }

        /// <summary>Convert data collector 'bit' position to the appropriate bit mask.</summary>
		private uint toPosition(int bit)
		{
			// E.g. mVMProperties (0) gives 0x80000000 and mServiceViews (18) gives 0x2000.
			return ((uint)(1 << (31 - bit)));
		}

        /// <summary>Convert from a object class name to the bit enumeration.</summary>
		public static int mapClassToMask(string className)
		{
			className = "m" + className;
			// Throws ArgumentException for a name that is not in the enum.
			bits bit = (bits)Enum.Parse(typeof(bits), className);
			return ((int)bit);
		}

		/// <summary>Pull configuration settings from the Windows registry</summary>
		public void loadConfiguration()
		{
			RegistryAccess reg = RegistryAccess.getInstance();

            try
            {
				// only load the bit collection settings
				string keyPath = "Collector/HostCollect/Collections";
				// Stops at mCluster; XmlExport and ServiceViews are read from GlobalSettings
				// below.
				for (int i = (int)(bits.mVMProperties); i <= (int)(bits.mCluster); i++)
				{
					string name = getFieldName((bits)i);
					int val;
					// These four directly follow the bit they default to in the enum, so i-1 is
					// their parent.
					if (name != "HostAdapterStats" && name != "DatastoreHostStats" && name != "DatastoreCluster" && name != "DatastoreVmStats")
					{
						val = reg.getInt(keyPath, name, isSet((bits)i));
					}
					else
					{
						// default to the setting of the preceding bit
						val = reg.getInt(keyPath, name, isSet((bits)(i - 1)));
					}
					setField((bits)i, val);
				}

				// read other settings too
				keyPath = "Collector/GlobalSettings";
				XmlExport = reg.getBoolean(keyPath, "XmlExport", XmlExport);
				ServiceViews = reg.getBoolean(keyPath, "EnableDiscoveryMsg", ServiceViews);
			}
            catch (Exception)
            {
				// An exception stops the loop. Bits already read keep their new values; the rest
				// keep what they had.
				NTrace.post(NTrace.LEVEL_CONFIG, "CONFG", "No (or partial) registry collection settings");
			}

			NTrace.post(NTrace.LEVEL_BASIC, "CONFG", this.toSettingsString());
		}

		/// <summary>Convert config to a mask string</summary>
		public string toMask()
		{
			uint mask = 0;

			for(int i=(int)bits.mVMProperties; i<= (int)bits.mServiceViews; i++)
			{
				if (isSet((bits)i) > 0)
				{
					mask |= toPosition(i);
				}
			}

			// Lower-case hex with no padding, e.g. "80000000" or "2000".
			return(Convert.ToString(mask, 16));
		}


		/// <summary>Convert config to a settings string</summary>
		public string toSettingsString()
		{
			string s = "Config settings: ";
			string key, val;

			for (int i=(int)bits.mVMProperties; i<=(int)bits.mServiceViews; i++)
			{
				key = getFieldName((bits)i);
				// Any nonzero value prints as True.
				val = Convert.ToBoolean(isSet(key)).ToString();

				if (i!= (int)bits.mVMProperties) 
				{
					s += ", ";
				} 

				s += key + ": " + val;
			}

			return s;
		}

		/// <summary>Convert config to  string (with settings info)</summary>
		public override string ToString()
		{
			return "Config: mask " + toMask() + ", " + toSettingsString();
		}
	} // end of class
}
