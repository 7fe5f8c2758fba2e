/*
 * Holds the per-level set of named collection switches and turns them into a counters filter. The
 * constructor copies a level's defaults into the inherited _settings dictionary through DeepClone,
 * so each instance changes only its own CollectionSetting objects. Only the EnterpriseManager
 * level has defaults, and every other level starts empty. Set edits an existing entry in place and
 * rejects unknown names. GetCountersFilterSpec reads the current Enabled flags to build a
 * FilterSpec bitmask.
 */
using System;
using System.Collections.Generic;
using Cyleno.Vcp.VimDatacollection;

namespace Cyleno.EMS.Core.Data.Model
{
	public class CollectionSettings : Settings<ICollectionSetting>
	{
		/// <summary>
		/// Fifteen defaults, each built with value 1, enabled and not overridden through the
		/// two-argument constructor.
		/// </summary>
		private static CollectionSetting[] _emSettings =
		{
			new CollectionSetting("HostCluster", 1),
			new CollectionSetting("ResourcePool", 1),
			new CollectionSetting("SensorStats", 1),
			new CollectionSetting("HardwareStatus", 1),
			new CollectionSetting("HostProperties", 1),
			new CollectionSetting("HostStatus", 1),
			new CollectionSetting("HostCPUStats", 1),
			new CollectionSetting("HostDiskStats", 1),
			new CollectionSetting("HostNetStats", 1),
			new CollectionSetting("DatastoreStats", 1),
			new CollectionSetting("VirtualMachineProperties", 1),
			new CollectionSetting("VirtualMachineStats", 1),
			new CollectionSetting("VirtualMachineDiskProperties", 1),
			new CollectionSetting("VirtualMachineDiskStats", 1),
			new CollectionSetting("VirtualMachineNetStats", 1),
		};

		private static Dictionary<string, ICollectionSetting> _defaultSettings = null;

		public CollectionSettings(SettingsLevel level)
		{
			// DeepClone copies each entry through Setting.Clone, so later Set calls change these
			// copies and not the entries of the defaults dictionary.
			_settings = GetDefaultSettings(level).DeepClone();
		}

		/// <summary>
		/// This base-class override ignores the instance's level and returns the cached
		/// EnterpriseManager defaults, built once on first read.
		/// </summary>
		protected override Dictionary<string, ICollectionSetting> GetDefaultSettings()
		{
			return DefaultSettings;
		}

		private static Dictionary<string, ICollectionSetting> DefaultSettings
		{
			get
			{
				if (_defaultSettings == null)
				{
					_defaultSettings = new Dictionary<string, ICollectionSetting>();
					AddToDictionary(_defaultSettings, _emSettings);
				}
				return _defaultSettings;
			}
		}

		private Dictionary<string, ICollectionSetting> GetDefaultSettings(SettingsLevel level)
		{
			Dictionary<string, ICollectionSetting> res = new Dictionary<string, ICollectionSetting>();
			// Only EnterpriseManager gets entries, so any other level gets an empty dictionary.
			switch (level)
			{
				case SettingsLevel.EnterpriseManager:
					AddToDictionary(res, _emSettings);
					break;
			}
			return res;
		}

#region Set
		/// <summary>
		/// A mutable setting carrying a value, an enabled flag and an overridden flag. Equals and
		/// Copy do not use Level or Object_ID, so a copy gets their default values.
		/// </summary>
		private class CollectionSetting : Setting, ICollectionSetting
		{
			private bool _enabled;
			private bool _overriden;
			private int _value;
			private SettingsLevel _level;
			private int _object_ID;

			public CollectionSetting(string name, int value, bool enabled, bool overriden)
			{
				Name = name;
				_value = value;
				_enabled = enabled;
				_overriden = overriden;
			}

			public CollectionSetting(string name, int value, bool enabled) :
				this(name, value, enabled, false)
			{
			}

			public CollectionSetting(string name, int value) :
				this(name, value, true, false)
			{
			}

			/// <summary>
			/// Compares Name, Value, Enabled and Overriden. Setting.GetHashCode uses only Name,
			/// which stays consistent because equal settings share a name.
			/// </summary>
			public bool Equals(CollectionSetting setting)
			{
				return Name.Equals(setting.Name) && Value.Equals(setting.Value) && Enabled.Equals(setting.Enabled) &&
					Overriden.Equals(setting.Overriden);
			}

