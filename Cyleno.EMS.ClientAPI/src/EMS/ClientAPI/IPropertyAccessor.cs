/*
 * Describes one property by Name and Type, with accessors that take the managed object as their
 * first argument.
 */
using System;

namespace Cyleno.EMS.ClientAPI
{
    public interface IPropertyAccessor
    {
        String Name { get; }

        Type Type { get; }

        object GetValue(Object managedObj);

        void GetValue(Object managedObj, Object value);
    }
}
