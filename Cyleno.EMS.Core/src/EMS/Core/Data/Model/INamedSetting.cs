/*
 * Setting identified by its Name that can be copied through ICloneable.
 */
using Cyleno.EMS.Core.Data.Model;
using Cyleno.EMS.Core.Data.Repository;

namespace Cyleno.EMS.Core.Data.Model
{
    public interface INamedSetting : System.ICloneable
    {
        string Name { get; }
    }
}
