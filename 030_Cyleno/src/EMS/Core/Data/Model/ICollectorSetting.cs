using System;
using Cyleno.EMS.Core.Data.Repository;

namespace Cyleno.EMS.Core.Data.Model
{
    /// <summary>
    /// A single collector setting together with the level and object it applies to.
    /// </summary>
    public interface ICollectorSetting : Repository.IDataEntity, INamedSetting, ICloneable
    {
        #region Scope Levels
        /// <summary>
        /// Set when the value was written explicitly for this scope instead of being inherited.
        /// </summary>
        bool Overriden { 
            get;
            set;
        }

        bool RequireRestart { 
            get;
        }

        int Object_ID { 
            get;
        }
        #endregion
        SettingsLevel Level { 
            get;
            set;
        }

        /// <summary>
        /// True when the current value equals the configured default.
        /// </summary>
        bool IsDefaultValue { 
            get;
        }
    }
}
