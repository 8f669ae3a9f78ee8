/*
 * Holds process-wide UI text tables loaded from per-culture JSON files in a Localization folder
 * beside the app, with en-US as the backing table. Initialize reads a saved preference and
 * resolves "system" or blank to the OS UI culture; SetCulture switches tables and can save the
 * choice. Get looks in the current table, then the en-US table, then returns the key itself. Every
 * culture name passes through NormalizeCulture, so only zh-CN or en-US tables are ever loaded.
 * Before Initialize runs, the en-US table is active and the preference reads "system".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace MusicCleaner.Localization
{
    public static class LanguageCatalog
    {
        /// <summary>
        /// Used for blank culture names and for the starting state; FallbackCulture names the table
        /// that backs missing keys.
        /// </summary>
        private const string DefaultCulture = "en-US";
        private const string FallbackCulture = "en-US";
        /// <summary>
        /// Stored preference value meaning "follow the OS UI culture"; it is matched
        /// case-insensitively.
        /// </summary>
        public const string SystemCulturePreference = "system";

        /// <summary>
        /// Per-user file under local application data that holds the saved preference.
        /// </summary>
        private static readonly string PreferencePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MusicCleaner",
            "language-preference.json");

        /// <summary>
        /// Loaded once when the type initializes; if the file is missing or unreadable this is
        /// empty, and Get then returns bare keys.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, string> FallbackLanguage = LoadLanguage(FallbackCulture);
        private static readonly IReadOnlyList<string> SupportedCultures = new[] { "en-US", "zh-CN" };

        private static IReadOnlyDictionary<string, string> _currentLanguage = LoadLanguage(DefaultCulture);
        private static string _currentCulture = DefaultCulture;
        private static string _currentPreference = SystemCulturePreference;

        public static string CurrentCulture => _currentCulture;
        public static string CurrentPreference => _currentPreference;

        public static IReadOnlyList<string> GetSupportedCultures()
        {
            return SupportedCultures;
        }

        /// <summary>
        /// Example: a key absent from both zh-CN and en-US comes back unchanged, so missing text
        /// shows as its key rather than failing.
        /// </summary>
        public static string Get(string key)
        {
            if (_currentLanguage.TryGetValue(key, out var value))
            {
                return value;
            }

            if (FallbackLanguage.TryGetValue(key, out value))
            {
                return value;
            }

            return key;
        }

        /// <summary>
        /// The arguments are formatted with the thread's current culture, not this catalog's
        /// culture; a malformed template makes string.Format throw FormatException.
        /// </summary>
        public static string Format(string key, params object[] arguments)
        {
            return string.Format(Get(key), arguments);
        }

        /// <summary>
        /// Only reads the preference and never saves it. A saved "zh-TW" resolves to zh-CN and is
        /// recorded as "zh-CN".
        /// </summary>
        public static void Initialize()
        {
            var preferred = LoadPreferredCulture();
            var resolved = string.IsNullOrWhiteSpace(preferred) || string.Equals(preferred, SystemCulturePreference, StringComparison.OrdinalIgnoreCase)
                ? GetSystemCulture()
                : NormalizeCulture(preferred);
            ApplyCulture(resolved);
            _currentPreference = string.IsNullOrWhiteSpace(preferred) ? SystemCulturePreference : NormalizePreference(preferred);
        }

        public static void SetCulture(string culture, bool remember = false)
        {
            var preference = NormalizePreference(culture);
            var resolved = string.Equals(preference, SystemCulturePreference, StringComparison.OrdinalIgnoreCase)
                ? GetSystemCulture()
                : NormalizeCulture(preference);
            // When the resolved culture is already active, the reload is skipped but the
            // preference is still updated. Example: system is en-US and SetCulture("en-GB", true)
            // records and saves "en-US" without reloading.
            if (string.Equals(resolved, _currentCulture, StringComparison.OrdinalIgnoreCase))
            {
                _currentPreference = preference;
                if (remember)
                {
                    SavePreferredCulture(preference);
                }

                return;
            }

            ApplyCulture(resolved);
            _currentPreference = preference;
            if (remember)
            {
                SavePreferredCulture(preference);
            }
        }

        /// <summary>
        /// Looks under AppContext.BaseDirectory first, then the AppDomain base directory. A missing
        /// file, an exception or JSON null yields an empty dictionary.
        /// </summary>
        private static IReadOnlyDictionary<string, string> LoadLanguage(string culture)
        {
            try
            {
                var path = Path.Combine(AppContext.BaseDirectory, "Localization", $"{culture}.json");
                if (!File.Exists(path))
                {
                    path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Localization", $"{culture}.json");
                }

                if (!File.Exists(path))
                {
                    return new Dictionary<string, string>();
                }

                var json = File.ReadAllText(path);
                return JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? new Dictionary<string, string>();
            }
            catch
            {
                return new Dictionary<string, string>();
            }
        }

        private static void ApplyCulture(string culture)
        {
            var language = LoadLanguage(culture);
            // An empty table means the file was missing or failed, so the en-US table is used and
            // reported as current, keeping CurrentCulture true to the text shown.
            _currentLanguage = language.Count > 0 ? language : FallbackLanguage;
            _currentCulture = language.Count > 0 ? culture : FallbackCulture;
        }

        private static string GetSystemCulture()
        {
            return NormalizeCulture(CultureInfo.CurrentUICulture.Name);
        }

        private static string NormalizePreference(string culture)
        {
            if (string.IsNullOrWhiteSpace(culture) || string.Equals(culture, SystemCulturePreference, StringComparison.OrdinalIgnoreCase))
            {
                return SystemCulturePreference;
            }

            return NormalizeCulture(culture);
        }

        /// <summary>
        /// Any name starting with "zh" maps to zh-CN, and every other name maps to en-US; for
        /// example "zh-Hant" gives zh-CN and "fr-FR" gives en-US.
        /// </summary>
        private static string NormalizeCulture(string culture)
        {
            if (string.IsNullOrWhiteSpace(culture))
            {
                return DefaultCulture;
            }

            if (culture.StartsWith("zh", StringComparison.OrdinalIgnoreCase))
            {
                return "zh-CN";
            }

            return culture.StartsWith("en", StringComparison.OrdinalIgnoreCase)
                ? "en-US"
                : "en-US";
        }

        /// <summary>
        /// Returns null when the file is absent, unreadable or malformed, and the raw saved string
        /// otherwise; callers normalize it.
        /// </summary>
        private static string? LoadPreferredCulture()
        {
            try
            {
                if (!File.Exists(PreferencePath))
                {
                    return null;
                }

                var json = File.ReadAllText(PreferencePath);
                var config = JsonSerializer.Deserialize<LanguagePreference>(json);
                return config?.Culture;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Write failures are swallowed, so the in-memory choice stays applied even when it is not
        /// persisted.
        /// </summary>
        private static void SavePreferredCulture(string culture)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(PreferencePath)!);
                var json = JsonSerializer.Serialize(new LanguagePreference { Culture = culture });
                File.WriteAllText(PreferencePath, json);
            }
            catch
            {
                // ignore preferences persistence failure
            }
        }

        /// <summary>
        /// Serialized as {"Culture": ...}; a file without that property reads back as "system".
        /// </summary>
        private sealed class LanguagePreference
        {
            public string Culture { get; init; } = SystemCulturePreference;
        }
    }
}
