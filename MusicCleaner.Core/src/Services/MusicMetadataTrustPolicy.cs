/*
 * Judges whether a record's artist and album tags are placeholder values that can't be trusted,
 * and whether a value is usable for a lookup. A record with online-confirmed song info is trusted
 * regardless of its tags. Blank values are never treated as placeholders here, while the lookup
 * checks reject blanks directly.
 */
using System.Text.RegularExpressions;
using MusicCleaner.Core.Models;

namespace MusicCleaner.Core.Services;

public static class MusicMetadataTrustPolicy
{
    /// <summary>
    /// Matches only the whole trimmed value, case-insensitively. "Unknown Artists" or "no   artist"
    /// match, but "Unknown Band" does not.
    /// </summary>
    private static readonly Regex DefaultArtistValuePattern = new(@"^\s*(?:unknown|no\s+artist|unknown\s+artist|unknown\s+artists?|unknown\s+articles?)\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex DefaultAlbumValuePattern = new(@"^\s*(?:unknown|no\s+album|unknown\s+album)\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static bool HasUntrustedSongInfo(MusicFileRecord record)
    {
        return TryGetUntrustedSongInfoReason(record, out _);
    }

    public static bool TryGetUntrustedSongInfoReason(MusicFileRecord record, out string reason)
    {
        // Confirmed online info short-circuits the check, so placeholder-looking tags are accepted
        // as they are.
        if (record.HasConfirmedOnlineSongInfo)
        {
            reason = string.Empty;
            return false;
        }

        var reasons = new List<string>();

        if (LooksLikeDefaultArtistValue(record.Artist))
        {
            reasons.Add(MusicCleaner.Localization.LanguageCatalog.Get("field.artist"));
        }

        if (LooksLikeDefaultAlbumValue(record.Album))
        {
            reasons.Add(MusicCleaner.Localization.LanguageCatalog.Get("field.album"));
        }

        if (reasons.Count == 0)
        {
            reason = string.Empty;
            return false;
        }

        // The reason lists the localized label of each flagged field, joined with ", ", in the
        // order artist then album.
        reason = MusicCleaner.Localization.LanguageCatalog.Format("analyzer.issue.info.low_confidence", string.Join(", ", reasons));
        return true;
    }

    /// <summary>
    /// Delegates to the artist rule, so it also rejects placeholder names.
    /// </summary>
    public static bool IsTrustedLookupValue(string value)
    {
        return IsTrustedLookupArtistValue(value);
    }

    public static bool IsTrustedLookupArtistValue(string value)
    {
        return !string.IsNullOrWhiteSpace(value) && !LooksLikeDefaultArtistValue(value);
    }

    public static bool IsTrustedLookupTitleValue(string value)
    {
        // Titles are checked only for blankness; no placeholder pattern applies to them.
        return !string.IsNullOrWhiteSpace(value);
    }

    private static bool LooksLikeDefaultArtistValue(string? value)
    {
        // A blank value is missing, not a placeholder, so it returns false here and is left for
        // the missing-info checks.
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        return DefaultArtistValuePattern.IsMatch(value.Trim());
    }

    private static bool LooksLikeDefaultAlbumValue(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        return DefaultAlbumValuePattern.IsMatch(value.Trim());
    }
}
