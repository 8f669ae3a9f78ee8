/*
 * Runs a CUE split plan through ffmpeg and handles the track context menu in the main window's
 * issue grid. A split reports progress to the busy overlay, rescans so the new files are imported,
 * then records history rows and shows a result banner or a failure dialog. The menu handlers
 * either pass the selection to ApplyRepairAsync, remove records from the library store and scan
 * result, or move files to the Recycle Bin on a worker thread. Each finished action writes the
 * shared _lastAction* fields and then calls UpdateLastActionUi. UpdateIssueDetailsContextMenuState
 * sets which menu items are enabled and gives disabled ones a tooltip; find and replace builds a
 * preview, asks for confirmation, then applies only to the tracks that change.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.VisualBasic.FileIO;
using MusicCleaner.Core.Models;
using MusicCleaner.Core.Scanning;
using MusicCleaner.Core.Workflow;
using MusicCleaner.Infrastructure.Exports;
using MusicCleaner.Infrastructure.Library;
using MusicCleaner.Localization;

namespace MusicCleaner;

public partial class MainWindow : Window
{
    /// <summary>
    /// The ffmpeg check runs before SetBusyState, so the early return leaves no busy overlay to
    /// clear.
    /// </summary>
    private async Task ExecuteCueSplitPlanAsync(CueSplitPlan plan)
    {
        var ffmpegAvailable = await _cueSplitExecutor.IsFfmpegAvailableAsync();
        if (!ffmpegAvailable)
        {
            AppMessageBox.Show(
                this,
                LanguageCatalog.Get("cue.split.ffmpeg_missing.body"),
                LanguageCatalog.Get("cue.split.ffmpeg_missing.title"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // Busy state is set before the try so that the finally always resets it; the cancel button
        // is hidden because the split is started with CancellationToken.None.
        SetBusyState(
            isBusy: true,
            busyText: LanguageCatalog.Format("cue.split.busy", plan.Tracks.Count),
            showCancelButton: false,
            showProgressPanel: true,
            enableScanButton: false);

        try
        {
            // Shows 0 of the track count before the executor sends its first progress report.
            UpdateBusyOverlayProgress(
                title: LanguageCatalog.Get("cue.split.progress.title"),
                detail: LanguageCatalog.Get("cue.split.progress.preparing"),
                processed: 0,
                total: plan.Tracks.Count);

            var progress = new CallbackProgress<CueSplitProgress>(info =>
            {
                // Progress reports go through Dispatcher.Invoke because the overlay controls may
                // only be touched on the UI thread; Invoke is synchronous, so the reporting code
                // waits until the overlay has been updated.
                Dispatcher.Invoke(() =>
                {
                    UpdateBusyOverlayProgress(
                        title: LanguageCatalog.Get("cue.split.progress.title"),
                        detail: LanguageCatalog.Get("cue.split.progress.detail"),
                        processed: info.ProcessedCount,
                        total: info.TotalCount,
                        currentFile: info.CurrentTrackTitle);
                });
            });

            var result = await _cueSplitExecutor.SplitAsync(plan, progress, CancellationToken.None);
            // Keeps the output paths of successful tracks only, with duplicates merged
            // case-insensitively, so "A.flac" and "a.flac" count as one file to import.
            var splitOutputPaths = result.Tracks
                .Where(track => track.Success)
                .Select(track => track.OutputPath)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // ImportCueSplitOutputsAsync also returns on an empty list; checking here avoids the
            // call when no file was created.
            if (splitOutputPaths.Count > 0)
            {
                await ImportCueSplitOutputsAsync(splitOutputPaths);
            }

            // The history rows list every track, failed ones included, while the summary text
            // switches between the success and partial keys on FailureCount; the action is marked
            // as not undoable.
            _lastActionRows = BuildCueSplitActionRows(result);
            _lastActionTitle = LanguageCatalog.Get("cue.split.history.title");
            _lastActionSummary = result.FailureCount == 0
                ? LanguageCatalog.Format("cue.split.history.summary.success", result.SuccessCount)
                : LanguageCatalog.Format("cue.split.history.summary.partial", result.SuccessCount, result.FailureCount);
            _lastActionCompletedAt = DateTimeOffset.Now;
            _lastActionCanUndo = false;
            _lastActionKind = LastActionKind.SingleAction;
            UpdateLastActionUi();
            ShowStep(AppStep.Results);

            // Full success shows the banner with an open-folder action, and the return skips the
            // failure dialog.
            if (result.FailureCount == 0)
            {
                ShowStatusBanner(
                    LanguageCatalog.Get("cue.split.result.success.title"),
                    LanguageCatalog.Format("cue.split.result.success.detail", result.SuccessCount, plan.OutputDirectory),
                    "#EEF8F0",
                    "#C7DEC9",
                    actionText: LanguageCatalog.Get("cue.split.result.open_folder"),
                    actionTargetPath: plan.OutputDirectory);
                return;
            }

            // The open-folder action is offered only if at least one track succeeded; with 0
            // successes and 3 failures the banner has no action.
            ShowStatusBanner(
                LanguageCatalog.Get("cue.split.result.partial.title"),
                LanguageCatalog.Format("cue.split.result.partial.detail", result.SuccessCount, result.FailureCount),
                "#FFF6E8",
                "#E7D2AA",
                actionText: result.SuccessCount > 0 ? LanguageCatalog.Get("cue.split.result.open_folder") : null,
                actionTargetPath: result.SuccessCount > 0 ? plan.OutputDirectory : null);

            // The dialog lists at most 8 failed tracks; with 12 failures it still reports 12 in
            // the counts but shows only 8 lines.
            var failedLines = result.Tracks
                .Where(track => !track.Success)
                .Take(8)
                .Select(track => LanguageCatalog.Format("cue.split.result.failure.line", track.TrackNumber, track.Title, track.Message));
            AppMessageBox.Show(
                this,
                LanguageCatalog.Format("cue.split.result.partial.dialog", result.SuccessCount, result.FailureCount, string.Join(Environment.NewLine, failedLines)),
                LanguageCatalog.Get("cue.split.result.partial.dialog_title"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
        finally
        {
            // Runs on every exit from the try: the success return, the partial path, or an
            // exception thrown by the split or the import.
            SetBusyState(false, showProgressPanel: false);
        }
    }

    /// <summary>
    /// Builds one row per track in result order; the file name comes from OutputPath even for a
    /// failed track, and the failed detail adds the track's message.
    /// </summary>
    private static IReadOnlyList<ActionRow> BuildCueSplitActionRows(CueSplitResult result)
    {
        return result.Tracks.Select(track => new ActionRow(
                Path.GetFileName(track.OutputPath),
                LanguageCatalog.Get(track.Success ? "cue.split.history.status.created" : "cue.split.history.status.failed"),
                track.Success
                    ? LanguageCatalog.Get("cue.split.history.item.created")
                    : LanguageCatalog.Get("cue.split.history.item.failed"),
                track.Success
                    ? LanguageCatalog.Format("cue.split.history.item.detail.success", track.SourceAudioPath, track.OutputPath)
                    : LanguageCatalog.Format("cue.split.history.item.detail.failed", track.SourceAudioPath, track.OutputPath, track.Message),
                track.SourceAudioPath,
                track.OutputPath,
                track.SourceAudioPath))
            .ToList();
    }

    /// <summary>
    /// An empty list returns before the flag is set, so a call that imports nothing leaves
    /// _suppressCueDiscoveryBannerOnce unchanged.
    /// </summary>
    private async Task ImportCueSplitOutputsAsync(IReadOnlyList<string> outputPaths)
    {
        if (outputPaths.Count == 0)
        {
            return;
        }

        // The flag is set before RunScanAsync so it is already in place while the rescan runs.
        _suppressCueDiscoveryBannerOnce = true;

        // With no folder selected, the new outputs are appended to _selectedFiles with
        // case-insensitive duplicates merged; with a folder selected, the file list is left as it
        // is.
        if (string.IsNullOrWhiteSpace(_selectedPath))
        {
            _selectedFiles = _selectedFiles
                .Concat(outputPaths)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        // The step is not changed after the scan because ExecuteCueSplitPlanAsync shows the
        // Results step itself once history is recorded.
        await RunScanAsync(preserveLibraryView: false, showStepAfterScan: false);
    }

    /// <summary>
    /// Each of these async void handlers passes the current selection to ApplyRepairAsync with one
    /// fixed repair type.
    /// </summary>
    private async void FixSelectedTrackId3MenuItem_Click(object sender, RoutedEventArgs e)
    {
        await ApplyRepairAsync(RepairActionType.FixId3Info, GetSelectedLibraryRecords());
    }

    private async void RefreshSelectedTrackOnlineMenuItem_Click(object sender, RoutedEventArgs e)
    {
        await ApplyRepairAsync(RepairActionType.RefreshSongInfo, GetSelectedLibraryRecords());
    }

    private async void FixSelectedTrackLyricsMenuItem_Click(object sender, RoutedEventArgs e)
    {
        await ApplyRepairAsync(RepairActionType.FixLyrics, GetSelectedLibraryRecords());
    }

    private async void FixSelectedTrackCoverMenuItem_Click(object sender, RoutedEventArgs e)
    {
        await ApplyRepairAsync(RepairActionType.UpgradeCoverArt, GetSelectedLibraryRecords());
    }

    private async void FixSelectedTrackVolumeMenuItem_Click(object sender, RoutedEventArgs e)
    {
        await ApplyRepairAsync(RepairActionType.NormalizeVolume, GetSelectedLibraryRecords());
    }

    private void OpenSelectedTrackFolderMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // Uses the single selected record; nothing happens when there is none.
        var record = GetSelectedLibraryRecord();
        if (record is null)
        {
            return;
        }

        OpenFileLocation(record.FilePath);
    }

    /// <summary>
    /// Removes records from the library store and the current scan result only; no file on disk is
    /// touched here.
    /// </summary>
    private void RemoveSelectedTracksFromLibraryMenuItem_Click(object sender, RoutedEventArgs e)
    {
        var records = GetSelectedLibraryRecords();
        if (records.Count == 0)
        {
            return;
        }

        var result = AppMessageBox.Show(
            this,
            LanguageCatalog.Format("library.remove.confirm.body", records.Count),
            LanguageCatalog.Get("library.remove.confirm.title"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (result != MessageBoxResult.Yes)
        {
            return;
        }

        // Blank paths are dropped and case-insensitive duplicates merged before the store is asked
        // to remove them.
        var pathsToRemove = records
            .Select(record => record.FilePath)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        _localLibraryStore.RemoveRecords(pathsToRemove);
        RemoveDeletedRecordsFromScanResult(pathsToRemove);

        // The view is refreshed before the session is saved, so the saved session already lacks
        // the removed tracks.
        RefreshLibraryAfterDuplicateCleanup();
        SaveCurrentLibrarySession();

        // Rows are built from the selected records rather than from pathsToRemove, so there is one
        // row per selected record and the count in the summary and banner comes from these rows.
        var rows = records
            .Select(record => new ActionRow(
                record.FileName,
                LanguageCatalog.Get("library.remove.result.status.removed"),
                LanguageCatalog.Get("library.remove.result.summary.removed"),
                record.FilePath,
                record.FilePath,
                string.Empty))
            .ToList();

        _lastActionRows = rows;
        _lastActionTitle = LanguageCatalog.Get("library.remove.results.title");
        _lastActionSummary = LanguageCatalog.Format("library.remove.results.summary", rows.Count);
        _lastActionCompletedAt = DateTimeOffset.Now;
        _lastActionCanUndo = false;
        _lastActionKind = LastActionKind.SingleAction;
        UpdateLastActionUi();

        ShowStatusBanner(
            LanguageCatalog.Get("library.remove.banner.title"),
            LanguageCatalog.Format("library.remove.banner.detail", rows.Count),
            "#EAF1FD",
            "#B8CAE6");
    }

    private async void MoveSelectedTracksToRecycleBinMenuItem_Click(object sender, RoutedEventArgs e)
    {
        var records = GetSelectedLibraryRecords();
        if (records.Count == 0)
        {
            return;
        }

        var result = AppMessageBox.Show(
            this,
            LanguageCatalog.Format("library.recycle.confirm.body", records.Count),
            LanguageCatalog.Get("library.recycle.confirm.title"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        if (result != MessageBoxResult.Yes)
        {
            return;
        }

        // The cancel button reads _scanCancellation. A scan left running in the background keeps
        // its own source, which then also stops this run; only a source made here is released.
        var ownsCancellation = _scanCancellation is null;
        // Reuses a running scan's source or creates one; the token is read once so the worker
        // keeps the same token even if the field changes later.
        _scanCancellation ??= new CancellationTokenSource();
        var cancellationToken = _scanCancellation.Token;
        try
        {
            SetBusyState(
                true,
                LanguageCatalog.Get("library.recycle.busy"),
                showCancelButton: true,
                showProgressPanel: false,
                enableScanButton: false);

            // The moves run on a worker thread so the UI stays responsive; the method returns rows
            // and does not throw for single files.
            var rows = await Task.Run(() => MoveLibraryRecordsToRecycleBin(records, cancellationToken));
            // Deleted rows are found by comparing Status to the same localized text the worker
            // writes, so the two must keep using the same key.
            var deletedCount = rows.Count(row => row.Status == LanguageCatalog.Get("duplicates.result.status.deleted"));
            // Cast<string> narrows FilePath to non-null strings after the blank-path filter.
            var deletedPaths = rows
                .Where(row => row.Status == LanguageCatalog.Get("duplicates.result.status.deleted"))
                .Select(row => row.FilePath)
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Cast<string>()
                .ToList();
            // Only paths that were actually recycled leave the store and scan result; missing or
            // failed files stay listed.
            _localLibraryStore.RemoveRecords(deletedPaths);
            RemoveDeletedRecordsFromScanResult(deletedPaths);
            RefreshLibraryAfterDuplicateCleanup();
            SaveCurrentLibrarySession();

            _lastActionRows = rows;
            _lastActionTitle = LanguageCatalog.Get("library.recycle.results.title");
            _lastActionSummary = LanguageCatalog.Format("library.recycle.results.summary", deletedCount);
            _lastActionCompletedAt = DateTimeOffset.Now;
            _lastActionCanUndo = false;
            _lastActionKind = LastActionKind.SingleAction;
            UpdateLastActionUi();

            ShowStatusBanner(
                LanguageCatalog.Get("library.recycle.banner.title"),
                LanguageCatalog.Format("library.recycle.banner.detail", deletedCount),
                "#EAF1FD",
                "#B8CAE6");
        }
        finally
        {
            // Only a source created by this handler is disposed and cleared; a scan's own source
            // is left for the scan.
            if (ownsCancellation)
            {
                _scanCancellation?.Dispose();
                _scanCancellation = null;
            }

            SetBusyState(false, showProgressPanel: false);
        }
    }

    /// <summary>
    /// Runs on a worker thread and never throws: each file reached yields exactly one row, Deleted
    /// or Failed, so one locked or missing file does not stop the rest of the batch. On cancel the
    /// files not yet reached are left in place with no row.
    /// </summary>
    private static IReadOnlyList<ActionRow> MoveLibraryRecordsToRecycleBin(IReadOnlyList<MusicFileRecord> records, CancellationToken cancellationToken)
    {
        var rows = new List<ActionRow>();

        foreach (var record in records)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                break;
            }

            try
            {
                // A file that no longer exists gets a Failed row with the missing summary and is
                // not passed to DeleteFile.
                if (!File.Exists(record.FilePath))
                {
                    rows.Add(new ActionRow(
                        record.FileName,
                        LanguageCatalog.Get("result.status.failed"),
                        LanguageCatalog.Get("library.recycle.result.summary.missing"),
                        record.FilePath,
                        record.FilePath,
                        string.Empty));
                    continue;
                }

                // SendToRecycleBin moves the file instead of deleting it permanently;
                // OnlyErrorDialogs hides the progress UI and shows only error dialogs.
                Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(
                    record.FilePath,
                    Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                    Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
                rows.Add(new ActionRow(
                    record.FileName,
                    LanguageCatalog.Get("duplicates.result.status.deleted"),
                    LanguageCatalog.Get("library.recycle.result.summary.deleted"),
                    record.FilePath,
                    record.FilePath,
                    string.Empty));
            }
            catch (Exception ex)
            {
                // Any exception for this file becomes a Failed row carrying its message, and the
                // loop moves on to the next record.
                rows.Add(new ActionRow(
                    record.FileName,
                    LanguageCatalog.Get("result.status.failed"),
                    LanguageCatalog.Format("library.recycle.result.summary.failed", ex.Message),
                    record.FilePath,
                    record.FilePath,
                    string.Empty));
            }
        }

        return rows;
    }

    private void UpdateIssueDetailsContextMenuState()
    {
        // Selected issue rows are merged by file path case-insensitively, so two issue rows for
        // one track give a count of 1 and the single-track items stay enabled.
        var selectedRecords = IssueDetailsGrid.SelectedItems
            .OfType<IssueRow>()
            .Select(row => row.SourceRecord)
            .DistinctBy(record => record.FilePath, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var count = selectedRecords.Count;
        var hasSelection = count > 0;
        var isSingleSelection = count == 1;

        // Each item gets an enabled flag and a tooltip key that is used only while the item is
        // disabled; with a selection, the key explains why no selected record qualifies.
        SetContextMenuItemState(
            PreviewSelectedRenameMenuItem,
            hasSelection && selectedRecords.Any(record => CanOfferContextMenuAction(record, RepairActionType.RenameFiles)),
            hasSelection ? "context.menu.disabled.no_filename_changes" : "context.menu.disabled.select_tracks");
        SetContextMenuItemState(
            PreviewSelectedOrganizeMenuItem,
            hasSelection && selectedRecords.Any(record => CanOfferContextMenuAction(record, RepairActionType.OrganizeLibrary)),
            hasSelection ? "context.menu.disabled.no_folder_changes" : "context.menu.disabled.select_tracks");
        // Open folder, edit and copy ID3 need exactly one track; selecting two distinct files
        // disables them.
        SetContextMenuItemState(
            OpenSelectedTrackFolderMenuItem,
            isSingleSelection,
            "context.menu.disabled.single_track_only");
        SetContextMenuItemState(
            ExportCompatibleCopiesMenuItem,
            hasSelection,
            "context.menu.disabled.select_tracks");
        SetContextMenuItemState(
            EditSelectedTrackMenuItem,
            isSingleSelection,
            "context.menu.disabled.single_track_only");
        SetContextMenuItemState(
            CopyId3InfoMenuItem,
            isSingleSelection,
            "context.menu.disabled.single_track_only");
        // Paste needs both a selection and metadata copied earlier into _copiedId3Metadata.
        SetContextMenuItemState(
            PasteId3InfoMenuItem,
            hasSelection && _copiedId3Metadata is not null,
            hasSelection ? "context.menu.disabled.copy_first" : "context.menu.disabled.select_tracks");
        SetContextMenuItemState(
            BatchEditId3MenuItem,
            hasSelection,
            "context.menu.disabled.select_tracks");
        SetContextMenuItemState(
            ApplyTrackSequenceMenuItem,
            hasSelection,
            hasSelection ? "context.menu.disabled.track_sequence" : "context.menu.disabled.select_tracks");
        SetContextMenuItemState(
            FindReplaceTextMenuItem,
            hasSelection,
            "context.menu.disabled.select_tracks");
        // The online repairs get their disabled tooltip from GetOnlineDisabledToolTipKey, so a
        // cooldown reason can replace the generic message.
        SetContextMenuItemState(
            FixSelectedTrackId3MenuItem,
            hasSelection && selectedRecords.Any(record => CanOfferContextMenuAction(record, RepairActionType.FixId3Info)),
            hasSelection
                ? GetOnlineDisabledToolTipKey(RepairActionType.FixId3Info, selectedRecords, "context.menu.disabled.no_song_info_fix")
                : "context.menu.disabled.select_tracks");
        SetContextMenuItemState(
            FixSelectedTrackLyricsMenuItem,
            hasSelection && selectedRecords.Any(record => CanOfferContextMenuAction(record, RepairActionType.FixLyrics)),
            hasSelection
                ? GetOnlineDisabledToolTipKey(RepairActionType.FixLyrics, selectedRecords, "context.menu.disabled.no_lyrics_fix")
                : "context.menu.disabled.select_tracks");
        SetContextMenuItemState(
            FixSelectedTrackCoverMenuItem,
            hasSelection && selectedRecords.Any(record => CanOfferContextMenuAction(record, RepairActionType.UpgradeCoverArt)),
            hasSelection
                ? GetOnlineDisabledToolTipKey(RepairActionType.UpgradeCoverArt, selectedRecords, "context.menu.disabled.no_cover_fix")
                : "context.menu.disabled.select_tracks");
        SetContextMenuItemState(
            FixSelectedTrackVolumeMenuItem,
            hasSelection && selectedRecords.Any(record => CanOfferContextMenuAction(record, RepairActionType.NormalizeVolume)),
            hasSelection ? "context.menu.disabled.no_volume_fix" : "context.menu.disabled.select_tracks");
        // Refresh decides eligibility with HasRefreshableSelection instead of a
        // CanOfferContextMenuAction check per record.
        SetContextMenuItemState(
            RefreshSelectedTrackOnlineMenuItem,
            hasSelection && HasRefreshableSelection(selectedRecords),
            hasSelection ? GetOnlineDisabledToolTipKey(RepairActionType.RefreshSongInfo, selectedRecords, "context.menu.disabled.already_refreshed") : "context.menu.disabled.select_tracks");
        SetContextMenuItemState(
            RemoveSelectedTracksFromLibraryMenuItem,
            hasSelection,
            "context.menu.disabled.select_tracks");
        SetContextMenuItemState(
            MoveSelectedTracksToRecycleBinMenuItem,
            hasSelection,
            "context.menu.disabled.select_tracks");
    }

    /// <summary>
    /// Returns a cooldown key only when every record is on cooldown for the action; one record
    /// without a cooldown keeps the fallback. The Count check stops All from being true for an
    /// empty list. Action types with no cooldown key here, such as NormalizeVolume, also return the
    /// fallback.
    /// </summary>
    private string GetOnlineDisabledToolTipKey(
        RepairActionType actionType,
        IReadOnlyList<MusicFileRecord> records,
        string fallbackKey)
    {
        if (records.Count > 0 && records.All(record => HasManualOnlineCooldown(record.FilePath, actionType)))
        {
            return actionType switch
            {
                RepairActionType.FixId3Info or RepairActionType.RefreshSongInfo => "context.menu.disabled.cooldown.song_info_recent",
                RepairActionType.FixLyrics => "context.menu.disabled.cooldown.lyrics_recent",
                RepairActionType.UpgradeCoverArt => "context.menu.disabled.cooldown.cover_recent",
                _ => fallbackKey
            };
        }

        return fallbackKey;
    }

    /// <summary>
    /// The tooltip is cleared when the item is enabled, so an earlier disabled reason does not
    /// remain.
    /// </summary>
    private static void SetContextMenuItemState(MenuItem menuItem, bool isEnabled, string disabledToolTipKey)
    {
        menuItem.IsEnabled = isEnabled;
        menuItem.ToolTip = isEnabled ? null : LanguageCatalog.Get(disabledToolTipKey);
    }

    private async Task PreviewAndApplyFindReplaceAsync(
        IReadOnlyList<MusicFileRecord> records,
        FindReplaceTextRequest request)
    {
        // Validate returns a localization key for the error, or null when the request is usable.
        if (request.Validate() is { } validationError)
        {
            AppMessageBox.Show(
                this,
                LanguageCatalog.Get(validationError),
                LanguageCatalog.Get("find_replace.validation.title"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // The finally clears the busy state even if BuildPreview throws; the exception still
        // propagates afterward.
        SetBusyState(true, LanguageCatalog.Format("find_replace.busy.preview", records.Count), showCancelButton: false, showProgressPanel: true);
        FindReplacePreviewResult preview;
        try
        {
            preview = await Task.Run(() => FindReplaceTextService.BuildPreview(records, request));
        }
        finally
        {
            SetBusyState(false);
        }

        // When nothing would change, the user sees how many tracks were checked, and no preview
        // window opens.
        if (preview.ChangedTrackCount == 0)
        {
            AppMessageBox.Show(
                this,
                LanguageCatalog.Format("find_replace.preview.empty.body", preview.CheckedTrackCount),
                LanguageCatalog.Get("find_replace.preview.empty.title"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        var previewWindow = new FindReplacePreviewWindow(preview)
        {
            Owner = this
        };
        // ShowDialog returns a nullable bool; anything other than true, such as closing the
        // window, leaves every file unchanged.
        if (previewWindow.ShowDialog() != true)
        {
            return;
        }

        var changedFilePathSet = preview.ChangedFilePaths;
        // Only records whose paths appear in the preview's changed set are applied; for example,
        // with 10 checked and 3 changed, ApplyFindReplaceAsync receives 3 records.
        var selectedRecords = records
            .Where(record => changedFilePathSet.Contains(record.FilePath, StringComparer.OrdinalIgnoreCase))
            .ToList();
        await ApplyFindReplaceAsync(selectedRecords, request);
    }
}
