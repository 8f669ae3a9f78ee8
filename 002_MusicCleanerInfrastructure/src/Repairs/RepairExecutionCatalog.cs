using MusicCleaner.Core.Models;

namespace MusicCleaner.Infrastructure.Repairs;

internal static class RepairExecutionCatalog
{
    public static IReadOnlyList<MusicFileRecord> GetEligibleRecords(
        RepairActionType actionType,
        IEnumerable<MusicFileRecord> records,
        int? limit)
    {
        // Lyrics, Cover, Filename and Folder also need the dependency policy to allow the action;
        // RefreshCoreMetadata takes every record; unknown actions get none.
        IEnumerable<MusicFileRecord> filtered = actionType switch
        {
            RepairActionType.Id3Tags => records.Where(record => record.Issues.Any(issue => issue.Category is IssueCategory.MissingMetadata)),
            RepairActionType.RefreshCoreMetadata => records,
            RepairActionType.Lyrics => records.Where(record =>
                MusicCleaner.Core.Services.RepairActionDependencyPolicy.CanRunAction(record, actionType) &&
                record.Issues.Any(issue => issue.Category is IssueCategory.MissingLyrics)),
            RepairActionType.Cover => records.Where(record =>
                MusicCleaner.Core.Services.RepairActionDependencyPolicy.CanRunAction(record, actionType) &&
                record.Issues.Any(issue => issue.Category is IssueCategory.MissingCover or IssueCategory.LowQualityCover)),
            RepairActionType.Volume => records.Where(record => record.Issues.Any(issue => issue.Category is IssueCategory.QualityIssue)),
            RepairActionType.Filename => records.Where(record =>
                MusicCleaner.Core.Services.RepairActionDependencyPolicy.CanRunAction(record, actionType) &&
                record.Issues.Any(issue => issue.Category is IssueCategory.FileNameConflict)),
            RepairActionType.Folder => records.Where(record =>
                MusicCleaner.Core.Services.RepairActionDependencyPolicy.CanRunAction(record, actionType) &&
                record.Issues.Any(issue => issue.Category is IssueCategory.FolderStructure)),
            _ => Array.Empty<MusicFileRecord>()
        };

        // Deduplication runs before the limit, so the limit counts distinct files.
        return GetDistinctRecords(filtered, limit);
    }

    public static IReadOnlyList<MusicFileRecord> GetDistinctRecords(IEnumerable<MusicFileRecord> records, int? limit)
    {
        IEnumerable<MusicFileRecord> distinctRecords = DistinctByFilePath(records);
        // Without ToList the lazy filter would be re-run on each enumeration.
        return limit.HasValue ? distinctRecords.Take(limit.Value).ToList() : distinctRecords.ToList();
    }

    public static string GetExecutionTitle(RepairActionType actionType) => actionType switch
    {
        RepairActionType.Id3Tags => Localization.LanguageCatalog.Get("repair.result_title.id3"),
        RepairActionType.RefreshCoreMetadata => Localization.LanguageCatalog.Get("repair.result_title.refresh"),
        RepairActionType.Lyrics => Localization.LanguageCatalog.Get("repair.result_title.lyrics"),
        RepairActionType.Cover => Localization.LanguageCatalog.Get("repair.result_title.cover"),
        RepairActionType.Volume => Localization.LanguageCatalog.Get("repair.result_title.volume"),
        RepairActionType.Filename => Localization.LanguageCatalog.Get("repair.result_title.filename"),
        RepairActionType.Folder => Localization.LanguageCatalog.Get("repair.result_title.folder"),
        _ => Localization.LanguageCatalog.Get("repair.result_title.default")
    };

    /// <summary>
    /// Keeps the first record per path, ignoring case; records with a blank path are all kept,
    /// since there is no path to compare.
    /// </summary>
    private static IEnumerable<MusicFileRecord> DistinctByFilePath(IEnumerable<MusicFileRecord> records)
    {
        var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var record in records)
        {
            if (string.IsNullOrWhiteSpace(record.FilePath) || seenPaths.Add(record.FilePath))
            {
                yield return record;
            }
        }
    }
}
