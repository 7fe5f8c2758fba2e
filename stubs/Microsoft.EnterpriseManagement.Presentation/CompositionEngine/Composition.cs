// Stand-in for the console's dashboard composition engine contracts that components implement or
// carry: the engine sets a component's bound inputs, then calls Notify, and reads its outputs when
// it raises PropertyChanged.
using System;

namespace Microsoft.EnterpriseManagement.CompositionEngine
{
    public interface INotifyInitialized
    {
        void Notify();
    }

    /// <summary>The engine builds such a component up through Unity before it binds it.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ComponentBuildUpRequiredAttribute : Attribute
    {
    }
}

namespace Microsoft.EnterpriseManagement.CompositionEngine
{
    /// <summary>The values the engine holds for a part of a dashboard, by key, inside those of its parent.</summary>
    public class DataContext : System.Collections.Generic.Dictionary<string, object>
    {
        public DataContext ParentDataContext { get; set; }
    }

    /// <summary>The engine's type system, injected into components that build data types.</summary>
    public interface ITypeSystem
    {
    }

    /// <summary>The composition engine itself, injected into components that compose others.</summary>
    public interface ICompositionEngine
    {
    }
}
