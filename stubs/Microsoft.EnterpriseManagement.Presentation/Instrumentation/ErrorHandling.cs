// Stand-in for the console's error handling service of dashboard components: it runs actions and
// reports their failures; this one writes what it is given to the trace and keeps it.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Microsoft.EnterpriseManagement.Instrumentation.ErrorHandling
{
    public enum ErrorCategory
    {
        Message,
        Error
    }

    public interface IRunResult
    {
        bool Failed { get; }
        Exception Exception { get; }
    }

    public interface IDisplayErrorService
    {
        void Handle(Exception exception);
        void Handle(Exception exception, string message, ErrorCategory category);

        /// <summary>Runs the action; its exception is reported and returned in the result.</summary>
        IRunResult Run(Action action);
    }

    /// <summary>Reports to the trace and keeps the errors reported.</summary>
    public class TraceErrorService : IDisplayErrorService
    {
        public readonly List<Exception> Errors = new List<Exception>();

        public void Handle(Exception exception)
        {
            Handle(exception, exception.Message, ErrorCategory.Error);
        }

        public void Handle(Exception exception, string message, ErrorCategory category)
        {
            lock (Errors)
                Errors.Add(exception);
            Trace.WriteLine(category + ": " + message + Environment.NewLine + exception, "Dashboard");
        }

        public IRunResult Run(Action action)
        {
            try
            {
                action();
                return new RunResult(null);
            }
            catch (Exception ex)
            {
                Handle(ex);
                return new RunResult(ex);
            }
        }

        sealed class RunResult : IRunResult
        {
            public RunResult(Exception exception)
            {
                Exception = exception;
            }

            public bool Failed
            {
                get { return Exception != null; }
            }

            public Exception Exception { get; private set; }
        }
    }

    /// <summary>A failure of a dashboard component.</summary>
    [Serializable]
    public class CompositionException : Exception
    {
        public CompositionException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>A failure of a dashboard, under an identifying header.</summary>
    [Serializable]
    public class DashboardException : Exception
    {
        public DashboardException(string header, Exception innerException) : base(header, innerException)
        {
        }
    }
}
