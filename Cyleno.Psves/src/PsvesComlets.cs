/*
 * Defines the base cmdlet layers. PsvesBaseCmdlet serves as its own error handler and debug
 * assistant, and its Dispose runs FinaliseProcessing. VeShellCmdlet picks up a shell client
 * session from a session variable. CommonConnectionParametersCmdlet seals the PowerShell lifecycle
 * methods: BeginProcessing creates or chains a PipelineExecutionContext, then the derived hooks
 * run, and finalisation releases the context and any session variable this cmdlet created.
 */
using System;
using System.Management.Automation;
using System.Runtime.CompilerServices;

using Cyleno.EMS.ClientAPI;
using Cyleno.Psves.Helpers;

namespace Cyleno.Psves
{
    public abstract class PsvesBaseCmdlet : PSCmdlet, IPsvesErrorHandler, IDebugAssistant, IDisposable
    {
        /// <summary>
        /// Callers get the cmdlet itself, whose HandleError either throws a terminating error or
        /// writes a non-terminating one.
        /// </summary>
        internal IPsvesErrorHandler ErrorHandler { get { return this; } }

        void IPsvesErrorHandler.HandleError(ErrorRecord error, bool terminating)
        {
            if (terminating)
            {
                ThrowTerminatingError(error);
            }
            else
            {
                this.WriteError(error);
            }
        }

        internal IDebugAssistant DebugLog { get { return this; } }

        /// <summary>
        /// This is left empty, so no WriteDebug call in these classes produces output, including
        /// the exception text logged by Dispose.
        /// </summary>
        void IDebugAssistant.WriteDebug(string text)
        {
        }

        /// <summary>
        /// NoInlining keeps this method as its own stack frame, so the frame depth passed to
        /// GetCallingMethodContext stays the same.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void IDebugAssistant.Assert(bool condition, string message, bool stackTrace)
        {
            // A failed condition is written only as a non-terminating error record, so the caller
            // continues after the call.
            if (!condition)
            {
                // When a calling context is found, the message gets the calling method's full name
                // and, if stackTrace is set, the stack trace, each on a new line.
                MethodCallContext context = DebugUtils.GetCallingMethodContext(1, stackTrace);
                if (context != null)
                {
                    string separator = Environment.NewLine;
                    message += separator + ". Method name: " + context.GetMethodFullName();
                    if (stackTrace)
                    {
                        message += separator + "StackTrace: " + context.GetStackTrace();
                    }
                }

                this.WriteError(
                    new DebugErrorRecord(
                        message,
                        "DebugAssertFailed",
                        ErrorCategory.InvalidOperation,
                        context != null ? context.GetMethodFullName() : null));
            }
        }

        /// <summary>
        /// Wraps the message in a PsvesAssertFailedException so that the record carries an
        /// exception, with the method name as its target object.
        /// </summary>
        private sealed class DebugErrorRecord : ErrorRecord
        {
            internal DebugErrorRecord(string message, string errId, ErrorCategory cat, string methodName)
                : base(new PsvesAssertFailedException(message), errId, cat, methodName) { }
        }
        /// <summary>
        /// With no arguments the message is written unchanged, so braces in it are not read as
        /// format items. Otherwise it is formatted; for example, ("Connecting to {0}:{1}", "srv",
        /// 1) writes "Connecting to srv:1".
        /// </summary>
        protected void WriteVerbose(string msg, params object[] args)
        {
            if ((args == null) || (args.Length == 0))
            {
                base.WriteVerbose(msg);
            }
            else
            {
                base.WriteVerbose(string.Format(msg, args));
            }
        }

        /// <summary>
        /// Commom actions that should be executed on pipeline terminate
        /// </summary>
        protected virtual void FinaliseProcessing() { }

        /// <summary>
        /// Any exception from FinaliseProcessing is caught and passed to WriteDebug, so Dispose
        /// itself does not throw.
        /// </summary>
        public void Dispose()
        {
            try
            {
                this.FinaliseProcessing();
            }
            catch (Exception e)
            {
                DebugLog.WriteDebug(e.ToString());
            }
        }
    }

