// Stand-in for the PowerShell engine (System.Management.Automation): the cmdlet bases and the
// session state that a binary module calls. A cmdlet's output, errors, warnings, progress and
// prompts go to the runner (Runspaces/Runner.cs), which does the host's and the pipeline's part.
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management.Automation.Runspaces;

namespace System.Management.Automation
{
    /// <summary>
    /// Cmdlet.StopProcessing is never called here, because the runner has no way to stop a
    /// pipeline.
    /// </summary>
    public abstract class Cmdlet
    {
        internal CommandProcessor Processor;

        public string ParameterSetName { get; internal set; }

        public InvocationInfo MyInvocation { get; internal set; }

        protected virtual void BeginProcessing() { }

        protected virtual void ProcessRecord() { }

        protected virtual void EndProcessing() { }

        protected virtual void StopProcessing() { }

        internal void DoBegin() { BeginProcessing(); }

        internal void DoProcess() { ProcessRecord(); }

        internal void DoEnd() { EndProcessing(); }

        public void WriteObject(object sendToPipeline)
        {
            Processor.Emit(sendToPipeline);
        }

        /// <summary>
        /// WriteObject with enumeration on enumerates an IDictionary here and sends on its entries
        /// one by one. PowerShell passes a hashtable or other dictionary on as a single object.
        /// </summary>
        public void WriteObject(object sendToPipeline, bool enumerateCollection)
        {
            if (enumerateCollection && sendToPipeline is IEnumerable && !(sendToPipeline is string))
            {
                foreach (object item in (IEnumerable)sendToPipeline)
                    Processor.Emit(item);
            }
            else
            {
                Processor.Emit(sendToPipeline);
            }
        }

        public void WriteError(ErrorRecord errorRecord)
        {
            Processor.Runner.WriteError(errorRecord);
        }

        /// <summary>
        /// The warning always goes straight to the host text. PowerShell writes warnings to the
        /// warning stream, where $WarningPreference and -WarningAction decide whether they are
        /// shown.
        /// </summary>
        public void WriteWarning(string text)
        {
            Processor.Runner.WriteHost("WARNING: " + text);
        }

        /// <summary>
        /// The text is shown only when this command got -Verbose. PowerShell also honors
        /// $VerbosePreference, which is not read here.
        /// </summary>
        public void WriteVerbose(string text)
        {
            if (Processor.Verbose)
                Processor.Runner.WriteHost("VERBOSE: " + text);
        }

        /// <summary>
        /// Only a line of status and percent is kept in Runner.Progress. No progress bar is drawn,
        /// and Activity, ActivityId and RecordType are ignored.
        /// </summary>
        public void WriteProgress(ProgressRecord progressRecord)
        {
            Processor.Runner.Progress.Add(progressRecord.StatusDescription + " " + progressRecord.PercentComplete + "%");
        }

        public bool ShouldContinue(string query, string caption)
        {
            return Processor.Runner.Confirm(caption + Environment.NewLine + query);
        }

        /// <summary>
        /// Does not return: the error ends the pipeline and goes to the error stream.
        /// </summary>
        public void ThrowTerminatingError(ErrorRecord errorRecord)
        {
            throw new TerminatingErrorException(errorRecord);
        }
    }

    public abstract class PSCmdlet : Cmdlet
    {
        public SessionState SessionState
        {
            get { return Processor.Runner.SessionState; }
        }

        public CommandInvocationIntrinsics InvokeCommand
        {
            get { return Processor.Runner.Engine.InvokeCommand; }
        }
    }

    public interface IDynamicParameters
    {
        /// <summary>
        /// An object whose [Parameter] properties the command also takes, or null.
        /// </summary>
        object GetDynamicParameters();
    }

    public enum CommandOrigin
    {
        Runspace,
        Internal
    }

    public sealed class InvocationInfo
    {
        internal InvocationInfo(string name, int pipelinePosition, CommandOrigin origin)
        {
            InvocationName = name;
            PipelinePosition = pipelinePosition;
            CommandOrigin = origin;
        }

