using System;
using System.IO;
using System.Xml;
using System.Collections;
using System.Reflection;

using ixtaNex.Utils;

namespace ixtaNex.Collections
{
	/// <summary>
	/// An XML container uses a given XML file ASSSIGN a container of 
	/// reflected public fields that get stored and loaded by name.
	/// </summary>
	public abstract class XmlContainer
	{
		/// <summary>
		/// Root element name. load stops at its end tag, and ToString writes it around the fields.
		/// </summary>
		private string _containerName;

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="containerName">The name of the root element.</param>
		public XmlContainer(string containerName)
		{
			_containerName = containerName;
		}

		/// <summary>
		/// Loads the XML located at the given path
		/// </summary>
		/// <param name="path">The path of the XML file</param>
		public void load(string path)
		{
			// Any failure is swallowed, including a missing file or a missing end tag. Fields
			// already parsed before the failure keep their new values; the rest keep their old
			// ones.
			try
			{
                XmlTextReader reader = new XmlTextReader(path);
                // With no resolver, the reader does not fetch external resources the document
                // refers to.
                reader.XmlResolver = null;
                load(reader);
                reader.Close();
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Loads the XML held in the given XML text reader
		/// </summary>
		/// <param name="reader">The target XML container</param>
		public void load(XmlTextReader reader)
		{
			// Returns at the container's end tag. If the stream ends before it, this throws, but
			// fields set by then stay set.
			while (reader.Read())
			{
				// look for field elements
				if (reader.MoveToContent() == XmlNodeType.Element && reader.Name == "field")
				{
					parseField(reader);

					// Found the end element, all done
				}
				else if(reader.NodeType == XmlNodeType.EndElement && reader.Name == _containerName)
				{
					return;
				}
			}
			throw new IOException("Invalid file, missing </"+_containerName+"> element");
		}

		/// <summary>
		/// Parses and sets values to this object's corresponding fileld
		/// </summary>
		/// <param name="reader"></param>
		private void parseField(XmlTextReader reader)
		{
			// The field name is read from the first attribute and the type from the second, so
			// attribute order must match what ToXmlString writes (name, then type). An unknown
			// name gives a null FieldInfo, and SetValue then throws into the catch below, so that
			// field is skipped.
			string id="";
			try
			{
				reader.MoveToFirstAttribute();
				id = reader.Value;
				reader.MoveToNextAttribute();
				string type = reader.Value;
				Type ourType = GetType();
				FieldInfo field = ourType.GetField(id);

				if (type == "System.Int32")
				{
					field.SetValue(this, int.Parse(reader.ReadString().Trim()));
				}
				else if (type == "System.Int64")
				{
					field.SetValue(this, long.Parse(reader.ReadString().Trim()));
				}
				else if (type == "System.String")
				{
					field.SetValue(this, reader.ReadString().Trim());
				}
				else if (type == "System.DateTime")
				{
					// Dates are stored as a tick count, matching the Ticks written by ToXmlString.
					field.SetValue(this, new DateTime(long.Parse(reader.ReadString().Trim())));
				}
                else if (type == "System.Boolean")
                {
                    // Anything other than "true", in any case, loads as false.
                    field.SetValue(this, (reader.ReadString().Trim().ToLower() == "true"));
                }
				else if (type == "System.Collections.Hashtable")
				{
					// One "key:value" per line, split at the first colon, so values may hold
					// colons but keys may not. A line without a colon makes Substring throw, and
					// the whole field keeps its prior value. An empty element gives one empty
					// line, so it also keeps its prior value.
					string val = reader.ReadString().Trim();
					string []lines = val.Split('\n');
					Hashtable h = new Hashtable();
					foreach (string line in lines)
					{
						string s = line.Trim();
						int k = s.IndexOf(":");
						string key = s.Substring(0, k);
						h[key] = s.Substring(k + 1).Trim();
					}
					field.SetValue(this, h);
				}
				else if (type == "System.Collections.ArrayList")
				{
					// An empty element loads as a list holding one empty string.
					string val = reader.ReadString().Trim();
					string[] lines = val.Split('\n');
                    ArrayList lst = new ArrayList();
					foreach (string line in lines)
					{
						lst.Add(line.Trim());
					}
					field.SetValue(this, lst);
				}
				else
				{
					throw new ArgumentException(_containerName+": Unknown type="+type);
				}
			}
			catch (Exception )
			{
			}
		}

		/// <summary>
		/// Separates collection entries; each entry is trimmed again on load.
		/// </summary>
		private const string NL = "\r\n";
		/// <summary>
		/// XML encoding utility
		/// </summary>
		/// <param name="o"></param>
		/// <returns></returns>
		private static string encode(object o)
		{
			// "&" must be replaced first, or the entities added by the later replacements would be
			// escaped twice. A non-string argument makes the cast throw.
			string v = ((string)o).Replace("&", "&amp;");
			v = v.Replace("'", "&apos;");
			v = v.Replace("\"", "&quot;");
			v = v.Replace("<", "&lt;");
			v = v.Replace(">", "&gt;");
			return v;
		}
		
		/// <summary>
		/// Static, so saves from every container instance and type run one at a time.
		/// </summary>
		static Object _lock = new Object();
		/// <summary>
		/// Stores this object to the given file.
		/// </summary>
		/// <param name="pathname">The XML file</param>
		public void save(string pathname)
		{
            lock (_lock)
			{
                try
				{
                    StreamWriter writer = new StreamWriter(pathname);
                    writer.Write(ToString());
                    writer.Close();
                }
				catch (Exception e)
				{
					// Every failure surfaces as IOException with the container name prefixed; the
					// original exception type is lost.
					throw new IOException(_containerName+": "+e.Message);
				}
			}
		}

		/// <summary>
		/// Generates XsString for this viewsource
		/// </summary>
		/// <param name="field"></param>
		/// <returns></returns>
		private string ToXmlString(FieldInfo field)
		{
            string row = "  <field name='{0}' type='{1}' >{2}</field>\r\n";
            string row2 = "  <field name='{0}' type='{1}' >\r\n";

			// Null is written as an empty value; for collections, "" fails the type test below and
			// an empty collection is written.
			object o = field.GetValue(this);
			if (o == null)
				o = "";
			
			string t = field.FieldType.FullName;
			if (t == "System.Int32" || t == "System.Int64")
			{
                return string.Format(row, field.Name, t, o.ToString());
			}
			else if (t == "System.String")
			{
                return string.Format(row, field.Name, t, encode(o));
			}
            else if (t == "System.DateTime")
            {
                // The readable date is only a comment; load ignores it and reads the ticks.
                string row3 = "  <!-- {0} formatted: {1} -->\r\n";
                return string.Format(row3, field.Name, ((DateTime)o).ToString()) +
                    string.Format(row, field.Name, t, ((DateTime)o).Ticks);
            }
            else if (t == "System.Boolean")
            {
                return string.Format( row, field.Name, t, o.ToString());
            }

			else if (t == "System.Collections.Hashtable")
			{
				string whole = string.Format(row2, field.Name, t);
				if (!(o is Hashtable)) o = new Hashtable();
				foreach (string key in ((Hashtable)o).Keys)
				{
					whole +=  "    "+key+":"+encode((string)((Hashtable)o)[key])+NL;
				}
				whole += "  </field>\r\n";
				return whole;
			}
			else if (t == "System.Collections.ArrayList")
			{
				string whole = string.Format(row2, field.Name, t);
				if (!(o is ArrayList)) o = new ArrayList();
				foreach (string val in (ArrayList)o)
				{
					whole += "    "+encode(val)+NL;
				}
				whole += "  </field>\r\n";
				return whole;
			}
			throw new ArgumentException(_containerName+": Unsupported type, "+t);
		}
		
		/// <summary>
		/// Generates Xml for this viewsource
		/// </summary>
		/// <returns></returns>
		public override string ToString()
		{
			string xml = "<?xml version='1.0' encoding='utf-8'?>\r\n";
            xml += "<" + _containerName + " date='" + DateTimeUtil.Now().ToString() + "' >\r\n";
			// Only public fields are written. One field of an unsupported type makes ToString
			// throw, so the whole save fails.
			FieldInfo []fields = GetType().GetFields();
			for (int i=0; i<fields.Length; i++)
			{
				xml += ToXmlString(fields[i]);
			}
			xml +=  "</"+_containerName+">";
			return xml;
		}
	}
}
