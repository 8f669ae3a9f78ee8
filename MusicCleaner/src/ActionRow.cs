/*
 * Holds one repair result row for display and derives what the UI shows from it: which path is
 * current and which is final, before/after comparisons for location changes, comparisons parsed
 * from the detail text, and saved-versus-online tag comparisons. Every derived property is
 * expression-bodied, so it recomputes on each read and nothing is cached. Labels come from
 * LanguageCatalog, so comparison field names and the missing-value placeholder follow the current
 * language.
 */
using System.IO;
using MusicCleaner.Core.Models;
using MusicCleaner.Localization;

namespace MusicCleaner;

public sealed record ActionRow(
        string FileName,
        string Status,
        string Summary,
        string Details,
        string FilePath,
        string TargetFilePath,
        string? OriginalFilePath = null,
        RepairOnlineMatchSuggestion? OnlineMatchSuggestion = null,
        System.Windows.Media.ImageSource? CoverImage = null,
        string? ActionLabel = null,
        RepairActionType? ActionType = null)
{
    public override string ToString()
    {
        // Blank or null parts are skipped, so a row with no ActionLabel renders as "song.mp3 |
        // Ready | Renamed | C:\New\song.mp3".
        return string.Join(" | ", new[] { FileName, ActionLabel, Status, Summary, FinalDisplayPath }
            .Where(part => !string.IsNullOrWhiteSpace(part)));
    }

    public string CurrentDisplayPath => !string.IsNullOrWhiteSpace(OriginalFilePath)
        ? OriginalFilePath
        : FilePath;

    public string FinalDisplayPath => !string.IsNullOrWhiteSpace(TargetFilePath)
        ? TargetFilePath
        : FilePath;

    /// <summary>
    /// Compared case-insensitively, so an original "C:\A\x.mp3" and a final "c:\a\X.mp3" count as
    /// no previous location.
    /// </summary>
    public bool HasPreviousLocation =>
        !string.IsNullOrWhiteSpace(OriginalFilePath) &&
        !string.Equals(OriginalFilePath, FinalDisplayPath, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Rebuilt on every read, and HasLocationComparisons reads it again.
    /// </summary>
    public IReadOnlyList<ActionRowDetailComparison> LocationComparisons => BuildLocationComparisons();

    public bool HasLocationComparisons => LocationComparisons.Count > 0;

    /// <summary>
    /// Details is parsed again on every read of this property and of HasDetailComparisons.
    /// </summary>
    public IReadOnlyList<ActionRowDetailComparison> DetailComparisons => ActionRowDetailParser.Parse(Details);

    public bool HasDetailComparisons => DetailComparisons.Count > 0;

    /// <summary>
    /// The raw Details text is a note only when the parser found no comparisons and the text is not
    /// just the move message for TargetFilePath.
    /// </summary>
    public string DetailNote => !HasDetailComparisons && !IsLocationOnlyDetail()
        ? Details
        : string.Empty;

    public bool HasDetailNote => !string.IsNullOrWhiteSpace(DetailNote);

    /// <summary>
    /// Also false when the suggestion matches the saved title, artist and album on every field.
    /// </summary>
    public bool HasOnlineMatchSuggestion => OnlineMatchSuggestion is not null && OnlineMatchComparisons.Count > 0;

    public string OnlineMatchSource => !string.IsNullOrWhiteSpace(OnlineMatchSuggestion?.Source)
        ? OnlineMatchSuggestion.Source
        : string.Empty;

    public IReadOnlyList<ActionRowDetailComparison> OnlineMatchComparisons => BuildOnlineMatchComparisons();

    private bool IsLocationOnlyDetail()
    {
        if (string.IsNullOrWhiteSpace(TargetFilePath) || string.IsNullOrWhiteSpace(Details))
        {
            return false;
        }

        // Every case-insensitive occurrence of the target path is removed before trimming. For
        // example, "Moved to C:\Music\a.mp3" with that target becomes "Moved to", which returns
        // true.
        var strippedDetails = Details.Replace(TargetFilePath, string.Empty, StringComparison.OrdinalIgnoreCase).Trim();
        return strippedDetails is "Moved to" or "Moved to.";
    }

    /// <summary>
    /// Only RenameFiles and OrganizeLibrary produce a comparison: RenameFiles compares file names and
    /// OrganizeLibrary compares folders.
    /// </summary>
    private IReadOnlyList<ActionRowDetailComparison> BuildLocationComparisons()
    {
        if (!HasPreviousLocation)
        {
            return Array.Empty<ActionRowDetailComparison>();
        }

        // Before is OriginalFilePath (or FilePath), after is TargetFilePath (or FilePath). For
        // RenameFiles, "C:\A\old.mp3" to "C:\A\new.mp3" yields one row: old.mp3 to new.mp3.
        var beforePath = CurrentDisplayPath;
        var afterPath = FinalDisplayPath;

        return ActionType switch
        {
            RepairActionType.RenameFiles => BuildChangedLocationComparison(
                LanguageCatalog.Get("repair.result.detail.file_name"),
                Path.GetFileName(beforePath),
                Path.GetFileName(afterPath)),
            RepairActionType.OrganizeLibrary => BuildChangedLocationComparison(
                LanguageCatalog.Get("repair.result.detail.folder"),
                Path.GetDirectoryName(beforePath),
                Path.GetDirectoryName(afterPath)),
            _ => Array.Empty<ActionRowDetailComparison>()
        };
    }

    /// <summary>
    /// Returns one comparison only when the normalized values differ case-insensitively. A null
    /// directory from Path.GetDirectoryName is shown as the missing-value label.
    /// </summary>
    private static IReadOnlyList<ActionRowDetailComparison> BuildChangedLocationComparison(string field, string? beforeValue, string? afterValue)
    {
        var normalizedBefore = NormalizeLocationValue(beforeValue);
        var normalizedAfter = NormalizeLocationValue(afterValue);

        return !string.Equals(normalizedBefore, normalizedAfter, StringComparison.OrdinalIgnoreCase)
            ? [new ActionRowDetailComparison(field, normalizedBefore, normalizedAfter)]
            : Array.Empty<ActionRowDetailComparison>();
    }

    private IReadOnlyList<ActionRowDetailComparison> BuildOnlineMatchComparisons()
    {
        if (OnlineMatchSuggestion is null)
        {
            return Array.Empty<ActionRowDetailComparison>();
        }

        // Fields stay in title, artist, album order. A field is dropped when its normalized values
        // match case-insensitively, so two blank values both become the placeholder and are
        // dropped.
        return new[]
            {
                BuildComparison(LanguageCatalog.Get("field.title"), OnlineMatchSuggestion.SavedTitle, OnlineMatchSuggestion.OnlineTitle),
                BuildComparison(LanguageCatalog.Get("field.artist"), OnlineMatchSuggestion.SavedArtist, OnlineMatchSuggestion.OnlineArtist),
                BuildComparison(LanguageCatalog.Get("field.album"), OnlineMatchSuggestion.SavedAlbum, OnlineMatchSuggestion.OnlineAlbum)
            }
            .Where(comparison => !string.Equals(comparison.Before, comparison.After, StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    private static ActionRowDetailComparison BuildComparison(string field, string? savedValue, string? onlineValue)
    {
        return new ActionRowDetailComparison(
            field,
            NormalizeOnlineMatchValue(savedValue),
            NormalizeOnlineMatchValue(onlineValue));
    }

    private static string NormalizeOnlineMatchValue(string? value)
    {
        // Null or whitespace becomes the localized missing-value label; any other value is
        // trimmed.
        return string.IsNullOrWhiteSpace(value) ? LanguageCatalog.Get("general.missing_value") : value.Trim();
    }

    private static string NormalizeLocationValue(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? LanguageCatalog.Get("general.missing_value") : value.Trim();
    }
}
