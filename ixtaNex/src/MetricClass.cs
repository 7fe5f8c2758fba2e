using System;
using System.Collections.Generic;
using System.Reflection;
using System.Xml;

namespace ixtaNex
{
    /// <summary>
    /// Base for serializable metric records whose data lives in public fields. Subclasses supply an
    /// entity ID, used for case-insensitive sorting, and a service ID. Reflection drives both
    /// setField, which converts incoming strings by field type, and ToString, which writes the
    /// fields back out as XML-like text with DateTimes as ticks, so the two round-trip.
    /// removeStatus strips status suffixes from sensor names, using a trailer list that is loaded
    /// once and shared by all instances.
    /// </summary>
    [Serializable]
    public abstract class MetricClass : IComparable
    {
        private const string TID = "MTS";
        public const string NL = "\r\n";    // Doesn't really belong here
        public const int NOVALUE = 0;

        /// <summary>
        /// Shared by every subclass and instance; loadSensorTrailers fills it under _lock.
        /// </summary>
        private static List<string> _sensorTrailers = null;

        private static object _lock = new object();

        public abstract string EntityID { get; }

        public MetricClass(){}

        /// <summary>
        /// Orders by EntityID ignoring case, so "ESX1" and "esx1" compare equal; obj must be a
        /// MetricClass or the cast throws.
        /// </summary>
        public int CompareTo(object obj)
        {
            MetricClass p = (MetricClass)obj;
            return String.Compare(EntityID, p.EntityID, true);
        }

        // names like 'disk capacity: sensor status' 
        public string removeStatus(string name, bool bSensorStatusClass)
        {
            // Returns the sensor name without its status part, trimmed. Sensor-status names are
            // cut at their last colon. Other names take the colon, drive/raid or trailer rules
            // below.
            string nameLower = name.ToLower();
            // Simple: either hostStats.xml, or hostNetIO.xml
            //         with trailer ":sensor status" like diskCapacity:sensor status
            if(bSensorStatusClass)
            {
                // Example: "diskCapacity:sensor status" becomes "diskCapacity". A name with no
                // colon falls through to the trailer table.
                int pos = name.LastIndexOf(":");
                if(pos >= 0)
                    return name.Substring(0, pos).Trim();
            }
            
            // Hardware status (hostHardwareStatus.xml)
            //    3:Raid Controller:unknown:Redundancy Lost
            //    Driver 8 Bay:Drive Backplane: basket 0 drive 0:assert
            else
            {
                // pos tracks the first and then the second colon, and the third colon returns
                // everything before the second. Example: "3:Raid Controller:unknown:Redundancy
                // Lost" has colons at 1, 17 and 25, giving "3:Raid Controller".
                int pos = 0;    // default size... if left 0 will be popped off
                int segments = 0;
                for(int i=0; i<nameLower.Length; i++)
                {
                    if(nameLower[i] == ':')
                    {
                        if(segments < 2)
                            pos = i;
                        
                        if(++segments >= 3)
                        {
                            return name.Substring(0, pos).Trim();
                        }
                    }
                }
                
                // Have to treat these special because of naming conventions
                if(nameLower.StartsWith("drive") || nameLower.StartsWith("raid"))
                {
                    // Reached only with fewer than three colons. Names starting with "drive" or
                    // "raid" always return from this branch and never reach the trailer table.
                    if(nameLower.StartsWith("raid"))
                    {
                        // Raid names are cut at the first comma, e.g. "Raid X, degraded" becomes
                        // "Raid X".
                        pos = name.IndexOf(",");
                        if(pos >= 0)
                            return name.Substring(0, pos).Trim();
                    }
                    
                    if(nameLower.StartsWith("drive"))
                    {
                        // "deassert" is tested first because it also ends with "assert".
                        int end = 0;
                        if(nameLower.EndsWith("deassert"))
                            end = "deassert".Length;
                        else if(nameLower.EndsWith("assert"))
                            end = "assert".Length;
                        
                        if(end > 0)
                        {
                            string s = name.Substring(0, name.Length - end).Trim();
                            return s.Trim(":-".ToCharArray()).Trim();
                        }
                    }
                    
                    // Otherwise the name is cut at its last hyphen; without one, it is returned
                    // whole.
                    pos = name.LastIndexOf("-");
                    if(pos >= 0)
                        return name.Substring(0, pos).Trim(); 
                    
                    return name;
                }
            }

            // The first trailer in list order that ends the lowercased name wins. The list order
            // puts a longer trailer ahead of any shorter one it ends with.
            List<string> trailers = loadSensorTrailers();
            foreach(string trailer in trailers)
            {
                if(nameLower.EndsWith(trailer))
                {
                    // hostHardwareStatus are segmented by :, hostStats are not
                
                    // chop off trailer
                    string s = name.Substring(0, name.Length - trailer.Length).Trim();

                    // remove trailing : or - (hyphen or dash)
                    return s.Trim(":-".ToCharArray()).Trim();
                }
            }
            
            return name;
        }