        public string InvocationName { get; private set; }

        /// <summary>
        /// 1 for the first command of a pipeline.
        /// </summary>
        public int PipelinePosition { get; private set; }

        public CommandOrigin CommandOrigin { get; private set; }
    }

    public sealed class EngineIntrinsics
    {
        internal EngineIntrinsics(Runner runner)
        {
            InvokeCommand = new CommandInvocationIntrinsics(runner);
        }

        public CommandInvocationIntrinsics InvokeCommand { get; private set; }
    }

    public sealed class CommandInvocationIntrinsics
    {
        private readonly Runner m_runner;

        internal CommandInvocationIntrinsics(Runner runner)
        {
            m_runner = runner;
        }

        internal Runner Runner
        {
            get { return m_runner; }
        }

        /// <summary>
        /// Runs the script in the session; its commands are of internal origin.
        /// </summary>
        public Collection<PSObject> InvokeScript(string script)
        {
            var result = new Collection<PSObject>();
            foreach (object item in m_runner.Invoke(script, CommandOrigin.Internal))
                result.Add(new PSObject(item));
            return result;
        }
    }

    public sealed class SessionState
    {
        public SessionState()
        {
            PSVariable = new PSVariableIntrinsics();
        }

        public PSVariableIntrinsics PSVariable { get; private set; }
    }

    /// <summary>
    /// The session's variables; one scope, names ignore case.
    /// </summary>
    public sealed class PSVariableIntrinsics
    {
        private readonly Dictionary<string, PSVariable> m_variables = new Dictionary<string, PSVariable>(StringComparer.OrdinalIgnoreCase);

        internal PSVariableIntrinsics() { }

        public PSVariable Get(string name)
        {
            PSVariable variable;
            lock (m_variables)
                return m_variables.TryGetValue(name, out variable) ? variable : null;
        }

        public object GetValue(string name, object defaultValue)
        {
            PSVariable variable = Get(name);
            return variable == null ? defaultValue : variable.Value;
        }

        public void Set(string name, object value)
        {
            PSVariable variable = Get(name);
            if (variable != null)
                variable.Value = value;
            else
                Set(new PSVariable(name, value));
        }

        public void Set(PSVariable variable)
        {
            lock (m_variables)
                m_variables[variable.Name] = variable;
        }

        public void Remove(string name)
        {
            lock (m_variables)
                m_variables.Remove(name);
        }

        public void Remove(PSVariable variable)
        {
            Remove(variable.Name);
        }
    }

    public class PSVariable
    {
        public PSVariable(string name, object value)
            : this(name, value, ScopedItemOptions.None)
        {
        }

        public PSVariable(string name, object value, ScopedItemOptions options)
        {
            Name = name;
            Value = value;
            Options = options;
        }

        public string Name { get; private set; }

        public virtual object Value { get; set; }

        /// <summary>
        /// Options and Visibility are stored but never read here, so they restrict nothing as they
        /// would in PowerShell.
        /// </summary>
        public ScopedItemOptions Options { get; set; }

        public SessionStateEntryVisibility Visibility { get; set; }
    }

    [Flags]
    public enum ScopedItemOptions
    {
        None = 0,
        Private = 4
    }

    public enum SessionStateEntryVisibility
    {
        Public,
        Private
    }

    /// <summary>
    /// Thrown by ThrowTerminatingError; the runner catches it at the pipeline.
    /// </summary>
    internal sealed class TerminatingErrorException : Exception
    {
        internal TerminatingErrorException(ErrorRecord errorRecord)
            : base(errorRecord.Exception.Message, errorRecord.Exception)
        {
            ErrorRecord = errorRecord;
        }

        internal ErrorRecord ErrorRecord { get; private set; }
    }

    public class ParameterBindingException : Exception
    {
        public ParameterBindingException(string message, Exception innerException = null)
            : base(message, innerException)
        {
        }
    }
}
