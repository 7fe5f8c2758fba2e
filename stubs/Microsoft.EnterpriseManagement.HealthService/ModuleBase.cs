// Stand-in for the Operations Manager agent's managed module SDK: the base classes of a module and
// of its host, the module attributes and the module exceptions. The agent (HealthService) creates a
// module with its host, its configuration XML and its saved state, calls Start, takes the data
// items that it posts and keeps the state it saves, and calls Shutdown. MonitoringHost does that
// part here.
using System;

namespace Microsoft.EnterpriseManagement.HealthService
{
    public enum ModuleType
    {
        DataSource,
        Probe,
        WriteAction
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class MonitoringModuleAttribute : Attribute
    {
        public MonitoringModuleAttribute(ModuleType moduleType)
        {
            ModuleType = moduleType;
        }

        public ModuleType ModuleType { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ModuleOutputAttribute : Attribute
    {
        public ModuleOutputAttribute(bool hasOutput)
        {
            HasOutput = hasOutput;
        }

        public bool HasOutput { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class MonitoringDataTypeAttribute : Attribute
    {
    }

    public class ModuleException : Exception
    {
        public ModuleException(string message) : base(message)
        {
        }

        public ModuleException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    public class MalformedDataItemException : Exception
    {
        public MalformedDataItemException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>A module: created with its host, started once, shut down once.</summary>
    public abstract class ModuleBase<TOutputDataType> where TOutputDataType : DataItemBase
    {
        protected ModuleBase(ModuleHost<TOutputDataType> moduleHost)
        {
        }

        public abstract void Start();

        public abstract void Shutdown();
    }

    /// <summary>What a module calls on the agent: post an output data item, save its state.</summary>
    public abstract class ModuleHost<TOutputDataType> where TOutputDataType : DataItemBase
    {
        public abstract void PostOutputDataItem(TOutputDataType dataItem);

        public abstract void SaveState(byte[] state);
    }
}
