/*
 * Stored setting with a current value, a default value, the value's runtime type, a description, a
 * validation regex, and a flag for whether the default is in use.
 */
using System;
using Cyleno.EMS.Core.Data.Repository;

namespace Cyleno.EMS.Core.Data.Model
{
    public interface IEMSetting : IDataEntity, INamedSetting
    {
        object Value { get; }
        object DefaultValue { get; }

        System.Type ValueType { get; }
        string Description { get; }
        string ValidateRegex { get; }

        /// <summary>Attribute to get default value.</summary>
        bool IsDefaultValue { get; }
    }
}
