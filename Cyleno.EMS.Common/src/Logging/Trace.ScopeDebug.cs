/*
 * Collects message fragments and posts them as one NTrace message, through Post or when the scope
 * is disposed, so a using block emits its text once at the end.
 */
namespace Cyleno.EMS.Common.Logging
{
    using System;
    using System.Collections.Generic;

    using Cyleno.EMS.Common.Utils;

    public class NTraceScope : IDisposable
    {
        public static NTraceScope Create(int severity, string codeModule)
        {
            return new NTraceScope(severity, codeModule);
        }

        public static NTraceScope Create(int severity, string codeModule, string message)
        {
            var trace = new NTraceScope(severity, codeModule);
            trace.AppendLine(message);
            return trace;
        }

        private readonly List<string> Messages = new List<string>();
        private readonly int Severity;
        private readonly string CodeModule;

        private NTraceScope(int severity, string codeModule)
        {
            Severity = severity;
            CodeModule = codeModule;
        }

        public void Append(string msg)
        {
            Messages.Add(msg);
        }

        public void AppendLine(string msg)
        {
            // Adds a newline after the fragment; Append stores it as given.
            Messages.Add(msg + Environment.NewLine);
        }

        public void Post()
        {
            // Messages are not cleared, so each Post sends every fragment appended so far.
            NTrace.post(Severity, CodeModule, StringExt.SaveConcat(Messages.ToArray()));
        }

        public void Dispose()
        {
            Post();
        }
    }
}
