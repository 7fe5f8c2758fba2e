/*
 * SOAP extension that optionally appends requests and responses to a log file under the working
 * directory, keeps the text of the last response and counts messages and bytes in Tally.
 * registerSoapExtension must run first; it adds the type to the current Web services configuration
 * through reflection on non-public members. For each message, ChainStream swaps in a memory
 * buffer: at AfterSerialize processRequest copies the buffered request to the real stream, and at
 * BeforeDeserialize processResponse reads the real response and refills the buffer for the
 * deserializer.
 */
using System;
using System.IO;
using System.Security.Permissions;
using System.Text.RegularExpressions;
using System.Threading;

using System.Reflection;

using System.Web.Services.Protocols;
using System.Web.Services.Configuration;

using ixtaNex.Utils;


namespace ixtaNex.Collectors
{
    /// <summary>
	/// SoapLoggerExtension to examine the WebService SOAP Messages.
	/// </summary>
	public class SoapLoggerExtension: SoapExtension
	{
		/// <summary>
		/// Text of the most recent response seen by any instance; it is written under lockResponse.
		/// </summary>
		private static string lastResponse	= null;
		private static object lockResponse	= new object();
		/// <summary>
		/// Static switch for file logging only; buffering, copying and counting happen regardless.
		/// </summary>
		private static bool logging			= false;

		/// <summary>
		/// Stream from the SOAP stack; ChainStream hands _memStream to the serializer and
		/// deserializer in its place.
		/// </summary>
		private Stream _dataStream;
		private Stream _memStream;
		private string _filename;

		/// <summary>
		/// Appended directly to the working directory, so that directory must end with a separator.
		/// </summary>
		const string SOAP_LOG = "Log\\SoapXML.log";

		/// <summary>
		/// Registers a <see cref="SoapExtension" /> in the configuration for the appdomain where the extension is running.
		/// </summary>
		public static void registerSoapExtension()
		{
			// Registers this class at priority 1 in the high priority group.
			registerSoapExtension(typeof(SoapLoggerExtension), 1, PriorityGroup.High);
		}

		public static void setLogging(bool newValue)
		{
			logging = newValue;
		}

		public static string getLastResponse()
		{
			// Returns "" before any response has been seen; LF line breaks come back as CRLF.
			if( lastResponse == null ) return "";

			return lastResponse.Replace("\n", "\r\n");
		}


		[ReflectionPermission(SecurityAction.Demand, Unrestricted=true)]
		public static void registerSoapExtension(Type type, int priority, PriorityGroup group)
		{
			// The type must derive from SoapExtension, and priority must be at least 1.
			if (type.IsSubclassOf(typeof(SoapExtension)) == false)
				throw new ArgumentException("Type must be derived from SoapException.", "type");
			if (priority < 1)
				throw new ArgumentOutOfRangeException("priority", priority, "Priority must be greater or equal to 1.");

			// Get the Web services configuration. If necessary, it is created.
			// Update Web services configuration by inserting the specified SoapExtension.

			WebServicesSection config = WebServicesSection.Current;
			// The collection is read-only at run time: clearing its non-public bReadOnly flag
			// allows Add, and ResetModified and SetReadOnly then restore that state. If these
			// members are absent, the reflection calls return null and the next line throws.
			FieldInfo fieldInfo = typeof(System.Configuration.ConfigurationElementCollection).GetField("bReadOnly",
				BindingFlags.NonPublic | BindingFlags.Instance);
    		
			fieldInfo.SetValue(config.SoapExtensionTypes, false);   
			config.SoapExtensionTypes.Add(new SoapExtensionTypeElement(type, priority, group));

			MethodInfo methodInfo = typeof(System.Configuration.ConfigurationElement).GetMethod("ResetModified",
				BindingFlags.NonPublic | BindingFlags.Instance);
			methodInfo.Invoke(config.SoapExtensionTypes, null);

			methodInfo = typeof(System.Configuration.ConfigurationElement).GetMethod("SetReadOnly",
				BindingFlags.NonPublic | BindingFlags.Instance);
			methodInfo.Invoke(config.SoapExtensionTypes, null);
		}

		/// <summary>
		/// The original stream is kept; the returned buffer receives the serialized request and
		/// later feeds the deserializer.
		/// </summary>
		public override Stream ChainStream(Stream stream)
		{
			_dataStream = stream;
			_memStream = new MemoryStream();

			return _memStream;
		}

		/// <summary>
		/// Both overloads give the log path, which Initialize stores per instance.
		/// </summary>
		public override object GetInitializer(LogicalMethodInfo methodInfo, SoapExtensionAttribute attribute)
		{
			string installedDirectory = Branding.getInstance().getWorkingDirectory();
			return installedDirectory + SOAP_LOG;
		}

