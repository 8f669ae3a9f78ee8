/*
 * Checks one music file record against the enabled scan options and rewrites its issue list, then
 * tallies issues across many records into per-category summaries. PopulateIssues clears the
 * record's issues first, so running it again replaces the list rather than appending. Each check
 * adds at most one issue, and two pairs are mutually exclusive: missing versus low-confidence song
 * info, and missing versus low-quality cover art. BuildSummaries reads only the categories already
 * stored on records, so PopulateIssues must run on each record before summaries are built.
 */
using MusicCleaner.Core.Models;
using MusicCleaner.Core.Parsing;
using MusicCleaner.Localization;

namespace MusicCleaner.Core.Services;

public static class MusicLibraryAnalyzer
{
    /// <summary>
    /// A null options argument falls back to MusicLibraryScanOptions.Default, so every check
    /// follows that default's flags.
    /// </summary>
    public static void PopulateIssues(MusicFileRecord record, MusicLibraryScanOptions? options = null)
    {
        options ??= MusicLibraryScanOptions.Default;
        // Clearing first keeps the result a pure function of the record's current state; without
        // it, a rescan would duplicate issues.
        record.Issues.Clear();

        var missingInfo = string.IsNullOrWhiteSpace(record.Title)
                          || string.IsNullOrWhiteSpace(record.Artist)
                          || string.IsNullOrWhiteSpace(record.Album);

        // Because the low-confidence branch is an else-if, the placeholder check runs only when
        // title, artist and album are all present, so a record never gets both song-info
        // categories.
        if (options.CheckSongInfo && missingInfo)
        {
            // Internal field keys are collected here and turned into localized labels by
            // GetMissingFieldLabel. For example, a blank artist and album give "artist", "album",
            // which become the two labels joined with ", ".
            var missingTags = new List<string>();
            if (string.IsNullOrWhiteSpace(record.Title)) missingTags.Add("title");
            if (string.IsNullOrWhiteSpace(record.Artist)) missingTags.Add("artist");
            if (string.IsNullOrWhiteSpace(record.Album)) missingTags.Add("album");

            record.Issues.Add(new MusicFileIssue
            {
                Category = IssueCategory.MissingSongInfo,
                Message = missingTags.Count == 0
                    ? LanguageCatalog.Get("analyzer.issue.info.default")
                    : LanguageCatalog.Format("analyzer.issue.info.missing_tags", string.Join(", ", missingTags.Select(GetMissingFieldLabel)))
            });
        }
        else if (options.CheckSongInfo && MusicMetadataTrustPolicy.TryGetUntrustedSongInfoReason(record, out var untrustedInfoReason))
        {
            record.Issues.Add(new MusicFileIssue
            {
                Category = IssueCategory.LowConfidenceSongInfo,
                Message = untrustedInfoReason
            });
        }

        if (options.CheckLyrics && !record.HasLyrics)
        {
            record.Issues.Add(new MusicFileIssue
            {
                Category = IssueCategory.MissingLyrics,
                Message = LanguageCatalog.Get("analyzer.issue.lyrics")
            });
        }

        // Missing art takes precedence, so the low-quality test below is reached only when the
        // record reports cover art.
        if (options.CheckCoverArt && !record.HasCoverArt)
        {
            record.Issues.Add(new MusicFileIssue
            {
                Category = IssueCategory.MissingCoverArt,
                Message = LanguageCatalog.Get("analyzer.issue.cover.missing")
            });
        }
        else if (options.CheckCoverArt
                 && record.CoverWidth > 0
                 && record.CoverHeight > 0
                 && Math.Max(record.CoverWidth, record.CoverHeight) < 500)
        {
            // Both dimensions must be positive, so an unknown size of 0 is never flagged. The
            // longer side must be under 500: 480x600 has a maximum of 600 and passes, while
            // 300x300 is flagged with the text "300x300".
            record.Issues.Add(new MusicFileIssue
            {
                Category = IssueCategory.LowQualityCoverArt,
                Message = LanguageCatalog.Format("analyzer.issue.cover.low_quality", $"{record.CoverWidth}x{record.CoverHeight}")
            });
        }

        if (options.CheckFileName)
        {
            // The comparison target is built from the template and the file's own directory, which
            // is empty when GetDirectoryName returns null. The names are compared
            // case-insensitively, so "Song.mp3" and "song.MP3" count as matching.
            if (FileNameHeuristics.TryBuildAvailableRepairFileName(
                    record,
                    options.FileNameTemplate,
                    Path.GetDirectoryName(record.FilePath) ?? string.Empty,
                    out var expectedFileName,
                    out _))
            {
                if (!string.Equals(record.FileName, expectedFileName, StringComparison.OrdinalIgnoreCase))
                {
                    record.Issues.Add(new MusicFileIssue
                    {
                        Category = IssueCategory.FilenameIssues,
                        Message = LanguageCatalog.Format("analyzer.issue.filename_mismatch", record.FileName, expectedFileName)
                    });
                }
            }
            else if (FileNameHeuristics.LooksLikeMessyFileName(Path.GetFileNameWithoutExtension(record.FileName)))
            {
                // This is the fallback when no expected name could be built: only the
                // extensionless stem is judged by its own look.
                record.Issues.Add(new MusicFileIssue
                {
                    Category = IssueCategory.FilenameIssues,
                    Message = LanguageCatalog.Format("analyzer.issue.filename", record.FileName)
                });
            }
        }

        if (options.CheckFolderStructure && FileNameHeuristics.LooksLikeMisorganizedPath(record, options.FolderOrganizationSettings))
        {
            // A null directory is shown with a localized unknown-folder label instead of an empty
            // string.
            var currentFolder = Path.GetDirectoryName(record.FilePath) ?? LanguageCatalog.Get("general.unknown_folder");
            var expectedFolderSummary = FileNameHeuristics.TryBuildExpectedFolderSummary(record, options.FolderOrganizationSettings.Template);
            var expectedRootDirectory = FileNameHeuristics.GetOrganizationRootDirectory(
                record.FilePath,
                options.FolderOrganizationSettings.TargetRootFolderPath,
                expectedFolderSummary);
            // A blank summary means the expected location is the organization root itself;
            // otherwise the summary is appended as a relative path under that root.
            var expectedFolder = string.IsNullOrWhiteSpace(expectedFolderSummary)
                ? expectedRootDirectory
                : Path.Combine(expectedRootDirectory, expectedFolderSummary);
            record.Issues.Add(new MusicFileIssue
            {
                Category = IssueCategory.DirectoryIssues,
                Message = LanguageCatalog.Format("analyzer.issue.folder", currentFolder, expectedFolder)
            });
        }

        if (options.CheckVolume && !record.HasReplayGainData)
        {
            record.Issues.Add(new MusicFileIssue
            {
                Category = IssueCategory.VolumeNotUnified,
                Message = LanguageCatalog.Get("analyzer.issue.volume")
            });
        }
    }