    public abstract class VeShellCmdlet : PsvesBaseCmdlet
    {
        protected VesConnection ShellConnectionSession { get; private set; }

        public bool VEShallClientModeEnabled { get; private set; }

        protected override void BeginProcessing()
        {
            this.LocateVEShallClientMode();
        }

        protected override void EndProcessing()
        {
            this.ShellConnectionSession = null;
        }

        protected override void StopProcessing()
        {
            this.ShellConnectionSession = null;
            base.StopProcessing();
        }

        private void LocateVEShallClientMode()
        {
            // If the variable is present, shell client mode is switched on; the assert checks that
            // its value is a VEShellClientSession.
            PSVariable tmpPSvar = SessionState.PSVariable.Get("__@VEShellClientConnectionSession");
            this.VEShallClientModeEnabled = false;
            if (tmpPSvar != null)
            {
                VEShellClientSession session = tmpPSvar.Value as VEShellClientSession;
                DebugLog.Assert(
                    tmpPSvar.Value is VEShellClientSession,
                    String.Format(
                        "${0} variable is not an instance of {1} class.",
                        "__@VEShellClientConnectionSession",
                        typeof(VEShellClientSession).FullName),
                    true);

                // The session is checked to be open, with this cmdlet as the error handler, before
                // its connection is adopted.
                session.EvaluateConnectionIsOpened(this.ErrorHandler, DebugLog);
                this.ShellConnectionSession = session.Connection;
                this.VEShallClientModeEnabled = true;
            }
            else
            {
                this.ShellConnectionSession = null;
            }
        }
    }

    public abstract class CommonConnectionParametersCmdlet : VeShellCmdlet, IDynamicParameters
    {
        public static class ParamSet
        {
            public const string DefaultLocalhostServer = "LocalhostServerParamSet";
            public const string CustomConection = "CustomServerNameParamSet";
        }

        /// <summary>
        /// This instance is returned as the dynamic parameter object, so PowerShell binds
        /// connection parameters into it, and GetVesConection reads them later.
        /// </summary>
        CommonConnectionParameters m_commonConnectionParameters = new CommonConnectionParameters();

        /// <summary>
        /// Set only when this cmdlet created the root context, so only that cmdlet removes the
        /// session variable during finalisation.
        /// </summary>
        PsvesPipelineContextVar m_psvesPipelineVar;
        PipelineExecutionContext m_executionContext;

        public CommonConnectionParametersCmdlet() { }

        /// <summary>
        /// Connection parameters are offered only for internal invocations or to the first command
        /// of a pipeline. Later commands get null and take their connection from GetVesConection
        /// and the context chain.
        /// </summary>
        object IDynamicParameters.GetDynamicParameters()
        {
            if (this.MyInvocation.CommandOrigin == CommandOrigin.Internal)
                return GetCommonConnectionParameters();
            else if (this.MyInvocation.PipelinePosition == 1)
                return GetCommonConnectionParameters();
            return null;
        }


        /// <summary> Get processing context </summary>
        protected internal PipelineExecutionContext ExecutionContext { get { return m_executionContext; } }

        protected virtual CommonConnectionParameters GetCommonConnectionParameters()
        {
            return this.m_commonConnectionParameters;
        }


        #region Common events

        protected virtual void BeginProcess() { }
        protected virtual void Process() { }
        protected virtual void EndProcess() { }
        protected virtual void StopProcess() { }
        protected virtual void Finalisation() { }

        #endregion

        #region Implementation of cmdlet processing methods

        protected sealed override void BeginProcessing()
        {
            DebugLog.WriteDebug("Begin BeginProcessing");

            // The base call must run first: it sets shell client mode and its connection, which
            // GetPipelineExecutionContext reads through GetVesConection.
            base.BeginProcessing();
            m_executionContext = GetPipelineExecutionContext();

            BeginProcess();
            DebugLog.WriteDebug("End BeginProcessing");
        }

