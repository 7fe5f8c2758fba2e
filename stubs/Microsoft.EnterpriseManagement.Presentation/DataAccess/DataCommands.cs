// Stand-in for the console's data commands: a command names a provider command by its address
// ("<assembly>!<provider class>/<command>") and carries named parameters; the data gateway runs
// it and raises CommandCompleted with the result or the error.
using System;
using System.Collections.Generic;

namespace Microsoft.EnterpriseManagement.Presentation.DataAccess
{
    public abstract class DataCommand
    {
        protected DataCommand(string commandName, string connectionSessionTicket, IDataModel dataModel)
        {
            CommandName = commandName;
            ConnectionSessionTicket = connectionSessionTicket;
            DataModel = dataModel;
            Parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        }

        public string CommandName { get; private set; }
        public string ConnectionSessionTicket { get; private set; }

        /// <summary>The model the results are built in; null: a new one per run.</summary>
        public IDataModel DataModel { get; private set; }

        public IDictionary<string, object> Parameters { get; private set; }

        internal abstract void Complete(object result, Exception error);
    }

    public class AsyncDataCommand : DataCommand
    {
        public AsyncDataCommand(string commandName) : base(commandName, null, null)
        {
        }

        public event EventHandler<AsyncDataCommandCompletedEventArgs> CommandCompleted;

        internal override void Complete(object result, Exception error)
        {
            CommandCompleted?.Invoke(this, new AsyncDataCommandCompletedEventArgs(error));
        }
    }

    public class AsyncDataCommand<T> : DataCommand
    {
        protected AsyncDataCommand() : this(null)
        {
        }

        public AsyncDataCommand(string commandName) : this(commandName, null, null)
        {
        }

        public AsyncDataCommand(string commandName, string connectionSessionTicket, IDataModel dataModel)
            : base(commandName, connectionSessionTicket, dataModel)
        {
        }

        public event EventHandler<AsyncDataCommandCompletedEventArgs<IEnumerable<T>>> CommandCompleted;

        internal override void Complete(object result, Exception error)
        {
            var items = result as IEnumerable<T>;
            if (items == null && result is System.Collections.IEnumerable)
                items = System.Linq.Enumerable.Cast<T>((System.Collections.IEnumerable)result);
            CommandCompleted?.Invoke(this, new AsyncDataCommandCompletedEventArgs<IEnumerable<T>>(items, error));
        }
    }

    public class AsyncDataCommandScalar<T> : DataCommand
    {
        protected AsyncDataCommandScalar() : this(null)
        {
        }

        public AsyncDataCommandScalar(string commandName) : this(commandName, null, null)
        {
        }

        public AsyncDataCommandScalar(string commandName, string connectionSessionTicket, IDataModel dataModel)
            : base(commandName, connectionSessionTicket, dataModel)
        {
        }

        public event EventHandler<AsyncDataCommandCompletedEventArgs<T>> CommandCompleted;

        internal override void Complete(object result, Exception error)
        {
            CommandCompleted?.Invoke(this, new AsyncDataCommandCompletedEventArgs<T>(result is T ? (T)result : default(T), error));
        }
    }

    public class AsyncDataCommandCompletedEventArgs : EventArgs
    {
        public AsyncDataCommandCompletedEventArgs(Exception error)
        {
            Error = error;
        }

        public Exception Error { get; private set; }
    }

    public class AsyncDataCommandCompletedEventArgs<T> : AsyncDataCommandCompletedEventArgs
    {
        public AsyncDataCommandCompletedEventArgs(T result, Exception error) : base(error)
        {
            Result = result;
        }

        public T Result { get; private set; }
    }

    public interface IDataGateway
    {
        void ExecuteAsync<T>(AsyncDataCommand<T> command);
        void ExecuteScalarAsync<T>(AsyncDataCommandScalar<T> command);
        void ExecuteNonQueryAsync(AsyncDataCommand command);
    }

    /// <summary>What a provider command runs with: the model its results go into and the session tickets.</summary>
    public interface IDataCommandContext
    {
        IDataModel DataModel { get; }
        ConnectionSessionTicketCollection ConnectionSessionTickets { get; }
    }

    /// <summary>Session tickets by name; a ticket here names the management server of the session.</summary>
    public class ConnectionSessionTicketCollection : Dictionary<string, string>
    {
        public string Default
        {
            get { return this["Default"]; }
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DataProviderAttribute : Attribute
    {
        /// <summary>A type with a constructor taking ExecutionStrategyParameters and a method Execute(Func&lt;object&gt;).</summary>
        public Type ExecutionStrategyType { get; set; }
        public object[] ExecutionStrategyParameters { get; set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class DataCommandAttribute : Attribute
    {
    }
}
