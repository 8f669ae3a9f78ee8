using System.IO;
using MusicCleaner.Core.Models;
using MusicCleaner.Localization;

namespace MusicCleaner;

/// <summary>
/// Deletes the duplicate copies the user ticked. Groups come from Core's DuplicateDetectionService;
/// this part only removes files, by moving them to the Recycle Bin so a wrong choice can be undone
/// there.
/// </summary>
internal static class DuplicateReviewService
{
    /// <summary>
    /// Never throws: each file yields one row, with the localized "deleted" status when it went to
    /// the Recycle Bin and "failed" otherwise, so one locked file does not stop the rest. The caller
    /// recognises deleted rows by that status text.
    /// </summary>
    public static Task<IReadOnlyList<ActionRow>> DeleteSelectedAsync(IReadOnlyList<DuplicateMatchItem> items)
    {
        return Task.Run<IReadOnlyList<ActionRow>>(() =>
        {
            var rows = new List<ActionRow>();
            foreach (var record in items.Select(item => item.Record))
            {
                try
                {
                    if (!File.Exists(record.FilePath))
                    {
                        rows.Add(BuildRow(record, "result.status.failed", LanguageCatalog.Get("library.recycle.result.summary.missing")));
                        continue;
                    }

                    Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(
                        record.FilePath,
                        Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                        Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
                    rows.Add(BuildRow(record, "duplicates.result.status.deleted", LanguageCatalog.Get("library.recycle.result.summary.deleted")));
                }
                catch (Exception ex)
                {
                    rows.Add(BuildRow(record, "result.status.failed", LanguageCatalog.Format("library.recycle.result.summary.failed", ex.Message)));
                }
            }

            return rows;
        });
    }

    private static ActionRow BuildRow(MusicFileRecord record, string statusKey, string summary)
        => new(record.FileName, LanguageCatalog.Get(statusKey), summary, string.Empty, record.FilePath, string.Empty);
}
