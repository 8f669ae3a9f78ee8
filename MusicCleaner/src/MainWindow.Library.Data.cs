/*
 * Defines two immutable records for refreshing one library record. The first bundles the inputs:
 * the scan result, per-path live status, the cover image cache with its in-flight loads, the scan
 * mode, selection count, settings and file name template. The second holds the resolved path with
 * the current and rescanned records.
 */
using MusicCleaner.Core.Models;

namespace MusicCleaner;

internal sealed record LibraryRecordRefreshContext(
    ScanResult ScanResult,
    IDictionary<string, LibraryLiveTrackStatus> LiveTrackStatuses,
    IDictionary<string, System.Windows.Media.ImageSource> CoverImageCache,
    ISet<string> CoverLoadsInFlight,
    string ScanProgressMode,
    int SelectedFileCount,
    ImportCheckSettings ImportCheckSettings,
    FolderOrganizationSettings FolderOrganizationSettings,
    string FileNameTemplate);

internal sealed record LibraryRecordRefreshResult(
    string ResolvedPath,
    MusicFileRecord? CurrentRecord,
    MusicFileRecord? RescannedRecord)
{
    /// <summary>
    /// A blank path and no records, for when nothing could be resolved.
    /// </summary>
    public static LibraryRecordRefreshResult Empty { get; } = new(string.Empty, CurrentRecord: null, RescannedRecord: null);
}
