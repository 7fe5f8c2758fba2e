/*
 * Integer-valued setting with Enabled and Overriden flags, tied to an object through its settable
 * SettingsLevel and Object_ID.
 */
using Cyleno.EMS.Core.Data.Model;
using Cyleno.EMS.Core.Data.Repository;

namespace Cyleno.EMS.Core.Data.Model
{
    public interface ICollectionSetting : IDataEntity, INamedSetting
    {
        int Value { get; }
        bool Enabled { get; }
        bool Overriden { get; }
        SettingsLevel Level { get; set; }
        int Object_ID { get; set; }
    }
}
