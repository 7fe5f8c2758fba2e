/*
 * A setting tied to an Owner and a Level, yet keyed by Name alone through its Id attribute; only
 * Value and Overriden can be written, while DefaultValue, RequireRestart, ValidateRegex and the
 * rest are read-only. The key is declared third, so member order does not decide which member is
 * the key.
 */
using System;
using Cyleno.EMS.ClientAPI;

namespace Cyleno.EMS.ClientAPI
{
    [DataContractClass("RALVOVEL_ObjectSetting")]
    public interface ObjectSettingDataContract : IContract
    {       
        [Property("Owner")]
        string Owner { get; }

        [Property("Level")]
        string Level { get; }

        [Id("Name")]
        string Name { get; }

        [Property("Value")]
        object Value { get; set; }

        [Property("DefaultValue")]
        object DefaultValue { get; }

        [Property("Description")]
        string Description { get; }

        [Property("Overriden")]
        bool Overriden { get; set; }

        [Property("RequireRestart")]
        bool RequireRestart { get; }

        [Property("Type")]
        Type Type { get; }

        [Property("ValidateRegex")]
        string ValidateRegex { get; }
    }
}