        private List<string> loadSensorTrailers()
        {
            // The lock makes the first load happen once even with concurrent callers. A file that
            // yields an empty list is read again on the next call.
            lock(_lock)
            {
                if(_sensorTrailers == null || _sensorTrailers.Count == 0)
                {
                    // Path is the working-directory string followed directly by
                    // Resources\trailers.xml.
                    string resourcesPath = Branding.getInstance().getWorkingDirectory() + @"Resources\" + "trailers.xml";
                    try
                    {
                        NTrace.post(3, TID, "Loading sensor trailers from " + resourcesPath);
                        XmlTextReader reader = new XmlTextReader(resourcesPath);
                        reader.XmlResolver = null;
                        _sensorTrailers = loadSensorTrailers(reader);
                        reader.Close();
                        NTrace.post(3, TID, _sensorTrailers.Count + " sensor trailers loaded");
                    }
                    catch(Exception ex)
                    {
                        NTrace.error("MP100", TID, "Failed to load sensor trailers, " + ex.Message);

                        // Default "predefined" table if error in previous expression or error occurred loading file
                        string[] predefined = new string[]{ "deassert", "assert", "abnormal", "normal", 
                                                            "enabled", "disabled", "state asserted", 
                                                            "state deasserted", "degraded" };
                        // Storing the default list means a failed load is not retried.
                        _sensorTrailers = new List<string>(predefined);
                    }
                }
                return _sensorTrailers;
            }
        }

        // Must be sorted from longest to shortest, and reversed (total hack)
        private List<string> loadSensorTrailers(XmlTextReader reader)
        {
            // Each lowercased name is reversed, sorted ascending, then reversed in order. A string
            // sorts after any prefix of itself, so "tressaed" (deassert) lands before "tressa"
            // (assert). Reversing each name back therefore leaves every trailer ahead of the
            // shorter ones it ends with.
            List<string> result = new List<string>();
            
            List<string> order = new List<string>();
            while(reader.Read())
            {
                if(reader.NodeType == XmlNodeType.Element && reader.Name == "sensor_trailer")
                {
                    string key = reader.GetAttribute("name");
                    if(!string.IsNullOrEmpty(key))
                    {
                        // Retain sensor string as a reversed string so can sort after string is longest->shortest
                        char[] reverse = key.ToLower().ToCharArray();
                        Array.Reverse(reverse);
                        order.Add( new string(reverse) );
                    }
                }
            }
            
            order.Sort();
            order.Reverse();
            foreach(string trailer in order)
            {
                char[] reverse = trailer.ToCharArray();
                Array.Reverse(reverse);
                string s = new string(reverse);
                
                result.Add(s);
                NTrace.post(3, TID, "    " + s);
            }
            return result;
        }

