using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;

namespace Cyleno.ZentaRia.VMware.CollectorManagement.Modules
{
	/// <summary>
	/// The monitoring-pack module that hosts a unit: its trace and its event log.
	/// </summary>
	public interface IModule
	{
		LoggingContext LoggingContext { get; }

		void LogEvent(string message, LogScriptEventSeverity severity);
	}

	/// <summary>
	/// The trace of a module: lines go to the ETW provider of the collector management modules.
	/// </summary>
	public sealed class LoggingContext
	{
		private readonly IModule m_module;

		public LoggingContext(IModule module)
		{
			m_module = module;
		}

		public void WriteLine(string format, params object[] args)
		{
			var message = args == null || args.Length == 0 ? format : String.Format(format, args);
			try
			{
				WriteEvent(message);
			}
			catch (TypeLoadException)
			{
				// Mono has no ETW event provider: there the line goes to the trace listeners.
				Trace.WriteLine(message, m_module.GetType().Name);
			}
		}

		/// <summary>
		/// Lines of a scope are collected and written as one event of the module on Flush.
		/// </summary>
		public LoggingScope CreateScope()
		{
			return new LoggingScope(m_module);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private static void WriteEvent(string message)
		{
			ETWTrace.GetEventTraceProvider().WriteMessageEvent(message);
		}
	}

	public sealed class LoggingScope
	{
		private readonly IModule m_module;
		private readonly StringBuilder m_lines = new StringBuilder();

		internal LoggingScope(IModule module)
		{
			m_module = module;
		}

		public void AppendLine(string message)
		{
			lock (m_lines)
				m_lines.AppendLine(message);
		}

		public void AppendLine(string format, params object[] args)
		{
			AppendLine(String.Format(format, args));
		}

		public void Flush()
		{
			string text;
			lock (m_lines)
			{
				text = m_lines.ToString().TrimEnd();
				m_lines.Clear();
			}
			if (text.Length > 0)
				m_module.LogEvent(text, LogScriptEventSeverity.Information);
		}
	}
}