        protected sealed override void ProcessRecord()
        {
            DebugLog.WriteDebug("Begin ProcessRecord");
            Process();
            DebugLog.WriteDebug("End ProcessRecord");
        }

        protected sealed override void EndProcessing()
        {
            DebugLog.WriteDebug("Begin EndProcessing");
            EndProcess();
            base.EndProcessing();
            DebugLog.WriteDebug("End EndProcessing");
        }

        protected sealed override void StopProcessing()
        {
            StopProcess();
            base.StopProcessing();

        }

        /// <summary>
        /// Runs from Dispose; the finally block releases the state even when Finalisation throws.
        /// </summary>
        protected sealed override void FinaliseProcessing()
        {
            try
            {
                this.Finalisation();
            }
            finally
            {
                // Disposing the variable removes the shared context from session state, so the
                // next psves cmdlet starts a new root context.
                Expr.FuncIfNotNull<PsvesPipelineContextVar>(
                    m_psvesPipelineVar,
                    disp => disp.Dispose());

                DebugLog.WriteDebug("Begin FinaliseProcessing");
                DebugLog.WriteDebug("Release context");
                m_executionContext.Release();
                DebugLog.WriteDebug("Release Done");
                DebugLog.WriteDebug("End FinaliseProcessing");
            }
        }
        #endregion


        PipelineExecutionContext GetPipelineExecutionContext()
        {
            PipelineExecutionContext processingContext = null;
            // The session variable marks an active chain. It is absent for the first psves cmdlet
            // and stays present for later ones until its creator finalises.
            PsvesPipelineContextVar psvesPipelineVar = PsvesPipelineContextVar.Get(SessionState);
            if (psvesPipelineVar == null)
            {
                DebugLog.WriteDebug("Create new processing context");
                // Init connects, checks that the session is open, and creates an empty cache
                // before the context is stored.
                processingContext = new PipelineExecutionContext(
                    this,
                    GetVesConection()).Init();
                DebugLog.WriteDebug("Create processing context done");

                // Save created context in singleton variable
                m_psvesPipelineVar = new PsvesPipelineContextVar(processingContext, SessionState);

                PsvesPipelineContextVar.Set(SessionState, m_psvesPipelineVar);
            }
            else
            {
                // There is environment where currently excecuting psves cmdlet should wait for data response
                // of previously executed psves cmdlet. To accomplish this we build chain of next -> prev cmdlet contexts. 
                // each new context is append to previous
                DebugLog.WriteDebug("Chain processing context");
                // New contexts are appended after the last one, so each cmdlet links to the
                // previous cmdlet's context.
                processingContext = PipelineExecutionContext.GetLastInChain(psvesPipelineVar.ProcessingContext);
                DebugLog.WriteDebug(
                    string.Format("Chain {0} <-> {1}",
                    processingContext.OwnerCmdlet.GetType().Name,
                    this.GetType().Name));

                // For a Local-scope connection, the new context reuses the previous context's
                // connection and so shares its cache. Otherwise it uses this cmdlet's connection
                // and shares the cache only if it is the same object.
                processingContext = PipelineExecutionContext.ChainPipelineProcessingContext(
                    this,
                    GetVesConection(),
                    processingContext,
                    DebugLog);
                DebugLog.WriteDebug("New context was created");
            }
            return processingContext;
        }

        /// <summary>
        /// The order of preference is the shell client connection, then explicitly given connection
        /// parameters, then a Local-scope connection to localhost.
        /// </summary>
        protected virtual VesConnection GetVesConection()
        {
            VesConnection conn = null;

            // Cyleno shell client
            if (VEShallClientModeEnabled == true)
            {
                conn = ShellConnectionSession;
            }
            // Remote connection
            else if (m_commonConnectionParameters.ConnectionSpecified)
            {
                conn = m_commonConnectionParameters.GetVesConnection();
            }
            // Default connection
            else
            {
                // In a chained context, Local scope makes ChainPipelineProcessingContext use the
                // parent's connection in place of this one.
                conn = new VesConnection("localhost", ConnectionScope.Local);
            }
            return conn;
        }
    }
}
