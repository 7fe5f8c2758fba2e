/*
 * Holds connection settings for one monitored host: address, type id, credentials, port, optional
 * proxy settings and a datastore collector value. Values come from the constructors or from an XML
 * file read by parseTargetFile, and ToXmlString writes the elements that reader accepts. Targets
 * can be cloned and sorted by hostname, then port, username and password.
 */
using System;
using System.Security;
using System.Xml;

using ixtaNex;

using LsCollectorFrame;

namespace ixtaNex.Collectors
{
    /// <summary>
	/// Represent a target (virtual infrastructure) that should be monitored.
	/// </summary>
	public class Target : System.ICloneable, System.IComparable
	{
		#region Fields
		/// <summary>
		/// Lowercased by the constructors that take it as an argument; the file reader keeps the
		/// case as written.
		/// </summary>
		public string hostname;
		/// <summary>
		/// Set to "VC:api2" by the constructors without a typeId; the file constructor leaves it
		/// null.
		/// </summary>
		public string typeId;
		
		public string username;
		public string password;
		
		public string port;

		public string proxyHostName;
		public string proxyPort;
		public string proxyUsername;
		public string proxyPassword;

		/// <summary>
		/// Neither read from nor written to the XML form.
		/// </summary>
		public string _datastoreCollector;

		public const string NL = "\r\n";
		#endregion Fields


		#region Constructor

		/// <summary>
		/// Constructor
		/// </summary>
		public Target(string hostname, string username, string password, string port, string datastoreCollector)
			: this(hostname, "VC:api2", username, password, port, datastoreCollector)
		{
		}


		public Target(string hostname, string typeId, string username, string password, string port, string datastoreCollector)
		{
			// A null hostname throws NullReferenceException here.
			this.hostname	= hostname.ToLower();
			this.typeId		= typeId;
			this.username	= username;
            this.password = password;
            this.port		= port;

			this._datastoreCollector = datastoreCollector;
		}

		public Target(string hostname, string username, string password, string port, string proxyHostName, string proxyPort, string proxyUsername, string proxyPassword, string datastoreCollector)
			: this(hostname, "VC:api2", username, password, port, proxyHostName, proxyPort, proxyUsername, proxyPassword, datastoreCollector)
		{
		}

		public Target(string hostname, string typeId, string username, string password, string port, string proxyHostName, string proxyPort, string proxyUsername, string proxyPassword, string datastoreCollector)
		{
			this.hostname	= hostname.ToLower();
			this.typeId		= typeId;
			this.username	= username;
            this.password = password;
            this.port		= port;

			this.proxyHostName	= proxyHostName;
			this.proxyPort		= proxyPort;
			this.proxyUsername	= proxyUsername;
			this.proxyPassword	= proxyPassword;

			this._datastoreCollector = datastoreCollector;
		}


		/// <summary>
		/// Only the elements known to parseStringElement are set, so typeId and _datastoreCollector
		/// stay null.
		/// </summary>
		public Target(string filename)
		{
			this.parseTargetFile(filename);
		}

		#endregion Constructor


		#region Clonable Support

		/// <summary>
		/// The copy keeps host, typeId, credentials, port, proxy settings and datastore
		/// collector.
		/// </summary>
		object System.ICloneable.Clone()
		{
			// hostname passes through ToLower again, so a name read from a file in mixed case
			// becomes lowercase in the copy.
			return new Target(this.hostname, this.typeId, this.username, this.password, this.port, this.proxyHostName, this.proxyPort, this.proxyUsername, this.proxyPassword, this._datastoreCollector);
		}

		#endregion ClonableSupport


		#region IComparable support

		/// <summary>
		/// Compares with culture-sensitive string ordering. obj must be a Target, else the cast
		/// throws, and a null field on this instance throws once it is reached.
		/// </summary>
		public int CompareTo(object obj)
		{
			Target other = (Target) obj;

			int result;

			if( (result = this.hostname.CompareTo(other.hostname)) != 0 )
				return result;

			if( (result = this.port.CompareTo(other.port)) != 0 )
				return result;

			if( (result = this.username.CompareTo(other.username)) != 0 )
				return result;

			return this.password.CompareTo(other.password);
		}

