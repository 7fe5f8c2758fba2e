using System;
using Cyleno.EMS.Core.Data.Model;
using Cyleno.EMS.Core.Data.Repository;

namespace Cyleno.EMS.Core.Data.Model
{
    public interface ICollectorSetting : IDataEntity, INamedSetting
    {
        /// <summary>
        /// Boxed value; ValueType gives its runtime type for conversion.
        /// </summary>
        object Value { get; }
        /// <summary>
        /// Set when the value was written explicitly for this scope instead of being inherited.
        /// </summary>
        bool Overriden { get; set; }
        object DefaultValue { get; }
        /// <summary>Determines if setting override requires service restart.</summary>
        bool RequireRestart { get; }
        /// <summary>
        /// Type used to convert and validate entered values.
        /// </summary>
        System.Type ValueType { get; }
        string Description { get; }
        /// <summary>Getter and Setter for override level.</summary>
        SettingsLevel Level { get; set; }
        /// <summary>Attribute to get default value.</summary>
        bool IsDefaultValue { get; }
        /// <summary> id of monitoring group or collector observed</summary>
        int Object_ID { get; set; }
        /// <summary>String used for entered value validation (Regular Expression).</summary>
        string ValidateRegex { get; }
    }
}