        // Attempt to get fields via reflection
        public override string ToString()
        {
            // Dumps every public field declared below MetricClass as one <field> line, with the
            // name quoted and padded to 20 characters, wrapped in a tag named after the runtime
            // type.
            string result = "";
            string format = "  <field name={0} value='{1}' />\r\n";
            try
            {
                Type type = GetType();
                FieldInfo[] fields = type.GetFields();
                result = "<" + type.Name + ">\r\n";
                for(int i=0; i<fields.Length; i++)
                {
                    // GetFields also returns the base's public constants NL and NOVALUE; this test
                    // drops them by declaring type.
                    if( ! fields[i].DeclaringType.ToString().EndsWith(".MetricClass"))   // Skip definitions in the parent
                    {
                        string name = "'" + fields[i].Name + "'";
                        while(name.Length < 20) name += " ";

                        // Geek it up
                        object val = fields[i].GetValue(this);
                        // A DateTime is written as ticks, plus a readable comment line, because
                        // setField rebuilds a DateTime from a ticks number.
                        if(fields[i].FieldType.FullName == "System.DateTime")
                        {
                            result += string.Format("  <!-- {0} formatted: {1} -->\r\n", fields[i].Name, ((DateTime)val).ToString());
                            result += string.Format(format, name, ((DateTime)val).Ticks);
                        }
                        else
                        {
                            // A null field value, such as an unset string, is written as an empty
                            // value.
                            result += string.Format(format, name, encode(val == null ? "" : val.ToString()));
                        }
                    }
                }
                
                result += "</" + type.Name + ">\r\n";
                return result;
            }
            catch(Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Escapes the five XML special characters so a value fits the single-quoted attribute
        /// ToString writes; e.g. a&lt;b&amp;c becomes a&amp;lt;b&amp;amp;c.
        /// </summary>
        public static string encode(string s)
        {
            // "&" is replaced first, so the entities added below are not escaped again.
            s = s.Replace("&", "&amp;");
            s = s.Replace("'", "&apos;");
            s = s.Replace("\"", "&quot;");
            s = s.Replace("<", "&lt;");
            s = s.Replace(">", "&gt;");
            return s;
        }
        
        // Plugins call setField from their descrepancy/conversion routines
        public static void setField(object o, string fieldName, string value)
        {
            // Converts the text by the field's declared type. Every failure, including an unknown
            // field name, is logged as ME040 instead of thrown, and a missing "entityId" is
            // ignored silently. Example: "42.5" into a double field sets 42.5, but into a long
            // field Convert.ToInt64 throws FormatException and the field keeps its value.
            Type type = o.GetType();
            try
            {
                FieldInfo info = type.GetField(fieldName);
                if(info == null)
                {
                    if(fieldName == "entityId")
                        return;
                    
                    throw new ArgumentException("Unknown field ");
                }
                
                // For now, mostly everything is recorded as a double
                if(info.FieldType.FullName == "System.Double")
                {
                    info.SetValue(o, Convert.ToDouble(value));
                }
                else if(info.FieldType.FullName == "System.Int32")
                {
                    info.SetValue(o, Convert.ToInt32(value));
                }
                else if(info.FieldType.FullName == "System.Int64")
                {
                    info.SetValue(o, Convert.ToInt64(value));
                }
                else if(info.FieldType.FullName == "System.DateTime")
                {
                    info.SetValue(o, new DateTime(Convert.ToInt64(value)));
                }
                else if(info.FieldType.FullName == "System.Boolean")
                {
                    // Only the exact text "True", as Boolean.ToString writes it, sets true; "true"
                    // sets false.
                    info.SetValue(o, value == "True");
                }
                else
                {
                    // The raw string is assigned, so a field of any other non-string type makes
                    // SetValue throw, which is caught and logged.
                    info.SetValue(o, value);
                }                                
            }
            catch(Exception ex)
            {
                NTrace.error("ME040", "MET", "Failed setting field '" + type.Name + "." + fieldName + "', " + ex.Message);
            }
        }
        
        /// <summary>
        /// Returns the named public field's value, boxed, via reflection.
        /// </summary>
        public static object getField(object o, string fieldName)
        {
            Type type = o.GetType();
            FieldInfo info = type.GetField(fieldName);
            return info.GetValue(o);
        }

        // Called by serialization to build service ID
        public abstract string createServiceId();
    }    
}
