/*
 * Attribute placed on an interface to record, in ImplType, the type implementing it; at most one
 * per interface.
 */
using System;

namespace Cyleno.Visualization.Library.DataProviders.Automation
{
    [AttributeUsage(AttributeTargets.Interface, AllowMultiple = false)]
    public sealed class DataProviderImpl : Attribute
    {
        public DataProviderImpl(Type type)
        {
            this.ImplType = type;
        }
        public Type ImplType { get; private set; }
    }
}
