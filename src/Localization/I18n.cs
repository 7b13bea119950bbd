/*
 * Loads the mod's localized strings once, on first use of the class, and formats keyed text for
 * logs, config and the HUD.
 */
using SunkenlandLocalizationAPI.Api;
using System.IO;
using System.Reflection;

namespace BaseRaidTimer.Localization
{
    internal static class I18n
    {
        internal static ModLocalizer Localizer { get { return _localizer; } }

        internal static string Text(string key, params object[] args)
        {
            return _localizer.GetLocalizedText(key, args);
        }

        private static ModLocalizer Load()
        {
            // The JSON file is looked up in the same folder as the plugin assembly.
            string root = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            ModLocalizer localizer = LocalizationApi.For(PluginInfo.PLUGIN_GUID);
            localizer.RegisterJson(Path.Combine(root, FileName));
            return localizer;
        }

        private const string FileName = "BaseRaidTimer.Localization.json";
        /// <summary>
        /// Initialized during static construction; FileName is a constant, so it is already
        /// available when Load runs.
        /// </summary>
        private static readonly ModLocalizer _localizer = Load();
    }
}
