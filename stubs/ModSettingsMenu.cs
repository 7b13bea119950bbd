// Stand-in for the author's ModSettingsMenu mod: the registry that keeps each mod's settings entry,
// under its GUID, for the in-game menu to read.
using System;
using System.Collections.Generic;

namespace ModSettingsMenu.Api
{
    public sealed class ModSettingsModOptions
    {
        public string Name { get; set; }
        public Func<string> LocalizedName { get; set; }
        public string Description { get; set; }
        public string Author { get; set; }
        public string Version { get; set; }
        public int NexusModsId { get; set; }
        public string ThunderstoreTeam { get; set; }
        public string ThunderstoreModName { get; set; }
    }

    public static class ModSettingsRegistry
    {
        private static readonly Dictionary<string, ModSettingsModOptions> _mods = new Dictionary<string, ModSettingsModOptions>();

        /// <summary>The registered entries by GUID, as the menu reads them.</summary>
        public static IReadOnlyDictionary<string, ModSettingsModOptions> Mods { get { return _mods; } }

        public static void Register(string guid, ModSettingsModOptions options) { _mods[guid] = options; }
    }
}
