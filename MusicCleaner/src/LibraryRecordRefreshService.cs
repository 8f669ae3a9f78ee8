/*
 * Updates one library record after a repair or an edit by rescanning that single file and placing
 * the result into the shared ScanResult carried by the context. After a repair, the post-repair
 * path is resolved and the live track status is moved to it. On success, cached covers for both
 * paths are cleared, the file is rescanned, and the new record replaces the old one. If no rescan
 * happens or the rescan fails, the store's remembered scan state is applied to the existing record
 * instead. The context's collections are changed in place; only the in-flight cover set is
 * accessed under a lock.
 */
using MusicCleaner.Core.Models;
using MusicCleaner.Infrastructure.Library;
using MusicCleaner.Infrastructure.Scanning;
using System.IO;
using System.Windows.Media;

namespace MusicCleaner;

internal sealed class LibraryRecordRefreshService
{
    /// <summary>
    /// Used only to rescan a single file.
    /// </summary>
    private readonly MusicLibraryScanner _scanner;
    /// <summary>
    /// Its stored record for a path is invalidated before each rescan, and it supplies remembered
    /// state when no fresh record is available.
    /// </summary>
    private readonly LocalMusicLibraryStore _libraryStore;

    public LibraryRecordRefreshService(MusicLibraryScanner scanner, LocalMusicLibraryStore libraryStore)
    {
        _scanner = scanner;
        _libraryStore = libraryStore;
    }

    /// <summary>
    /// Prefers the result's TargetFilePath, for example the new location of a renamed or moved
    /// file, and uses FilePath when the target path is blank. If both are blank, nothing is touched
    /// and Empty is returned.
    /// </summary>
    public async Task<LibraryRecordRefreshResult> RefreshAfterRepairAsync(
        LibraryRecordRefreshContext context,
        string originalFilePath,
        RepairExecutionItemResult result)
    {
        string? resolvedPath = string.IsNullOrWhiteSpace(result.TargetFilePath) ? result.FilePath : result.TargetFilePath;
        if (string.IsNullOrWhiteSpace(resolvedPath))
        {
            return LibraryRecordRefreshResult.Empty;
        }

        // Moving the status first means that later lookups under the resolved path find the status
        // that belonged to the file before the repair.
        MoveLiveTrackStatus(context.LiveTrackStatuses, originalFilePath, resolvedPath);

        // Looks up by the original path first, then by the resolved path. This is the record from
        // before the refresh, which is returned to the caller.
        var record = FindLibrarySourceRecord(context.ScanResult, originalFilePath)
            ?? FindLibrarySourceRecord(context.ScanResult, resolvedPath);
        if (result.Status == RepairExecutionStatus.Succeeded)
        {
            InvalidateCoverCaches(context.CoverImageCache, context.CoverLoadsInFlight, originalFilePath, resolvedPath);
        }

        // Only a succeeded repair triggers a rescan. Any other status leaves updatedRecord null
        // and takes the remembered-state branch.
        MusicFileRecord? updatedRecord = result.Status == RepairExecutionStatus.Succeeded
            ? await TryScanSingleRecordAsync(
                resolvedPath,
                context.ScanProgressMode,
                context.SelectedFileCount,
                context.ImportCheckSettings,
                context.FolderOrganizationSettings,
                context.FileNameTemplate)
            : null;
        if (updatedRecord is not null)
        {
            ReplaceLibrarySourceRecord(context.ScanResult, originalFilePath, updatedRecord);
        }
        else if (record is not null)
        {
            // Reached when the repair did not succeed or the rescan returned null. The remembered
            // state is applied to the existing record in place.
            ApplyRememberedRepairState(context, record);
        }

        return new LibraryRecordRefreshResult(resolvedPath, record, updatedRecord);
    }

    /// <summary>
    /// Uses the same path before and after. Returns null, leaving ScanResult unchanged, if the file
    /// is missing or the scan fails. The cover caches are cleared either way.
    /// </summary>
    public async Task<MusicFileRecord?> RefreshEditedRecordAsync(LibraryRecordRefreshContext context, string filePath)
    {
        InvalidateCoverCaches(context.CoverImageCache, context.CoverLoadsInFlight, filePath, filePath);
        MusicFileRecord? updatedRecord = await TryScanSingleRecordAsync(
            filePath,
            context.ScanProgressMode,
            context.SelectedFileCount,
            context.ImportCheckSettings,
            context.FolderOrganizationSettings,
            context.FileNameTemplate);
        if (updatedRecord is not null)
        {
            ReplaceLibrarySourceRecord(context.ScanResult, filePath, updatedRecord);
        }

        return updatedRecord;
    }

