/*
 * Gives two boolean flags from web.config and looks the section up again on every get. A missing
 * section or setting gives false, and so does text that bool.TryParse rejects. For example, "True"
 * or "true" gives true, while "yes" or "1" gives false.
 */
using System.Configuration;

namespace Telrevel.AndroidService.Properties
{
    /// <summary>
    /// The service's settings, read from the applicationSettings section of web.config; false where absent.
    /// </summary>
    public sealed class Settings
    {
        public static Settings Default { get; } = new Settings();

        public bool DebugMode
        {
            get { return Get("DebugMode"); }
        }

        public bool DisableTokenCycling
        {
            get { return Get("DisableTokenCycling"); }
        }

        private static bool Get(string name)
        {
            var section = ConfigurationManager.GetSection("applicationSettings/Telrevel.AndroidService.Properties.Settings") as ClientSettingsSection;
            return bool.TryParse(section?.Settings.Get(name)?.Value.ValueXml.InnerText, out var value) && value;
        }
    }
}
