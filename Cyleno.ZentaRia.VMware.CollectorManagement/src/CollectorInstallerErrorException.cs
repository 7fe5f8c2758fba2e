/*
 * Builds the exception thrown when the collector installer helper exits with a non-zero code,
 * keeping that code and up to two detail texts. The constructor adds the joined error-stream lines
 * first and then a trimmed copy of the installer log, skipping either when it is null or comes out
 * empty. Message puts these details under the base message, and GetLogFileContent does the
 * trimming in two passes over the log lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.EnterpriseManagement.Common;

namespace Cyleno.ZentaRia.VMware.CollectorManagement
{
	[Serializable]
	public class CollectorInstallerErrorException : ZentaRiaException
	{
		public readonly int ExitCode;
		public List<string> Errors;

		private const string LogginStarted = "=== Logging started:";
		private const string LogginStopped = "=== Logging stopped:";
		/// <summary>
		/// The limit is checked before a line is counted, so one line that starts below it is still
		/// kept; with a two-character newline, a running size of 28990 plus a 100-character line
		/// gives 29092.
		/// </summary>
		private const int LogEntryMaxLength = 29000;

		/// <summary>
		/// Construct the exception from human readable error report
		/// </summary>
		/// <param name="exitCode">Execution ExitCode/ErrorCode</param>
		/// <param name="errorStream">Console ErrorStream</param>
		/// <param name="logFileContent">Log file content, intended to ne correctly splitted and shrinked - because of the OpsMgr has only 32K for the message which one is able to publish as Workflow Error/Alert</param>
		public CollectorInstallerErrorException(int exitCode, string [] errorStream, string [] logFileContent):
			base(Resources.InstallerExeNotZeroCode, null)
		{
			this.ExitCode = exitCode;
			this.Errors = new List<string>(2);
			string errContent;

			if (errorStream != null)
			{
				if (!String.IsNullOrEmpty(errContent = String.Join(Environment.NewLine, errorStream)))
				{
					this.Errors.Add(errContent);
				}
			}

			if (logFileContent != null)
			{
				if (!String.IsNullOrEmpty(errContent = GetLogFileContent(logFileContent)))
				{
					this.Errors.Add(errContent);
				}
			}
		}

		public override string Message
		{
			get
			{
				var errCount = this.Errors.Count;
				// The exit code follows the base message in brackets, for example "(5)", and a
				// "Details:" header is added only when at least one detail exists.
				var sb = new StringBuilder(base.Message + "(" + ExitCode.ToString() + ")");
				if (errCount > 0)
					sb.AppendLine().AppendLine("Details:");

				// Entries are numbered "1. " and "2. " only when both the error stream and the log
				// are present; a single entry is printed without a number.
				var indexError = errCount > 1;
				for (int i = 0; i < errCount; i++)
				{
					if(indexError) sb.Append(i + 1).Append('.').Append(' ');
					sb.Append(Errors[i]).AppendLine();
				}
				return sb.ToString();
			}
		}

		/// <summary>
		/// Works on the caller's array in place: the first pass sets dropped lines to null and sums
		/// the kept lengths, and the second pass joins only the entries that are still non-null.
		/// </summary>
		private static string GetLogFileContent(string[] logFileContent)
		{
			var nl = Environment.NewLine;
			var nlSize = nl.Length;
			//cut the content		
			var newCntSize = 0;
			for (int i = 0; i < logFileContent.Length; i++)
			{
				if (logFileContent[i] != null)
				{
					// Once the running size reaches the limit, every later line is dropped; empty
					// lines and the two logging banner lines are dropped wherever they appear.
					if (newCntSize >= LogEntryMaxLength || logFileContent[i].Length == 0 ||
						logFileContent[i].StartsWith(LogginStarted) || logFileContent[i].StartsWith(LogginStopped))
						logFileContent[i] = null;
					else
						newCntSize += logFileContent[i].Length + nlSize;
				}
			}

            var sb = (StringBuilder)null;
            if(newCntSize != 0)
            {
                // The sum adds a newline after every kept line, but newlines only go between
                // lines, so one newline length is subtracted from the capacity.
                sb = new StringBuilder(newCntSize - nlSize);
                for (int i = 0; i < logFileContent.Length; i++)
                {
                    if (logFileContent[i] == null) continue;
                    if (sb.Length > 0) sb.Append(nl);
                    sb.Append(logFileContent[i]);
                }                
            }
            // When no line was kept, this returns an empty string and the constructor adds no log
            // entry.
            return sb == null ? String.Empty : sb.ToString();
		}
	}
}
