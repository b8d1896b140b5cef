/*
 * Looks up localised strings from the Language resources through a lazily created shared instance,
 * and notifies listeners when the UI language changes. ChangeLanguage maps a display name to a
 * culture code and sets CurrentUICulture. LoadLanguage then rebuilds the ResourceManager, raises
 * change notifications so bindings on the indexer read their text again, and finally invokes the
 * static OnLanguageChanged callback. A missing key yields a visible placeholder instead of null.
 */
using System;
using System.ComponentModel;
using System.Resources;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;

namespace LAIR.Localisation;

    public class Localiser : INotifyPropertyChanged
    {
        private static Localiser _instance = null;

        /// <summary>
        /// Created on first access, and the constructor loads the resources at that point.
        /// </summary>
        public static Localiser Instance => _instance ?? (_instance = new Localiser());

        public static Action? OnLanguageChanged;

        public readonly string DEFAULT_LANG = "English";
        public static readonly Dictionary<string, string> Languages = new Dictionary<string, string>() {
            { "German", "de" },
            { "English", "en" },
            { "Español", "es" },
            { "French", "fr" },
            { "Italiano", "it" },
            { "Japanese", "ja" },
            { "Korean", "ko" },
            { "Portuguese", "pt" },
            { "Chinese", "zh" }
        };

        private static Dictionary<string, string> _reverseLanguage => Languages.ToDictionary(k => k.Value, v => v.Key);

        private ResourceManager? _resources;

        public Localiser()
        {
            LoadLanguage();
        }

        public void LoadLanguage()
        {
            _resources = new ResourceManager(typeof(Language));

            // The empty name stands for all properties, and "Item" and "Item[]" cover the indexer
            // names that bindings may listen for.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(String.Empty));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item"));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));

            OnLanguageChanged?.Invoke();
        }

        public void ChangeLanguage(string language)
        {
            // An unknown or empty name falls back to English, so "Klingon" selects the culture
            // "en".
            if (string.IsNullOrEmpty(language) || !Languages.ContainsKey(language))
                language = DEFAULT_LANG;

            CultureInfo.CurrentUICulture = new CultureInfo(Languages[language]);

            LoadLanguage();
        }

        public string? this[string key] {
            get {
                // Two backslashes followed by n in the resource text become a real line break.
                var t = _resources?.GetString(key)?.Replace(@"\\n", "\n");
                // A missing or empty entry returns "Localise:" plus the key, so untranslated text
                // stays visible in the UI.
                if (string.IsNullOrEmpty(t))
                    t = "Localise:" + key;
                return t;
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }
