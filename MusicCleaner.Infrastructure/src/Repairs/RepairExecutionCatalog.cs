/*
 * Chooses which scanned music records a repair action should run on, keeps one record per file
 * path up to an optional limit, and supplies the localized title for the action's results.
 * GetEligibleRecords filters by the issue categories each action targets, with some actions also
 * gated by RepairActionDependencyPolicy. It then hands off to GetDistinctRecords, which streams
 * the records through DistinctByFilePath and materializes the list.
 */
using MusicCleaner.Core.Models;

namespace MusicCleaner.Infrastructure.Repairs;

internal static class RepairExecutionCatalog
{
    /// <summary>
    /// A record qualifies if any one of its issues matches, so UpgradeCoverArt takes a record with
    /// only LowQualityCoverArt; input order is kept.
    /// </summary>
    public static IReadOnlyList<MusicFileRecord> GetEligibleRecords(
        RepairActionType actionType,
        IEnumerable<MusicFileRecord> records,
        int? limit)
    {
        // Lyrics, Cover, Filename and Folder also need the dependency policy to allow the action;
        // RefreshCoreMetadata takes every record; unknown actions get none.
        IEnumerable<MusicFileRecord> filtered = actionType switch
        {
            RepairActionType.FixId3Info => records.Where(record => record.Issues.Any(issue => issue.Category is IssueCategory.MissingSongInfo)),
            RepairActionType.RefreshSongInfo => records,
            RepairActionType.FixLyrics => records.Where(record =>
                MusicCleaner.Core.Services.RepairActionDependencyPolicy.CanRunAction(record, actionType) &&
                record.Issues.Any(issue => issue.Category is IssueCategory.MissingLyrics)),
            RepairActionType.UpgradeCoverArt => records.Where(record =>
                MusicCleaner.Core.Services.RepairActionDependencyPolicy.CanRunAction(record, actionType) &&
                record.Issues.Any(issue => issue.Category is IssueCategory.MissingCoverArt or IssueCategory.LowQualityCoverArt)),
            RepairActionType.NormalizeVolume => records.Where(record => record.Issues.Any(issue => issue.Category is IssueCategory.VolumeNotUnified)),
            RepairActionType.RenameFiles => records.Where(record =>
                MusicCleaner.Core.Services.RepairActionDependencyPolicy.CanRunAction(record, actionType) &&
                record.Issues.Any(issue => issue.Category is IssueCategory.FilenameIssues)),
            RepairActionType.OrganizeLibrary => records.Where(record =>
                MusicCleaner.Core.Services.RepairActionDependencyPolicy.CanRunAction(record, actionType) &&
                record.Issues.Any(issue => issue.Category is IssueCategory.DirectoryIssues)),
            _ => Array.Empty<MusicFileRecord>()
        };

        // Deduplication runs before the limit, so the limit counts distinct files.
        return GetDistinctRecords(filtered, limit);
    }

    /// <summary>
    /// A null limit returns every distinct record and a limit of 0 returns an empty list; e.g.
    /// paths "A.mp3", "a.mp3", "B.mp3" with limit 2 give the first A record and the B record.
    /// </summary>
    public static IReadOnlyList<MusicFileRecord> GetDistinctRecords(IEnumerable<MusicFileRecord> records, int? limit)
    {
        IEnumerable<MusicFileRecord> distinctRecords = DistinctByFilePath(records);
        // Without ToList the lazy filter would be re-run on each enumeration.
        return limit.HasValue ? distinctRecords.Take(limit.Value).ToList() : distinctRecords.ToList();
    }

    /// <summary>
    /// Any action not listed falls back to the default title key rather than throwing.
    /// </summary>
    public static string GetExecutionTitle(RepairActionType actionType) => actionType switch
    {
        RepairActionType.FixId3Info => Localization.LanguageCatalog.Get("repair.result_title.id3"),
        RepairActionType.RefreshSongInfo => Localization.LanguageCatalog.Get("repair.result_title.refresh"),
        RepairActionType.FixLyrics => Localization.LanguageCatalog.Get("repair.result_title.lyrics"),
        RepairActionType.UpgradeCoverArt => Localization.LanguageCatalog.Get("repair.result_title.cover"),
        RepairActionType.NormalizeVolume => Localization.LanguageCatalog.Get("repair.result_title.volume"),
        RepairActionType.RenameFiles => Localization.LanguageCatalog.Get("repair.result_title.filename"),
        RepairActionType.OrganizeLibrary => Localization.LanguageCatalog.Get("repair.result_title.folder"),
        _ => Localization.LanguageCatalog.Get("repair.result_title.default")
    };

    /// <summary>
    /// Keeps the first record per path, ignoring case; records with a blank path are all kept,
    /// since there is no path to compare.
    /// </summary>
    private static IEnumerable<MusicFileRecord> DistinctByFilePath(IEnumerable<MusicFileRecord> records)
    {
        // The set is created per enumeration, so duplicates are only detected within one call and
        // nothing carries over between calls.
        var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var record in records)
        {
            // Add returns false for a path already seen, dropping later duplicates; the
            // short-circuit keeps blank paths out of the set.
            if (string.IsNullOrWhiteSpace(record.FilePath) || seenPaths.Add(record.FilePath))
            {
                // Yielding lazily lets Take stop reading the input once enough distinct records
                // have been produced.
                yield return record;
            }
        }
    }
}
