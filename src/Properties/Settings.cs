using System.Configuration;

namespace Telrevel.AndroidService.Properties
{
    /// <summary>
    /// The service's settings, read from the applicationSettings section of web.config.
    /// </summary>
    public sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [ApplicationScopedSetting]
        [DefaultSettingValue("False")]
        public bool DebugMode
        {
            get { return (bool)this["DebugMode"]; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("False")]
        public bool DisableTokenCycling
        {
            get { return (bool)this["DisableTokenCycling"]; }
        }
    }
}