		public override object GetInitializer(Type WebServiceType)
		{
			string installedDirectory = Branding.getInstance().getWorkingDirectory();
			return installedDirectory + SOAP_LOG;
		}

		public override void Initialize(object initializer)
		{
			_filename = (string) initializer;
		}

		public override void ProcessMessage(SoapMessage message)
		{
			// Only AfterSerialize and BeforeDeserialize do work; the other known stages pass
			// through and any other value throws.
			switch (message.Stage) 
			{ 
				case SoapMessageStage.BeforeSerialize:
					break;
				case SoapMessageStage.AfterSerialize: 
					this.processRequest(message);
					break;
				case SoapMessageStage.BeforeDeserialize: 
					this.processResponse(message);
					break;
				case SoapMessageStage.AfterDeserialize: 
					break;
				default:
					throw new Exception("invalid stage");
			} 
		}

		/// <summary>
		/// Runs when _memStream holds the whole serialized request. Logging with passwords masked
		/// is best effort: any error is ignored, and the request is forwarded anyway.
		/// </summary>
		public void processRequest(SoapMessage message)
		{
			if( logging )
			{
				try
				{
					StreamWriter outFile = new StreamWriter(this._filename, true);

					_memStream.Seek(0, SeekOrigin.Begin);
					
					string messageStage = (message is SoapServerMessage)? "SoapResponse": "SoapRequest";

					// A blank line separates each request block from the previous entry.
					if( !(message is SoapServerMessage) )
						outFile.WriteLine();
					outFile.WriteLine("[" + Thread.CurrentThread.ManagedThreadId + "] -----" + messageStage + " at " + DateTimeUtil.Now());

					TextReader reader = new StreamReader(_memStream);
					outFile.WriteLine(maskPasswords(reader.ReadToEnd()));

					outFile.Flush();
					outFile.Close();
				}
				catch( Exception )
				{
					//Do nothing
				}
			}

			// Rewound again because reading it for the log left it at the end.
			_memStream.Seek(0, SeekOrigin.Begin);
			
			// Copying to _dataStream is what sends the request, because the serializer wrote only
			// into the buffer.
			int reqBytes = copy(_memStream, _dataStream);

			Tally.addToCounter("SoapXML Requests", 1);
			Tally.addToCounter("SoapXML Request Bytes", reqBytes);
		}

		public void processResponse(SoapMessage message)
		{
			// The whole body runs under the lock, so lastResponse and the log entry belong to the
			// same message.
			lock( lockResponse )
			{
				TextReader reader = new StreamReader(_dataStream);
				lastResponse = reader.ReadToEnd();

				Tally.addToCounter("SoapXML Responses", 1);
				Tally.addToCounter("SoapXML Response Bytes", lastResponse.Length);

				// The writer is not closed, because closing it would close _memStream before
				// deserialization.
				TextWriter writer = new StreamWriter(_memStream);

				writer.WriteLine(lastResponse);
				writer.Flush();

				// Rewinds so the deserializer reads the response from the start.
				_memStream.Seek(0, SeekOrigin.Begin);

				if( logging )
				{
					try
					{
						StreamWriter outFile = new StreamWriter(this._filename, true);

						string messageStage = (message is SoapServerMessage)? "SoapRequest": "SoapResponse";

						outFile.WriteLine("[" + Thread.CurrentThread.ManagedThreadId + "] -----" + messageStage + " at " + DateTimeUtil.Now());
						outFile.WriteLine(lastResponse.Replace("\n", "\r\n"));

						outFile.Flush();
						outFile.Close();
					}
					catch( Exception )
					{
						//Do nothing
					}
				}
			}
		}

		/// <summary>
		/// Replaces the content of each &lt;password&gt; element, ignoring case; for example
		/// &lt;Password&gt;x&lt;/Password&gt; becomes &lt;Password&gt;****&lt;/Password&gt;.
		/// </summary>
		private static string maskPasswords(string xml)
		{
			if( xml == null ) return xml;

			return Regex.Replace(xml, "(<password[^>]*>)[^<]*(</password>)", "$1****$2", RegexOptions.IgnoreCase);
		}

		/// <summary>
		/// Returns the source length in bytes, taken before reading, not the count written, which
		/// includes the added line break. The writer is flushed but left open.
		/// </summary>
		private int copy(Stream from, Stream to)
		{
			TextReader reader = new StreamReader(from);
			TextWriter writer = new StreamWriter(to);
			int fromLength = (int) from.Length;

			writer.WriteLine(reader.ReadToEnd());
			writer.Flush();

			return fromLength;
		}
	}
}
