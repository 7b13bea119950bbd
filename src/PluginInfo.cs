/*
 * Identity constants; the GUID also keys the Harmony instance, the settings registration and the
 * localizer.
 */
namespace BaseRaidTimer
{
    public static class PluginInfo
    {
        public const string PLUGIN_GUID = "IxtaVex.Sunkenland.BaseRaidTimer";
        public const string PLUGIN_NAME = "BaseRaidTimer";
        public const string PLUGIN_VERSION = "1.0.2";
    }
}
