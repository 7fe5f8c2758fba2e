/*
 * A named configuration setting: Name is the key, Value is the only writable member, and
 * DefaultValue, Description, ValidateRegex and Type come with it as read-only data.
 */
using Cyleno.EMS.ClientAPI;
using System;

namespace Cyleno.EMS.ClientAPI {
    [DataContractClass("RALVOVEL_RalvovelSetting")]
    public interface ManagerConfigurationDataContract : IContract
    {
        [Id("Name")]
        string Name { get; }

        [Property("Value")]
        Object Value { get; set; }

        [Property("DefaultValue")]
        Object DefaultValue { get; }

        [Property("Description")]
        string Description { get; }

        [Property("ValidateRegex")]
        string ValidateRegex { get; }

        [Property("Type")]
        Type Type { get; }
    }
}