			public override bool Equals(Setting setting)
			{
				return Equals((CollectionSetting)setting);
			}

			public override Setting Copy()
			{
				return new CollectionSetting(Name, Value, Enabled, Overriden);
			}

			public int Value
			{
				get
				{
					return _value;
				}
				set
				{
					_value = value;
				}
			}

			public bool Enabled
			{
				get
				{
					return _enabled;
				}
				set
				{
					_enabled = value;
				}
			}

			public bool Overriden
			{
				get
				{
					return _overriden;
				}
				set
				{
					_overriden = value;
				}
			}

			public SettingsLevel Level
			{
				get
				{
					return _level;
				}
				set
				{
					_level = value;
				}
			}

			public int Object_ID
			{
				get
				{
					return _object_ID;
				}
				set
				{
					_object_ID = value;
				}
			}
		}
#endregion

		public FilterSpec GetCountersFilterSpec()
		{
			CounterObjectTypeEnum objectTypesToCollect = 0;
			// Host counters need both HostProperties and HostStatus. The separate HostCPUStats,
			// HostDiskStats and HostNetStats switches are never read, so their flags follow this
			// pair.
			if (Get("HostProperties").Enabled && Get("HostStatus").Enabled)
			{
				objectTypesToCollect |= CounterObjectTypeEnum.HostCPUStats;
				objectTypesToCollect |= CounterObjectTypeEnum.HostDiskStats;
				objectTypesToCollect |= CounterObjectTypeEnum.HostNetStats;

				// Sensor and fan flags are added only when SensorStats and HardwareStatus are both
				// enabled, and only inside the host gate.
				if (Get("SensorStats").Enabled && Get("HardwareStatus").Enabled)
				{
					if (Get("SensorStats").Enabled)
					{
						objectTypesToCollect |= CounterObjectTypeEnum.SensorStats;
					}

					if (Get("HardwareStatus").Enabled)
					{
						objectTypesToCollect |= CounterObjectTypeEnum.EnableFanSensors;
					}
				}

				if (Get("VirtualMachineProperties").Enabled && Get("VirtualMachineStats").Enabled)
				{
					objectTypesToCollect |= CounterObjectTypeEnum.VirtualMachineStats;
					objectTypesToCollect |= CounterObjectTypeEnum.VirtualMachineDiskProperties;
					objectTypesToCollect |= CounterObjectTypeEnum.VirtualMachineDiskStats;
					objectTypesToCollect |= CounterObjectTypeEnum.VirtualMachineNetStats;
				}
			}

			// This check is independent of the host gate. With HostStatus disabled but
			// HostCluster, DatastoreStats and ResourcePool enabled, the mask is just
			// DatastoreStats | ResourcePool.
			if (Get("HostCluster").Enabled)
			{
				if (Get("DatastoreStats").Enabled)
				{
					objectTypesToCollect |= CounterObjectTypeEnum.DatastoreStats;
				}

				if (Get("ResourcePool").Enabled)
				{
					objectTypesToCollect |= CounterObjectTypeEnum.ResourcePool;
				}
			}

			FilterSpec res = new FilterSpec(objectTypesToCollect);
			return res;
		}

		/// <summary>
		/// Updates the existing entry in place and returns it, leaving Level and Object_ID
		/// unchanged. A name absent from this instance throws with the UnknownCollectorSettingName
		/// message.
		/// </summary>
		public ICollectionSetting Set(string name, int value, bool enabled, bool overriden)
		{
			if (_settings.ContainsKey(name))
			{
				CollectionSetting sett = (CollectionSetting)_settings[name];
				sett.Value = value;
				sett.Enabled = enabled;
				sett.Overriden = overriden;
				return sett;
			}
			throw new Exception(String.Format(Resources.UnknownCollectorSettingName, name));
		}
		public ICollectionSetting Set(string name, int value, bool enabled)
		{
			// This overload always clears Overriden.
			return Set(name, value, enabled, false);
		}
	}
}
