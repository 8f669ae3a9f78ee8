/*
 * Chooses font families by UI culture and stores them as FontFamily values in a resource
 * dictionary under four fixed keys. ResolveProfile matches the culture against known prefixes and
 * falls back to the default profile. Each family string is a comma-separated list that ends with
 * Segoe UI.
 */
using System.Windows;
using System.Windows.Media;

namespace MusicCleaner;

internal static class UiTypographyCatalog
{
    /// <summary>
    /// These keys name the entries Apply writes; each call replaces earlier values stored under
    /// them.
    /// </summary>
    private const string BodyFontFamilyKey = "BodyFontFamily";
    private const string HeadingFontFamilyKey = "HeadingFontFamily";
    private const string DialogFontFamilyKey = "DialogFontFamily";
    private const string DataFontFamilyKey = "DataFontFamily";

    /// <summary>
    /// Calling this again with another culture overwrites all four entries, and a null or blank
    /// culture yields the default profile.
    /// </summary>
    public static void Apply(ResourceDictionary resources, string culture)
    {
        var profile = ResolveProfile(culture);
        resources[BodyFontFamilyKey] = new FontFamily(profile.BodyFontFamily);
        resources[HeadingFontFamilyKey] = new FontFamily(profile.HeadingFontFamily);
        resources[DialogFontFamilyKey] = new FontFamily(profile.DialogFontFamily);
        resources[DataFontFamilyKey] = new FontFamily(profile.DataFontFamily);
    }

    private static FontProfile ResolveProfile(string culture)
    {
        if (string.IsNullOrWhiteSpace(culture))
        {
            return FontProfile.Default;
        }

        // The Traditional Chinese prefixes must be tested before the generic "zh" check, or
        // "zh-TW" would match "zh" and get YaHei; "zh-Hant-HK" therefore gets JhengHei, while
        // "zh-CN" falls through to YaHei.
        if (culture.StartsWith("zh-Hant", StringComparison.OrdinalIgnoreCase)
            || culture.StartsWith("zh-TW", StringComparison.OrdinalIgnoreCase)
            || culture.StartsWith("zh-HK", StringComparison.OrdinalIgnoreCase)
            || culture.StartsWith("zh-MO", StringComparison.OrdinalIgnoreCase))
        {
            return new FontProfile(
                "Microsoft JhengHei UI, Segoe UI",
                "Microsoft JhengHei UI, Segoe UI",
                "Microsoft JhengHei UI, Segoe UI",
                "Microsoft JhengHei UI, Segoe UI");
        }

        if (culture.StartsWith("zh", StringComparison.OrdinalIgnoreCase))
        {
            return new FontProfile(
                "Microsoft YaHei UI, Segoe UI",
                "Microsoft YaHei UI, Segoe UI",
                "Microsoft YaHei UI, Segoe UI",
                "Microsoft YaHei UI, Segoe UI");
        }

        // Prefix tests are case-insensitive, so "JA-jp" also selects Yu Gothic.
        if (culture.StartsWith("ja", StringComparison.OrdinalIgnoreCase))
        {
            return new FontProfile(
                "Yu Gothic UI, Segoe UI",
                "Yu Gothic UI, Segoe UI",
                "Yu Gothic UI, Segoe UI",
                "Yu Gothic UI, Segoe UI");
        }

        if (culture.StartsWith("ko", StringComparison.OrdinalIgnoreCase))
        {
            return new FontProfile(
                "Malgun Gothic, Segoe UI",
                "Malgun Gothic, Segoe UI",
                "Malgun Gothic, Segoe UI",
                "Malgun Gothic, Segoe UI");
        }

        // Cultures with no matching prefix, such as "en-US" or "fr", get the default.
        return FontProfile.Default;
    }

    private sealed record FontProfile(
        string BodyFontFamily,
        string HeadingFontFamily,
        string DialogFontFamily,
        string DataFontFamily)
    {
        /// <summary>
        /// Only headings use the Display optical variant; the other three roles share the Text
        /// variant, with Segoe UI as the fallback family.
        /// </summary>
        public static FontProfile Default { get; } = new(
            "Segoe UI Variable Text, Segoe UI",
            "Segoe UI Variable Display, Segoe UI",
            "Segoe UI Variable Text, Segoe UI",
            "Segoe UI Variable Text, Segoe UI");
    }
}
