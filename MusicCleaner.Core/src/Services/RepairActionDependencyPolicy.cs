/*
 * Decides whether a repair action may run on a record, based on whether an artist and title can be
 * resolved for an online lookup. Lyrics need a trusted artist and title, and a cover upgrade needs
 * only a trusted artist. Both resolve their values from the tags first and fall back to values
 * parsed from the file name.
 */
using MusicCleaner.Core.Models;
using MusicCleaner.Core.Parsing;

namespace MusicCleaner.Core.Services;

public static class RepairActionDependencyPolicy
{
    public static bool RequiresCompleteSongInfo(RepairActionType actionType)
    {
        return actionType is RepairActionType.FixLyrics or RepairActionType.UpgradeCoverArt;
    }

    public static bool CanRunAction(MusicFileRecord record, RepairActionType actionType)
    {
        // FixLyrics and UpgradeCoverArt are the only actions RequiresCompleteSongInfo accepts, and
        // both have their own arms. Every other action therefore reaches the default arm, where
        // the first operand is true, so it can always run.
        return actionType switch
        {
            RepairActionType.FixLyrics => HasLookupArtistAndTitle(record),
            RepairActionType.UpgradeCoverArt => HasLookupArtist(record),
            _ => !RequiresCompleteSongInfo(actionType) || !HasIncompleteSongInfo(record)
        };
    }

    /// <summary>
    /// This applies the same blank-field rule that the analyzer uses to raise MissingSongInfo.
    /// </summary>
    public static bool HasIncompleteSongInfo(MusicFileRecord record)
    {
        return string.IsNullOrWhiteSpace(record.Title)
               || string.IsNullOrWhiteSpace(record.Artist)
               || string.IsNullOrWhiteSpace(record.Album);
    }

    private static bool HasLookupArtistAndTitle(MusicFileRecord record)
    {
        // The file name is parsed without its extension, so the extension never leaks into the
        // parsed artist or title.
        var (parsedArtist, parsedTitle) = FileNameHeuristics.ParseArtistAndTitle(Path.GetFileNameWithoutExtension(record.FileName));
        var resolvedArtist = ResolveArtist(record, parsedArtist);
        var resolvedTitle = ResolveTitle(record, parsedTitle);
        return MusicMetadataTrustPolicy.IsTrustedLookupArtistValue(resolvedArtist)
               && MusicMetadataTrustPolicy.IsTrustedLookupTitleValue(resolvedTitle);
    }

    private static bool HasLookupArtist(MusicFileRecord record)
    {
        var (parsedArtist, _) = FileNameHeuristics.ParseArtistAndTitle(Path.GetFileNameWithoutExtension(record.FileName));
        var resolvedArtist = ResolveArtist(record, parsedArtist);
        return MusicMetadataTrustPolicy.IsTrustedLookupArtistValue(resolvedArtist);
    }

    private static string ResolveArtist(MusicFileRecord record, string parsedArtist)
    {
        // A non-blank tag always wins. A blank Artist falls back to the parsed name, but a tag of
        // "Unknown" is kept and then fails the trust check.
        return string.IsNullOrWhiteSpace(record.Artist) ? parsedArtist : record.Artist;
    }

    private static string ResolveTitle(MusicFileRecord record, string parsedTitle)
    {
        return string.IsNullOrWhiteSpace(record.Title) ? parsedTitle : record.Title;
    }
}
