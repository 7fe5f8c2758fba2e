using System;
using System.Collections.Generic;
using System.Security.Principal;

using Cyleno.EMS.ClientAPI;
using Cyleno.Psves.Helpers;

namespace Cyleno.Psves
{
    /// <summary>
    /// This class holds variables like cashe that could be accessable across pipeline objects.
    /// Conside following situation: there are two cmdlet at pipeline 
    /// Get-MonitoringCollector|Add-MonitoringGroup
    /// each cmdlet has own processing context. This context allows cmdlets to have access
    /// to cashed objects like Monitoring collectors.
    /// each pipeline context also has link to commands connection object MonitoringCollectorsSession.
    /// There is possibilty that more than one sessions are used - this a usual 
    /// situation when cmdlet works with spcific cyleno server and uses -Server parameter.
    /// </summary>
    public sealed class PipelineExecutionContext
    {
        #region Системные методы
        /// <summary>
        /// A local connection reuses the parent's connection object, so it also shares the parent's
        /// cache. Any other connection gets its own cache.
        /// </summary>
        internal static PipelineExecutionContext ChainPipelineProcessingContext(
            PsvesBaseCmdlet ownerCmdlet,
            VesConnection connection,
            PipelineExecutionContext parentContext,
            IDebugAssistant log)
        {
            PipelineExecutionContext context = null;

            if (connection.Scope == ConnectionScope.Local)
            {
                log.WriteDebug("Use connection from parent context. " + parentContext.OwnerCmdlet.GetType().Name);

                // В данный момент выбираем контекст по последней комманде
                context = new PipelineExecutionContext(ownerCmdlet, parentContext._conn, parentContext, parentContext);
            }

            context = Expr.FuncIfNull<PipelineExecutionContext>(
                context,
                () => new PipelineExecutionContext(ownerCmdlet, connection, parentContext, parentContext));

            return context;
        }

        /// <summary>
        /// Opens a new session to the same computer and port, with the same identity when there is
        /// one. The result is a root context with no parent.
        /// </summary>
        internal static PipelineExecutionContext Clone(PipelineExecutionContext clonedContext, PsvesBaseCmdlet owner)
        {
            VemClientSession originSession = clonedContext._conn.ClApiRawConnection;

            VemClientSession clapiShellObject = null;

            if (originSession.Identity != null)
            {
                clapiShellObject = new VemClientSession(originSession.ComputerName, originSession.Port, (WindowsIdentity)originSession.Identity);
            }
            else
            {
                clapiShellObject = new VemClientSession(originSession.ComputerName, originSession.Port);
            }

            clapiShellObject.Connect();

            PipelineExecutionContext context =
                new PipelineExecutionContext(
                    owner,
                    new VesConnection(clapiShellObject, ConnectionScope.Local));
            return context;
        }

        internal static PipelineExecutionContext GetLastInChain(PipelineExecutionContext context)
        {
            while (context.ChildContext != null)
            {
                context = context.ChildContext;
            }
            return context;
        }
        #endregion Системные методы

        #region Методы объекта
        internal PipelineExecutionContext(
            PsvesBaseCmdlet cmdlet,
            VesConnection conn)
        {
            if (cmdlet == null)
            {
                throw new ArgumentNullException("cmdlet");
            }
            if (conn == null)
            {
                throw new ArgumentNullException("conn");
            }

            this._ownerCmdlet = cmdlet;
            this._conn = conn;
            this._clApiIntf = new ClApiInterfaceImpl(this, cmdlet.DebugLog);
        }

        /// <summary>
        /// Links a child into the chain. The cache is shared only when the connection is the same
        /// object as the one in parentContextCashe. Writing _child replaces any earlier child of
        /// the parent.
        /// </summary>
        private PipelineExecutionContext(
            PsvesBaseCmdlet cmdlet,
            VesConnection conn,
            PipelineExecutionContext parentContext,
            PipelineExecutionContext parentContextCashe
            )
                : this(cmdlet, conn)
        {
            if (parentContext == null)
            {
                throw new ArgumentNullException("parentContext");
            }
            this._parent = parentContext;

            if (Object.ReferenceEquals(parentContextCashe._conn, conn))
            {
                this._cashe = parentContextCashe._cashe;
            }

            // Установить ссылку в родительском элементе
            parentContext._child = this;

            // Init is called here as well, so the constructor itself connects and checks the
            // connection. Any failure terminates the pipeline.
            Init();
        }

