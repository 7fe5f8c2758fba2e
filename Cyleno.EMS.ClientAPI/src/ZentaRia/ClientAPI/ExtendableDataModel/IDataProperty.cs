/*
 * A property described by its Name and its CLR Type.
 */
using System;

namespace Cyleno.ZentaRia.ClientAPI.ExtendableDataModel
{
    public interface IDataProperty
    {
        string Name { get; }

        Type Type { get; }
    }
}
