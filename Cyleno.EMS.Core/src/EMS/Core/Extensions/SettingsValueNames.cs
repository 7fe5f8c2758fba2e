/*
 * Pairs each manager setting's name with the type of its value, so a caller of Get receives the
 * value already cast. Only this assembly can create SettingName instances, so the typed names are
 * the ones listed here. Get looks the setting up in EMSettings by its plain name and wraps it. The
 * cast runs again on every read of Value.
 */
using Cyleno.EMS.Core.Data.Model;

namespace Cyleno.EMS.Core.Extensions
{
    /// <summary>
    /// The name of a manager setting (vem.config.xml, managerSettings) together with the type of
    /// its value.
    /// </summary>
    public sealed class SettingName<T>
    {
        public readonly string Name;

        internal SettingName(string name)
        {
            Name = name;
        }
    }

    public static class SettingsValueNames
    {
        public static readonly SettingName<string> TraceLevel = new SettingName<string>("TraceLevel");
        public static readonly SettingName<int> ReportCollectorHealthStateInterval = new SettingName<int>("ReportCollectorHealthStateInterval");
        public static readonly SettingName<int> ReportTargetHealthStateInterval = new SettingName<int>("ReportTargetHealthStateInterval");
        public static readonly SettingName<bool> ServiceProviderMode = new SettingName<bool>("ServiceProviderMode");
        public static readonly SettingName<int> TargetRefreshPeriod = new SettingName<int>("TargetRefreshPeriod");
        public static readonly SettingName<int> TargetConnectionTimeout = new SettingName<int>("TargetConnectionTimeout");
    }

    /// <summary>A manager setting's value as the type its name gives.</summary>
    public struct TypedSetting<T>
    {
        private readonly IEMSetting m_setting;

        internal TypedSetting(IEMSetting setting)
        {
            m_setting = setting;
        }

        public T Value
        {
            // This is an unboxing cast, so the stored object must be exactly a T. An int setting
            // stored as the string "30" throws InvalidCastException, and a null value fails for
            // int or bool.
            get { return (T)m_setting.Value; }
        }
    }

    public static class EMSettingsExtensions
    {
        public static TypedSetting<T> Get<T>(this EMSettings settings, SettingName<T> name)
        {
            return new TypedSetting<T>(settings.Get(name.Name));
        }
    }
}