    /// <summary>
    /// Returns null for a blank or missing path and for any exception thrown during the scan. Since
    /// only one path is scanned, the first file in the result is taken.
    /// </summary>
    private async Task<MusicFileRecord?> TryScanSingleRecordAsync(
        string filePath,
        string scanProgressMode,
        int selectedFileCount,
        ImportCheckSettings importCheckSettings,
        FolderOrganizationSettings folderOrganizationSettings,
        string fileNameTemplate)
    {
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            return null;
        }

        try
        {
            // Dropping the store's entry for this path before scanning makes the scan read the
            // file instead of reusing the stored record.
            _libraryStore.InvalidateScanRecord(filePath);
            var scanResult = await _scanner.ScanAsync(
                filePath,
                ScanWorkflowSettingsFactory.BuildScanOptions(
                    scanProgressMode,
                    selectedFileCount,
                    importCheckSettings,
                    folderOrganizationSettings,
                    fileNameTemplate));
            return scanResult.Files.FirstOrDefault();
        }
        catch
        {
            return null;
        }
    }

    private void ApplyRememberedRepairState(LibraryRecordRefreshContext context, MusicFileRecord record)
    {
        _libraryStore.ApplyRememberedScanState(
            record,
            ScanWorkflowSettingsFactory.BuildScanOptions(
                context.ScanProgressMode,
                context.SelectedFileCount,
                context.ImportCheckSettings,
                context.FolderOrganizationSettings,
                context.FileNameTemplate));
    }

    /// <summary>
    /// Clears the original path, and also the resolved path when it differs, comparing without
    /// regard to case.
    /// </summary>
    private static void InvalidateCoverCaches(
        IDictionary<string, ImageSource?> coverImageCache,
        ISet<string> coverLoadsInFlight,
        string originalPath,
        string resolvedPath)
    {
        RemoveCachedCover(coverImageCache, coverLoadsInFlight, originalPath);
        if (!string.Equals(originalPath, resolvedPath, StringComparison.OrdinalIgnoreCase))
        {
            RemoveCachedCover(coverImageCache, coverLoadsInFlight, resolvedPath);
        }
    }

    private static void RemoveCachedCover(
        IDictionary<string, ImageSource?> coverImageCache,
        ISet<string> coverLoadsInFlight,
        string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return;
        }

        coverImageCache.Remove(filePath);
        // The in-flight set is locked on itself. The cache dictionary above is changed without a
        // lock.
        lock (coverLoadsInFlight)
        {
            coverLoadsInFlight.Remove(filePath);
        }
    }

    /// <summary>
    /// Matches the exact path text, ignoring case only. Unlike LibraryRecordPathHelper, it does not
    /// normalize the path, so a relative path and its absolute form do not match.
    /// </summary>
    private static MusicFileRecord? FindLibrarySourceRecord(ScanResult scanResult, string? filePath)
    {
        if (scanResult is null || string.IsNullOrWhiteSpace(filePath))
        {
            return null;
        }

        return scanResult.Files.FirstOrDefault(file =>
            string.Equals(file.FilePath, filePath, StringComparison.OrdinalIgnoreCase));
    }

    private static void ReplaceLibrarySourceRecord(
        ScanResult scanResult,
        string originalPath,
        MusicFileRecord updatedRecord)
    {
        if (scanResult is null)
        {
            return;
        }

        // Replaces the record first, then removes duplicates; that removal keeps the last
        // occurrence of each path.
        LibraryRecordPathHelper.ReplaceRecordByPath(scanResult.Files, originalPath, updatedRecord);
        LibraryRecordPathHelper.NormalizeUniqueFilePaths(scanResult.Files);
    }

    /// <summary>
    /// Moves the status only when the two paths differ and the resolved path has no status yet.
    /// Otherwise the original entry is left where it is.
    /// </summary>
    private static void MoveLiveTrackStatus(
        IDictionary<string, LibraryLiveTrackStatus> liveTrackStatuses,
        string originalPath,
        string resolvedPath)
    {
        if (string.IsNullOrWhiteSpace(originalPath) || string.IsNullOrWhiteSpace(resolvedPath)
            || string.Equals(originalPath, resolvedPath, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        if (liveTrackStatuses.TryGetValue(originalPath, out LibraryLiveTrackStatus status) && !liveTrackStatuses.ContainsKey(resolvedPath))
        {
            liveTrackStatuses[resolvedPath] = status;
            liveTrackStatuses.Remove(originalPath);
        }
    }
}
