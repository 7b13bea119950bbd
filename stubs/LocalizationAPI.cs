// Stand-in for the author's LocalizationAPI mod: the game's current language, a change event, and one
// localizer a mod, which reads the mod's JSON file (language code -> key -> text) and formats texts.
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace SunkenlandLocalizationAPI.Api
{
    public static class LocalizationApi
    {
        private static readonly Dictionary<string, ModLocalizer> _localizers = new Dictionary<string, ModLocalizer>();
        private static string _language = "en";

        public static event Action<string> LanguageChanged;

        public static string Language
        {
            get { return _language; }
            set
            {
                if (_language == value) return;
                _language = value;
                LanguageChanged?.Invoke(value);
            }
        }

        public static ModLocalizer For(string guid)
        {
            if (!_localizers.TryGetValue(guid, out ModLocalizer localizer))
                _localizers[guid] = localizer = new ModLocalizer();
            return localizer;
        }
    }

    public sealed class ModLocalizer
    {
        private Dictionary<string, Dictionary<string, string>> _texts = new Dictionary<string, Dictionary<string, string>>();

        public void RegisterJson(string path)
        {
            _texts = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(path));
        }

        /// <summary>The key's text in the current language, else in English, else the key itself.</summary>
        public string GetLocalizedText(string key, params object[] args)
        {
            string text = key;
            foreach (string language in new[] { "en", LocalizationApi.Language })
                if (_texts.TryGetValue(language, out Dictionary<string, string> texts) && texts.TryGetValue(key, out string found))
                    text = found;
            return string.Format(text, args);
        }

        public ConfigDescription Config(string key, int order, string section, string sectionKey, int sectionOrder, object[] tags)
        {
            return new ConfigDescription(GetLocalizedText(key));
        }
    }
}
