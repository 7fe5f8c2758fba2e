using System;
using System.Collections.Generic;
using System.Reflection;

namespace Cyleno.EMS.ClientAPI
{
    /// <summary>
    /// Marker of every data contract: the contract interfaces and the classes that implement them.
    /// </summary>
    public interface IContract
    {
    }

    /// <summary>
    /// Base of the contract proxies: holds the management data the contract members read and write,
    /// and the object that carries contract method calls (the client session on the client side).
    /// </summary>
    public abstract class DataContract
    {
        private ManagementClass m_data;

        private object m_methodContext;

        public ManagementClass GetManagementDataInstance()
        {
            return m_data;
        }

        public void SetManagementDataInstance(ManagementClass data)
        {
            m_data = data;
        }

        protected void InitProxy(ManagementClass data, object methodContext)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }
            m_data = data;
            m_methodContext = methodContext;
        }

        protected T ReadProperty<T>(string name)
        {
            return m_data.Get<T>(name);
        }

        protected void WriteProperty(string name, object value)
        {
            m_data[name] = value;
        }

        /// <summary>
        /// A contract method runs on the server instance behind the data; arguments go by the
        /// contract method's parameter names.
        /// </summary>
        protected object InvokeContractMethod(string methodName, object[] args)
        {
            IClientSession session = m_methodContext as IClientSession;
            if (session == null)
            {
                throw new NotSupportedException(methodName);
            }
            ParameterInfo[] parameters = m_data.Contract.GetMethod(methodName).GetParameters();
            Dictionary<string, object> arguments = new Dictionary<string, object>(parameters.Length);
            for (int i = 0; i < parameters.Length; i++)
            {
                arguments.Add(parameters[i].Name, args[i]);
            }
            return session.InvokeInstanceMethod(m_data, methodName, arguments);
        }
    }

    /// <summary>
    /// Filter record over a server object that provides contract T: values are read by contract
    /// property name through the object's binding attributes.
    /// </summary>
    public class GenericRecord<T> : IRecord where T : class, IContract
    {
        private readonly ManagedObjInspector<T> m_inspector = new ManagedObjInspector<T>();

        public object ManagedObject
        {
            get { return m_inspector.ManagementObject; }
            set { m_inspector.ManagementObject = value; }
        }

        public virtual object GetValue(string name)
        {
            return m_inspector.GetContractPropety(name);
        }
    }

    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public class PropertyAttribute : Attribute
    {
        public PropertyAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    /// <summary>
    /// Marks the key property of a contract.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public sealed class IdAttribute : PropertyAttribute
    {
        public IdAttribute(string name)
            : base(name)
        {
        }
    }

    /// <summary>
    /// Marks a contract method that runs on the server instance; Name defaults to the method name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public sealed class MethodAttribute : Attribute
    {
        public string Name { get; set; }
    }

    /// <summary>
    /// Marks a server class whose instances provide the given contract.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
    public sealed class DataContractProviderAttribute : Attribute
    {
        public DataContractProviderAttribute(Type contract)
        {
            Contract = contract;
        }

        public Type Contract { get; private set; }
    }

    /// <summary>
    /// Binds a server property to the contract property of that name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public sealed class DataContractPropertyBindingAttribute : Attribute
    {
        public DataContractPropertyBindingAttribute(string contractField)
        {
            ContractField = contractField;
        }

        public string ContractField { get; private set; }
    }

    /// <summary>
    /// Binds a server method to the contract method of that name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
    public sealed class DataContractMethodBindingAttribute : Attribute
    {
        public DataContractMethodBindingAttribute(string contractMethod)
        {
            ContractMethod = contractMethod;
        }

        public string ContractMethod { get; private set; }
    }
}

namespace Cyleno.EMS.ClientAPI.Database
{
}

namespace Cyleno.EMS.ClientAPI.TransactionEx
{
}