		#endregion IComparable support

		#region Utilities

		/// <summary>
		/// SecurityElement.Escape returns null for a null field, so that field comes out as an
		/// empty element that reads back as an empty string.
		/// </summary>
		public string ToXmlString()
		{
			// Values are written escaped and padded with spaces; parseStringElement trims the
			// padding when reading back. Passwords appear in clear text.
			return
				"<?xml version='1.0' encoding='utf-8'?>\r\n" +
				"<target>\r\n" +
                "    <hostname> " + SecurityElement.Escape(this.hostname) + " </hostname>\r\n" +
				"    <username> " + SecurityElement.Escape(this.username) + " </username>\r\n" +
				"    <password> " + SecurityElement.Escape(this.password) + " </password>\r\n" +
				"    <port> " + SecurityElement.Escape(this.port) +" </port>\r\n" +
				"    <proxyHostName> " + SecurityElement.Escape(this.proxyHostName) + " </proxyHostName>\r\n" +
				"    <proxyPort> " + SecurityElement.Escape(this.proxyPort) + " </proxyPort>\r\n" +
				"    <proxyUsername> " + SecurityElement.Escape(this.proxyUsername) + " </proxyUsername>\r\n" +
				"    <proxyPassword> " + SecurityElement.Escape(this.proxyPassword) + " </proxyPassword>\r\n" +
				"</target>\r\n";
		}


		public override string ToString()
		{
			// Both passwords are left out.
			return "Target: hostname='" + this.hostname + "', port='" + this.port + "', username='" + this.username + "', proxyHostName='" + this.proxyHostName + "', proxyPort='" + this.proxyPort + "', proxyUsername='" + this.proxyUsername + "'";
		}


		/// <summary>
		/// Reads every node and lets parseStringElement handle each run of elements; errors go to
		/// the console and are rethrown, so the constructor fails.
		/// </summary>
		private void parseTargetFile(string filename)
		{
			try
			{
				XmlTextReader reader = new XmlTextReader(filename);
				// With no resolver, external DTDs and entities are not fetched.
				reader.XmlResolver = null;

				while( reader.Read() )
					this.parseStringElement(reader);

				reader.Close();
			}
			catch( Exception e )
			{
				Console.WriteLine("Error reading XML file, " + e.ToString());
				throw e;
			}
		}

		private void parseStringElement(XmlTextReader reader)
		{
			try
			{
				// Runs while the reader is on an element other than <target>; names are compared
				// in lower case and unknown elements are read and dropped. Example: "<port> 443
				// </port>" sets port to "443".
				while( reader.NodeType == XmlNodeType.Element && reader.Name != "target" )
				{
					string name = reader.Name.ToLower();
					// ReadElementString already moves to the next node, so an element that
					// follows directly is handled by this loop.
					string value	= reader.ReadElementString().Trim();

					if( value.StartsWith("<![CDATA[") )
					{
						// Removes a literal CDATA wrapper, 9 leading and 3 trailing characters,
						// then trims again.
						value = value.Substring(9, value.Length-12).Trim();
					}
					if( name == "hostname" ) 
					{
						this.hostname = value;
					}
					else if( name == "username" )
					{
						this.username = value;
					}
					else if( name == "password" ) 
					{
						this.password = value;
					}
					else if( name == "port" )
					{
						this.port = value;
					}
					else if( name == "proxyhostname" )
					{
						this.proxyHostName = value;
					}
					else if( name == "proxyport" )
					{
						this.proxyPort = value;
					}
					else if( name == "proxyusername" )
					{
						this.proxyUsername = value;
					}
					else if( name == "proxypassword" )
					{
						this.proxyPassword = value;
					}
				}
			}
			catch( Exception e )
			{
				Console.WriteLine("parseStringElement: " + e.ToString());
				throw e;
			}
		}

		#endregion Utilities
	}
}
