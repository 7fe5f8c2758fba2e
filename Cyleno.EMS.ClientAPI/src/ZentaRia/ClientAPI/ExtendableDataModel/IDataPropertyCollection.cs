using System;
using System.Collections.Generic;

namespace Cyleno.ZentaRia.ClientAPI.ExtendableDataModel
{
    /// <summary>
    /// Property definitions looked up or replaced by name, with Create taking a name and a Type.
    /// </summary>
    public interface IDataPropertyCollection : IEnumerable<IDataProperty>
    {
        IDataProperty this[string name] { get; set; }

        IDataProperty Create(string name, Type type);
    }
}
