using System;
using System.Security;
using System.Xml;
using System.Xml.Linq;
using Microsoft.EnterpriseManagement.HealthService;

namespace Cyleno.ZentaRia.VMware.CollectorManagement.Modules
{
	/// <summary>
	/// Base of the collector management modules: reads the module configuration and is the host
	/// module of the units, with its trace and its events, which go to the agent's script API.
	/// </summary>
	public abstract class CollectorManagementModule<T> : ModuleBase<T>, IModule where T : DataItemBase
	{
		private const int ScriptEventId = 1;

		protected readonly ModuleHost<T> Host;
		private readonly XElement m_configuration;
		private readonly LoggingContext m_loggingContext;

		protected CollectorManagementModule(ModuleHost<T> moduleHost, XmlReader config)
			: base(moduleHost)
		{
			if (moduleHost == null)
				throw new ArgumentNullException("moduleHost");
			if (config == null)
				throw new ArgumentNullException("config");

			Host = moduleHost;
			try
			{
				m_configuration = XElement.Load(config);
			}
			catch (XmlException exc)
			{
				throw new ModuleException("Error parsing module configuration", exc);
			}
			m_loggingContext = new LoggingContext(this);
		}

		public LoggingContext LoggingContext
		{
			get { return m_loggingContext; }
		}

		/// <summary>
		/// The event is traced too.
		/// </summary>
		public void LogEvent(string message, LogScriptEventSeverity severity)
		{
			LoggingContext.WriteLine(severity + ": " + message);
			using (var momApi = NewMomApi())
				momApi.LogScriptEvent(GetType().Name, ScriptEventId, severity, message);
		}

		/// <summary>
		/// The value of a configuration element; null for an element that is left out.
		/// </summary>
		protected string GetConfigValue(string name)
		{
			return (string)m_configuration.Element(name);
		}

		protected TValue GetConfigValue<TValue>(string name, Func<string, TValue> parse)
		{
			try
			{
				return parse(GetConfigValue(name));
			}
			catch (Exception exc) when (exc is FormatException || exc is OverflowException || exc is ArgumentNullException)
			{
				throw new ModuleException("Error parsing module configuration: " + name, exc);
			}
		}

		protected static SecureString ToSecureString(string text)
		{
			if (text == null)
				return null;
			var result = new SecureString();
			foreach (var c in text)
				result.AppendChar(c);
			result.MakeReadOnly();
			return result;
		}

		private static MomApiWrapper NewMomApi()
		{
			try
			{
				return new MomApiWrapper();
			}
			catch (NotImplementedException)
			{
				// Mono has no COM, so no script API is registered: the event is dropped.
				return new MomApiWrapper(null);
			}
		}
	}
}
