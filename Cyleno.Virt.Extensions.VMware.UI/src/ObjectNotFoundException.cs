/*
 * Serializable exception raised when a lookup by name finds nothing. It records the type and name
 * that were looked up and builds its message from the type's full name and the name.
 */
using System;
using Cyleno.Visualization.Library.Common.Extensions;

namespace Cyleno.Virt.Extensions.VMware.UI
{
    [Serializable]
    public sealed class ObjectNotFoundException
        : VLibException
    {
        public readonly Type ObjectType;
        public readonly string Name;

        public ObjectNotFoundException(Type objectType, string name, Exception innerException = null)
            : base($"An object of class {objectType.FullName} with name {name} was not found.", innerException)
        {
            ObjectType = objectType;
            Name = name;
        }
    }
}