        internal IClApiInterface ClApiInterface
        {
            get
            {
                this.CheckContextInitialised();
                return this._clApiIntf;
            }
        }

        internal PsvesBaseCmdlet OwnerCmdlet
        {
            get
            {
                return this._ownerCmdlet;
            }
        }

        /// <summary>
        /// This method always returns links to cache that was created by root processing context.
        /// </summary>
        internal Dictionary<string, object> GetCashe()
        {
            return this._cashe;
        }

        public PipelineExecutionContext ChildContext
        {
            get
            {
                return this._child;
            }
        }

        /// <summary>
        /// Ссылка на родительский процессинговый контекст.
        /// </summary>
        public PipelineExecutionContext ParentContext
        {
            get
            {
                return this._parent;
            }
            set
            {
                this._parent = value;
            }
        }

        internal VemClientSession ClApiConnection
        {
            get
            {
                if (this._conn == null)
                {
                    return null;
                }
                return this._conn.ClApiRawConnection;
            }
        }

        /// <summary>
        /// Очистить кэш. Не применять!
        /// </summary>
        internal void ClearCashe()
        {
            this._cashe.Clear();
        }

        /// <summary>
        /// Connects, then requires the Open state, then creates a cache only if none was inherited.
        /// ThrowTerminatingError stops the pipeline, so _initialised stays false on failure.
        /// </summary>
        internal PipelineExecutionContext Init()
        {
            try
            {
                // ensure good initialization
                this._conn.ClApiRawConnection.Connect();
            }
            catch (ClientVerificationFailedException ex)
            {
                this._ownerCmdlet.ThrowTerminatingError(PsvesErrors.ClientVerificationFailed(ex));
            }

            EnsureConnectionOperational(this._conn);

            this._cashe = Expr.FuncIfNull<Dictionary<string, object>>(
                this._cashe,
                () => new Dictionary<string, object>());

            this._initialised = true;

            return this;
        }
        /// <summary>
        /// The cache is kept, so a child that still holds a reference to it keeps its data.
        /// </summary>
        internal void Release()
        {
            if (this._conn != null)
            {
                this._ownerCmdlet.DebugLog.WriteDebug("Dispose connection");
                VesConnection.Release(this._conn);
            }

            this._conn = null;
            this._ownerCmdlet = null;
        }
        #endregion Методы объекта

        #region защищенные методы
        /// <summary>
        /// Ensures that context was initialised
        /// </summary>
        private void CheckContextInitialised()
        {
            this._ownerCmdlet.DebugLog.Assert(this._initialised, "Attempt to try use not initialised pipeline excecution context", true);
        }

        private VesConnection EnsureConnectionOperational(VesConnection conn)
        {
            SessionState state = conn.ClApiRawConnection.State;
            // Expired and Terminated give a separate expired error. Any state other than Open is
            // reported as not operational.
            if ((state == SessionState.Expired) || (state == SessionState.Terminated))
            {
                this._ownerCmdlet.ThrowTerminatingError(PsvesErrors.ConnectionIsExpired(conn));
            }
            else if (state != SessionState.Open)
            {
                this._ownerCmdlet.ThrowTerminatingError(PsvesErrors.ConnectionIsNotOperational(conn));
            }
            return conn;
        }
        #endregion защищенные методы

        #region закрытые поля

        private Dictionary<string, object> _cashe;

        /// <summary>
        /// Ссылка на текущее подключение
        /// </summary>
        private VesConnection _conn;

        private PsvesBaseCmdlet _ownerCmdlet;

        /// <summary>
        /// <b>Ссылка на родительский контекст обработки. Не применять!</b>
        /// </summary>
        private PipelineExecutionContext _parent;

        /// <summary>
        /// <b>Ссылка на контекст обработки дочернего элемента обработки. Не применять!</b>
        /// </summary>
        private PipelineExecutionContext _child;

        /// <summary>
        /// Ссылка на глобальный объект CLAPI
        /// </summary>
        private ClApiInterfaceImpl _clApiIntf;


        /// <summary>
        /// Статус контекста. Инициализирован или нет.
        /// </summary>
        private bool _initialised;

        #endregion закрытые поля

    }
}
