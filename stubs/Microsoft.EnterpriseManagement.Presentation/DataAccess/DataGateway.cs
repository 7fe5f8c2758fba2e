// Stand-in for the console's data-access service and its gateway: a command's address
// "<assembly>!<provider class>/<command>" selects a [DataProvider] class of that assembly and its
// [DataCommand] method; the provider is built up by Unity (with the connection manager and a
// command context holding the command's model and session ticket), the method is called with the
// command's parameters bound by name, through the provider's execution strategy, on a pool
// thread, and the command completes on the caller's synchronization context.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using Microsoft.EnterpriseManagement.Presentation.Security;
using Unity;

namespace Microsoft.EnterpriseManagement.Presentation.DataAccess
{
    public class DataGateway : IDataGateway
    {
        readonly IUnityContainer _container;
        readonly string _connectionSessionTicket;

        /// <summary>A gateway to the management server of that name.</summary>
        public DataGateway(string managementServerName)
            : this(new UnityContainer().RegisterInstance<IOMConnectionManager>(new OMConnectionManager()), managementServerName)
        {
        }

        public DataGateway(IUnityContainer container, string connectionSessionTicket)
        {
            _container = container;
            _connectionSessionTicket = connectionSessionTicket;
        }

        public void ExecuteAsync<T>(AsyncDataCommand<T> command)
        {
            Run(command);
        }

        public void ExecuteScalarAsync<T>(AsyncDataCommandScalar<T> command)
        {
            Run(command);
        }

        public void ExecuteNonQueryAsync(AsyncDataCommand command)
        {
            Run(command);
        }

        void Run(DataCommand command)
        {
            var context = SynchronizationContext.Current;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                object result = null;
                Exception error = null;
                try
                {
                    result = Execute(command);
                }
                catch (Exception ex)
                {
                    error = ex;
                }
                if (context != null)
                    context.Post(__ => command.Complete(result, error), null);
                else
                    command.Complete(result, error);
            });
        }

        /// <summary>Runs the command here and now and returns the provider's result.</summary>
        public object Execute(DataCommand command)
        {
            var address = command.CommandName.Split('!', '/');
            if (address.Length != 3)
                throw new ArgumentException("Invalid command address " + command.CommandName + ".");
            var providerType = Assembly.Load(address[0]).GetTypes()
                .FirstOrDefault(t => t.Name == address[1] && t.IsDefined(typeof(DataProviderAttribute), false))
                ?? throw new InvalidOperationException("No data provider " + address[1] + " in " + address[0] + ".");
            var method = providerType.GetMethods().FirstOrDefault(m => m.Name == address[2] && m.IsDefined(typeof(DataCommandAttribute), false))
                ?? throw new InvalidOperationException("The data provider " + address[1] + " has no command " + address[2] + ".");

            var dataContext = new DataCommandContext(command.DataModel ?? new ObservableDataModel());
            dataContext.ConnectionSessionTickets["Default"] = command.ConnectionSessionTicket ?? _connectionSessionTicket;
            var container = _container.CreateChildContainer();
            container.RegisterInstance<IDataCommandContext>(dataContext);
            var provider = container.Resolve(providerType);

            var arguments = method.GetParameters().Select(p => Bind(p, command.Parameters)).ToArray();
            var attribute = (DataProviderAttribute)providerType.GetCustomAttributes(typeof(DataProviderAttribute), false)[0];
            Func<object> call = () =>
            {
                try
                {
                    return method.Invoke(provider, arguments);
                }
                catch (TargetInvocationException ex)
                {
                    throw ex.InnerException;
                }
            };
            if (attribute.ExecutionStrategyType == null)
                return call();
            var strategy = Activator.CreateInstance(attribute.ExecutionStrategyType, attribute.ExecutionStrategyParameters ?? new object[0]);
            try
            {
                return attribute.ExecutionStrategyType.GetMethod("Execute").Invoke(strategy, new object[] { call });
            }
            catch (TargetInvocationException ex)
            {
                throw ex.InnerException;
            }
        }

        static object Bind(ParameterInfo parameter, IDictionary<string, object> parameters)
        {
            object value;
            if (!parameters.TryGetValue(parameter.Name, out value))
            {
                if (parameter.HasDefaultValue)
                    return parameter.DefaultValue;
                value = null;
            }
            return ConvertTo(value, parameter.ParameterType);
        }

        static object ConvertTo(object value, Type type)
        {
            if (value == null)
                return type.IsValueType && Nullable.GetUnderlyingType(type) == null ? Activator.CreateInstance(type) : null;
            if (type.IsInstanceOfType(value))
                return value;
            var target = Nullable.GetUnderlyingType(type) ?? type;
            var elementType = type.IsArray ? type.GetElementType()
                : type.IsGenericType && type.GetGenericArguments().Length == 1 && !(value is string) ? type.GetGenericArguments()[0] : null;
            if (elementType != null && value is IEnumerable)
            {
                var items = ((IEnumerable)value).Cast<object>().Select(v => ConvertTo(v, elementType)).ToList();
                var array = Array.CreateInstance(elementType, items.Count);
                for (int i = 0; i < items.Count; i++)
                    array.SetValue(items[i], i);
                return type.IsAssignableFrom(array.GetType()) ? array : Activator.CreateInstance(typeof(List<>).MakeGenericType(elementType), array);
            }
            if (target == typeof(Guid))
                return Guid.Parse(value.ToString());
            if (target == typeof(TimeSpan))
                return value is string ? TimeSpan.Parse((string)value, CultureInfo.InvariantCulture) : TimeSpan.FromTicks(Convert.ToInt64(value, CultureInfo.InvariantCulture));
            if (target.IsEnum)
                return Enum.Parse(target, value.ToString());
            return Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
        }

        sealed class DataCommandContext : IDataCommandContext
        {
            public DataCommandContext(IDataModel dataModel)
            {
                DataModel = dataModel;
                ConnectionSessionTickets = new ConnectionSessionTicketCollection();
            }

            public IDataModel DataModel { get; private set; }
            public ConnectionSessionTicketCollection ConnectionSessionTickets { get; private set; }
        }
    }
}
