/*
 * Holds the single enable switch for the raid timer, bound to the BepInEx config with localized
 * description text.
 */
using BaseRaidTimer.Localization;
using BepInEx.Configuration;

namespace BaseRaidTimer.Configuration
{
    internal static class ConfigManager
    {
        private const string Section = "Base Raid Timer";

        private static ConfigEntry<bool> _enabled;

        internal static bool Enabled
        {
            // Reads true while the entry is unbound, so the timer is shown by default.
            get { return _enabled == null || _enabled.Value; }
        }

        internal static void Bind(ConfigFile config)
        {
            _enabled = config.Bind(Section, "Enabled", true,
                I18n.Localizer.Config("config.enabled", 10, Section, "config.section", 10, null));
        }
    }
}
