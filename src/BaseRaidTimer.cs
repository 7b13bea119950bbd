/*
 * Plugin entry point: on load it binds the config entry, registers the mod with the settings menu
 * and applies every Harmony patch in this assembly, logging localized start and finish lines. A
 * language change runs the settings registration again so the menu text follows the new language.
 * Initialization errors are caught and logged, and any steps after the failing one are skipped.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using ModSettingsMenu.Api;
using SunkenlandLocalizationAPI.Api;
using System;
using System.Reflection;
using BaseRaidTimer.Configuration;
using BaseRaidTimer.Localization;

namespace BaseRaidTimer
{
    [BepInPlugin(PluginInfo.PLUGIN_GUID, PluginInfo.PLUGIN_NAME, PluginInfo.PLUGIN_VERSION)]
    [BepInDependency("IxtaVex.Sunkenland.ModSettingsMenu", "1.2.0")]
    [BepInDependency("IxtaVex.Sunkenland.LocalizationAPI", "1.1.0")]
    public sealed class BaseRaidTimer : BaseUnityPlugin
    {
        /// <summary>
        /// Null until Awake assigns the BepInEx logger to it.
        /// </summary>
        internal static ManualLogSource Log { get; private set; }

        private Harmony _harmony;

        private void Awake()
        {
            Log = Logger;
            // Subscribed before the try block, so language changes still re-register settings even
            // if a later step throws.
            LocalizationApi.LanguageChanged += OnLanguageChanged;

            try
            {
                Log.LogInfo("=============================================");
                Log.LogInfo($"{PluginInfo.PLUGIN_NAME} {I18n.Text("plugin.initializing")}");
                Log.LogInfo($"{I18n.Text("plugin.author_prefix")}IxtaVex(https://profile.example/id/author/)");
                // Binding comes before patching: until Bind runs, ConfigManager.Enabled reads true
                // whatever the saved setting is.
                ConfigManager.Bind(Config);
                RegisterSettings();
                _harmony = new Harmony(PluginInfo.PLUGIN_GUID);
                _harmony.PatchAll(Assembly.GetExecutingAssembly());

                Log.LogInfo($"{PluginInfo.PLUGIN_NAME} {I18n.Text("plugin.initialized")}");
                Log.LogInfo("=============================================");
            }
            catch (Exception ex)
            {
                Log.LogError($"Failed to initialize Base Raid Timer: {ex}");
            }
        }

        private static void RegisterSettings()
        {
            // Description is resolved to a string once here, while LocalizedName is a delegate,
            // which is why OnLanguageChanged calls this again.
            ModSettingsRegistry.Register(PluginInfo.PLUGIN_GUID, new ModSettingsModOptions
            {
                Name = "Base Raid Timer",
                LocalizedName = () => I18n.Text("mod.name"),
                Description = I18n.Text("mod.description"),
                Author = "IxtaVex",
                Version = PluginInfo.PLUGIN_VERSION,
                NexusModsId = 81,
                ThunderstoreTeam = "IxtaVex_Sunkenland",
                ThunderstoreModName = PluginInfo.PLUGIN_NAME
            });
        }

        private static void OnLanguageChanged(string language)
        {
            RegisterSettings();
        }
    }
}