    /// <summary>
    /// Returns one entry per category in the definitions table, including categories with a zero
    /// count. Categories missing from the table are counted but never returned.
    /// </summary>
    public static List<IssueCategorySummary> BuildSummaries(IEnumerable<MusicFileRecord> records)
    {
        // The titles and descriptions are looked up on every call, so they follow the catalog's
        // current language.
        var definitions = new Dictionary<IssueCategory, (string Title, string Description)>
        {
            [IssueCategory.MissingSongInfo] = (
                LanguageCatalog.Get("analyzer.summary.info.title"),
                LanguageCatalog.Get("analyzer.summary.info.description")),
            [IssueCategory.LowConfidenceSongInfo] = (
                LanguageCatalog.Get("analyzer.summary.info.low_confidence.title"),
                LanguageCatalog.Get("analyzer.summary.info.low_confidence.description")),
            [IssueCategory.MissingLyrics] = (
                LanguageCatalog.Get("analyzer.summary.lyrics.title"),
                LanguageCatalog.Get("analyzer.summary.lyrics.description")),
            [IssueCategory.MissingCoverArt] = (
                LanguageCatalog.Get("analyzer.summary.cover.title"),
                LanguageCatalog.Get("analyzer.summary.cover.description")),
            [IssueCategory.LowQualityCoverArt] = (
                LanguageCatalog.Get("analyzer.summary.cover_low.title"),
                LanguageCatalog.Get("analyzer.summary.cover_low.description")),
            [IssueCategory.FilenameIssues] = (
                LanguageCatalog.Get("analyzer.summary.filename.title"),
                LanguageCatalog.Get("analyzer.summary.filename.description")),
            [IssueCategory.DirectoryIssues] = (
                LanguageCatalog.Get("analyzer.summary.folder.title"),
                LanguageCatalog.Get("analyzer.summary.folder.description")),
            [IssueCategory.VolumeNotUnified] = (
                LanguageCatalog.Get("analyzer.summary.volume.title"),
                LanguageCatalog.Get("analyzer.summary.volume.description"))
        };

        // This flattens every issue on every record into one tally. For example, one record with
        // MissingLyrics and another with MissingLyrics and FilenameIssues give MissingLyrics 2 and
        // FilenameIssues 1; GetValueOrDefault below supplies 0 for all other categories.
        var counts = records
            .SelectMany(record => record.Issues.Select(issue => issue.Category))
            .GroupBy(category => category)
            .ToDictionary(group => group.Key, group => group.Count());

        return definitions
            .Select(pair => new IssueCategorySummary
            {
                Category = pair.Key,
                Title = pair.Value.Title,
                Description = pair.Value.Description,
                Count = counts.GetValueOrDefault(pair.Key)
            })
            .ToList();
    }

    /// <summary>
    /// Maps an internal key to its localized label, and passes any unrecognized key through
    /// unchanged.
    /// </summary>
    private static string GetMissingFieldLabel(string field)
    {
        return field switch
        {
            "title" => LanguageCatalog.Get("field.title"),
            "artist" => LanguageCatalog.Get("field.artist"),
            "album" => LanguageCatalog.Get("field.album"),
            _ => field
        };
    }
}
