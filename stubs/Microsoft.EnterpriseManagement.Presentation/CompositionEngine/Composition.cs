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
