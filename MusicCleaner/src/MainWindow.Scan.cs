/*
 * Handles the scan side of the main window: it computes repair statistics per track and per
 * library, drives the scan progress panel and busy overlay, and runs full and incremental scans.
 * The scanner reports ScanProgressInfo through a CallbackProgress reporter.
 * QueueScanProgressUpdate merges these reports under _scanProgressDispatchLock and schedules at
 * most one pending flush, spaced at least 250 ms after the previous one. FlushScanProgressUpdate
 * then runs on the dispatcher, appends finished records and updates the _scanProgress* fields that
 * UpdateScanProgressTexts renders. A scan sets _scanProgressMode and _scanCancellation at its
 * start and clears both in its finally block, so the progress title logic can rely on them only
 * while a scan is running.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using MusicCleaner.Core.Models;
using MusicCleaner.Core.Services;
using MusicCleaner.Core.Workflow;
using MusicCleaner.Infrastructure.Scanning;
using Microsoft.Win32;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using MusicCleaner.Localization;
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace MusicCleaner;

public partial class MainWindow : Window
{
    /// <summary>
    /// Splits the distinct actionable actions into repair and cleanup counts using
    /// IsOrganizationAction. For example, one non-organization action and one organization action
    /// give repairActionCount 1 and cleanupActionCount 1, and the two counts always add up to the
    /// size of the set.
    /// </summary>
    private TrackRepairStatistics GetTrackRepairStatistics(MusicFileRecord record, string? filePath = null)
    {
        var actionTypes = GetTrackActionableActionTypes(record, filePath);
        var repairActionCount = actionTypes.Count(action => !IsOrganizationAction(action));
        var cleanupActionCount = actionTypes.Count(action => IsOrganizationAction(action));
        return new TrackRepairStatistics(actionTypes, repairActionCount, cleanupActionCount);
    }

    /// <summary>
    /// Maps each issue category to at most one repair action and keeps only the actions that can be
    /// run now. Several issues that map to the same action add it once. A non-null filePath
    /// replaces record.FilePath for the completion and manual-review lookups, so callers can pass a
    /// presentation copy of a record and still key those lookups on the source path.
    /// </summary>
    private IReadOnlySet<RepairActionType> GetTrackActionableActionTypes(MusicFileRecord record, string? filePath = null)
    {
        var actionTypes = new HashSet<RepairActionType>();
        var completedActions = GetEffectiveCompletedRepairActions(record, filePath ?? record.FilePath);
        foreach (var issue in record.Issues)
        {
            // Categories with no mapped action are skipped, and so are actions already completed
            // for this path, so re-running statistics after a repair drops that action.
            if (!TryGetRepairActionForCategory(issue.Category, out var action) || completedActions.Contains(action))
            {
                continue;
            }

            // An action is added only if all four checks pass: it is not under manual review, it
            // is not already collected, the dependency policy allows it for this record, and the
            // record has a candidate for it. The Contains check skips the policy and candidate
            // checks for an action that an earlier issue already added.
            if (!HasManualReviewRepairAction(filePath ?? record.FilePath, action)
                && !actionTypes.Contains(action)
                && RepairActionDependencyPolicy.CanRunAction(record, action)
                && HasActionableRepairCandidate(record, action))
            {
                actionTypes.Add(action);
            }
        }

        return actionTypes;
    }

    /// <summary>
    /// With no argument, this returns _libraryRepairStatisticsCache when it is set. An explicit
    /// record list is always recomputed, and the shown code does not write that result into the
    /// cache.
    /// </summary>
    private LibraryRepairStatisticsSnapshot GetLibraryRepairStatistics(IReadOnlyList<MusicFileRecord>? records = null)
    {
        if (records is null && _libraryRepairStatisticsCache is not null)
        {
            return _libraryRepairStatisticsCache;
        }

        var sourceRecords = records ?? GetCurrentLibrarySourceRecords();
        // Seeds every RepairActionType with 0, so the snapshot has a key for every action even
        // when no track uses it, and the increment in the loop always finds its key.
        var actionCounts = Enum.GetValues<RepairActionType>().ToDictionary(action => action, _ => 0);
        if (sourceRecords.Count == 0)
        {
            // An empty library still returns the fully seeded action dictionary, so consumers can
            // index any action without a missing-key check.
            return new LibraryRepairStatisticsSnapshot(0, 0, 0, 0, 0, 0, 0, 0, 0, actionCounts);
        }

        var tracksWithIssues = 0;
        var tracksWithRepairActions = 0;
        var tracksWithCleanupActions = 0;
        var tracksWithFindings = 0;
        var actionableTracks = 0;
        var reviewOnlyTracks = 0;
        foreach (var sourceRecord in sourceRecords)
        {
            // Statistics use the presentation record, but the source path is passed on, so
            // completion and manual-review lookups stay keyed on the stored file.
            var record = GetPresentationRecord(sourceRecord, sourceRecord.FilePath);
            // Attempted categories also count as findings, so a track whose issues have all been
            // repaired still counts as having issues and is not counted as clean.
            var hasFindings = record.Issues.Count > 0 || record.AttemptedIssueCategories.Count > 0;
            if (hasFindings)
            {
                tracksWithIssues++;
            }

            var trackStatistics = GetTrackRepairStatistics(record, sourceRecord.FilePath);
            if (trackStatistics.HasRepairActions)
            {
                tracksWithRepairActions++;
            }

            if (trackStatistics.HasCleanupActions)
            {
                tracksWithCleanupActions++;
            }

            // This counter uses the same condition as tracksWithIssues, so both totals come out
            // equal.
            if (hasFindings)
            {
                tracksWithFindings++;
            }

            // Actionable and review-only are exclusive, and tracks with no findings and no actions
            // land in neither. For example, 10 tracks where 4 have findings and 3 of those have
            // actions give actionable 3, review-only 1 and clean 6.
            if (trackStatistics.TotalActionCount > 0)
            {
                actionableTracks++;
            }
            else if (hasFindings)
            {
                reviewOnlyTracks++;
            }

            // Each track's action set is distinct, so actionCounts counts tracks per action.
            // totalActions, summed below, is the number of track–action pairs.
            foreach (var actionType in trackStatistics.ActionTypes)
            {
                actionCounts[actionType]++;
            }
        }

        // Math.Max keeps the clean count from going negative.
        var cleanTracks = Math.Max(0, sourceRecords.Count - tracksWithIssues);
        var totalActions = actionCounts.Values.Sum();
        return new LibraryRepairStatisticsSnapshot(
            sourceRecords.Count,
            tracksWithIssues,
            cleanTracks,
            tracksWithFindings,
            actionableTracks,
            reviewOnlyTracks,
            tracksWithRepairActions,
            tracksWithCleanupActions,
            totalActions,
            actionCounts);
    }

    /// <summary>
    /// Stopping the timer first keeps a pending tick from firing after the banner has been
    /// dismissed by other means. Clearing _statusBannerActionFolder means a later banner does not
    /// inherit the old folder.
    /// </summary>
    private void HideStatusBanner()
    {
        _statusBannerTimer.Stop();
        StatusBanner.Visibility = Visibility.Collapsed;
        StatusBannerActionButton.Visibility = Visibility.Collapsed;
        _statusBannerActionFolder = null;
    }

    /// <summary>
    /// This is the auto-dismiss path for a timed banner, and it ends in the same cleanup as a
    /// manual hide.
    /// </summary>
    private void StatusBannerTimer_Tick(object? sender, EventArgs e)
    {
        HideStatusBanner();
    }

    /// <summary>
    /// When busy, this shows the panel and cancel button, resets counters and starts the timer that
    /// refreshes the elapsed time and ETA. When idle, it stops the timer and stopwatch and drops
    /// any pending progress.
    /// </summary>
    private void UpdateScanProgressPanel(bool isBusy, string? title = null, string? detail = null)
    {
        ScanProgressPanel.Visibility = isBusy ? Visibility.Visible : Visibility.Collapsed;
        InlineCancelScanButton.Visibility = isBusy ? Visibility.Visible : Visibility.Collapsed;
        if (isBusy)
        {
            ResetScanProgressState(title, detail);
            _scanUiTimer.Start();
            UpdateScanProgressTexts();
            return;
        }

        _scanUiTimer.Stop();
        _scanStopwatch.Reset();
        // The lock is needed because progress reports may arrive off the UI thread. Clearing the
        // pending report means an already scheduled flush finds nothing and returns without
        // touching the UI.
        lock (_scanProgressDispatchLock)
        {
            _pendingScanProgress = null;
            _scanProgressDispatchQueued = false;
            _lastScanProgressDispatchAt = DateTime.MinValue;
        }
    }

    /// <summary>
    /// Negative counts are clamped to 0. A positive total gives a determinate bar, for example 30
    /// of 120 gives 25. A total of 0 switches the bar to indeterminate, because the percentage is
    /// unknown.
    /// </summary>
    private void UpdateScanProgress(string phase, string status, int processed, int total, string? meta = null)
    {
        _scanProgressPhase = phase;
        _scanProgressStatus = status;
        _scanProgressProcessed = Math.Max(0, processed);
        _scanProgressTotal = Math.Max(0, total);
        _scanProgressMeta = meta ?? string.Empty;
        if (_scanProgressTotal > 0)
        {
            ScanProgressBar.IsIndeterminate = false;
            ScanProgressBar.Value = Math.Clamp((double)_scanProgressProcessed / _scanProgressTotal * 100d, 0d, 100d);
        }
        else
        {
            ScanProgressBar.IsIndeterminate = true;
            ScanProgressBar.Value = 0d;
        }

        UpdateScanProgressTexts();
    }

    /// <summary>
    /// Restarts the stopwatch and fills the phase, status and meta texts with catalog defaults when
    /// title or detail is null.
    /// </summary>
    private void ResetScanProgressState(string? title, string? detail)
    {
        _scanStopwatch.Restart();
        _scanProgressProcessed = 0;
        _scanProgressTotal = 0;
        _scanProgressPhase = title ?? LanguageCatalog.Get("scan.progress.title");
        _scanProgressStatus = detail ?? LanguageCatalog.Get("scan.progress.preparing");
        _scanProgressMeta = LanguageCatalog.Get("scan.progress.starting");
        ScanProgressBar.IsIndeterminate = true;
        ScanProgressBar.Value = 0d;
        ScanProgressEtaText.Text = LanguageCatalog.Get("scan.progress.estimating");
        // Resetting the last-dispatch time to MinValue lets the first report of the new run flush
        // at once instead of waiting out the previous run's 250 ms window.
        lock (_scanProgressDispatchLock)
        {
            _pendingScanProgress = null;
            _scanProgressDispatchQueued = false;
            _lastScanProgressDispatchAt = DateTime.MinValue;
        }
    }

    /// <summary>
    /// Each report the scanner raises goes straight into QueueScanProgressUpdate. showProgressUi is
    /// captured so the later flush knows whether to update the panel or only the status pill.
    /// </summary>
    private IProgress<ScanProgressInfo> CreateThrottledScanProgressReporter(bool showProgressUi)
    {
        return new CallbackProgress<ScanProgressInfo>(info => QueueScanProgressUpdate(info, showProgressUi));
    }

    /// <summary>
    /// Coalesces bursts of reports into one UI update. For example, if the last flush was 100 ms
    /// ago, the next one waits 150 ms. Reports arriving meanwhile only merge into
    /// _pendingScanProgress, because a dispatch is already queued.
    /// </summary>
    private void QueueScanProgressUpdate(ScanProgressInfo info, bool showProgressUi)
    {
        var scheduleDelay = TimeSpan.Zero;
        var shouldSchedule = false;
        lock (_scanProgressDispatchLock)
        {
            // The merge happens before the queued check, so a report that arrives while a flush is
            // pending is folded in rather than lost.
            _pendingScanProgress = MergeScanProgress(_pendingScanProgress, info);
            if (_scanProgressDispatchQueued)
            {
                return;
            }

            _scanProgressDispatchQueued = true;
            var sinceLastDispatch = DateTime.UtcNow - _lastScanProgressDispatchAt;
            shouldSchedule = true;
            if (_lastScanProgressDispatchAt != DateTime.MinValue && sinceLastDispatch < TimeSpan.FromMilliseconds(250d))
            {
                scheduleDelay = TimeSpan.FromMilliseconds(250d) - sinceLastDispatch;
            }
        }

        if (!shouldSchedule)
        {
            return;
        }

        // Task.Run keeps the delay off the reporting thread. The flush is marshalled to the
        // dispatcher because it writes to WPF controls. The task is not awaited.
        _ = Task.Run(async () =>
        {
            if (scheduleDelay > TimeSpan.Zero)
            {
                await Task.Delay(scheduleDelay);
            }

            await Dispatcher.InvokeAsync(() => FlushScanProgressUpdate(showProgressUi));
        });
    }

    /// <summary>
    /// Scalar fields take the newest values, and completed records are concatenated in the order
    /// existing then incoming, so no finished record is dropped between flushes. An empty combined
    /// list becomes null, which matches how flush checks for records.
    /// </summary>
    private static ScanProgressInfo MergeScanProgress(ScanProgressInfo? existing, ScanProgressInfo incoming)
    {
        if (existing is null)
        {
            return incoming;
        }

        var completedRecords = new List<MusicFileRecord>();
        if (existing.CompletedRecords is { Count: > 0 })
        {
            completedRecords.AddRange(existing.CompletedRecords);
        }

        if (incoming.CompletedRecords is { Count: > 0 })
        {
            completedRecords.AddRange(incoming.CompletedRecords);
        }

        return new ScanProgressInfo
        {
            Phase = incoming.Phase,
            Message = incoming.Message,
            ProcessedFiles = incoming.ProcessedFiles,
            TotalFiles = incoming.TotalFiles,
            CurrentItem = incoming.CurrentItem,
            CompletedRecords = completedRecords.Count == 0 ? null : completedRecords
        };
    }

    /// <summary>
    /// Takes the pending report and clears it under the lock. It resets the queued flag so the next
    /// report schedules a new dispatch, and stamps the time that drives the 250 ms spacing.
    /// </summary>
    private void FlushScanProgressUpdate(bool showProgressUi)
    {
        ScanProgressInfo? progress;
        lock (_scanProgressDispatchLock)
        {
            progress = _pendingScanProgress;
            _pendingScanProgress = null;
            _scanProgressDispatchQueued = false;
            _lastScanProgressDispatchAt = DateTime.UtcNow;
        }

        if (progress is null)
        {
            return;
        }

        // Finished records are appended even when the progress panel is hidden, so a background
        // refresh still fills the library view as it goes.
        if (progress.CompletedRecords is { Count: > 0 })
        {
            AppendScannedRecords(progress.CompletedRecords);
        }

        StatusPillText.Text = progress.Message;
        if (showProgressUi)
        {
            UpdateScanProgress(progress.Phase, progress.Message, progress.ProcessedFiles, progress.TotalFiles, progress.CurrentItem);
        }
    }

    /// <summary>
    /// Called on a timer so the elapsed time and ETA keep moving between progress reports.
    /// </summary>
    private void ScanUiTimer_Tick(object? sender, EventArgs e)
    {
        UpdateScanProgressTexts();
    }

    /// <summary>
    /// Renders the title, status, elapsed time (as minutes:seconds) and either the meta text or an
    /// ETA. A non-empty meta text takes precedence, and the ETA then shows the estimating
    /// placeholder.
    /// </summary>
    private void UpdateScanProgressTexts()
    {
        var title = ResolveScanProgressTitle();
        ScanProgressTitleText.Text = title;
        ScanProgressStatusText.Text = _scanProgressStatus;
        var elapsed = _scanStopwatch.Elapsed;
        ScanProgressElapsedText.Text = $"{elapsed:mm\\:ss}";
        if (!string.IsNullOrWhiteSpace(_scanProgressMeta))
        {
            ScanProgressEtaText.Text = LanguageCatalog.Get("scan.progress.estimating");
            ScanProgressMetaText.Text = _scanProgressMeta;
        }
        else if (_scanProgressTotal > 0 && _scanProgressProcessed > 0)
        {
            // The ETA assumes a constant rate. For example, 60 s elapsed with 20 of 100 processed
            // gives 3 s per track × 80 remaining = 240 s, shown as 04:00. Hours appear only once
            // the estimate reaches one hour.
            var remaining = TimeSpan.FromSeconds(elapsed.TotalSeconds / _scanProgressProcessed * Math.Max(0, _scanProgressTotal - _scanProgressProcessed));
            ScanProgressEtaText.Text = remaining.TotalHours >= 1d ? remaining.ToString("hh\\:mm\\:ss") : remaining.ToString("mm\\:ss");
            ScanProgressMetaText.Text = LanguageCatalog.Format("scan.progress.tracks_progress", new object[] { _scanProgressProcessed, _scanProgressTotal });
        }
        else if (_scanProgressProcessed > 0)
        {
            ScanProgressEtaText.Text = LanguageCatalog.Get("scan.progress.estimating");
            ScanProgressMetaText.Text = LanguageCatalog.Format("scan.progress.tracks_found", new object[] { _scanProgressProcessed });
        }
        else
        {
            ScanProgressEtaText.Text = LanguageCatalog.Get("scan.progress.estimating");
            ScanProgressMetaText.Text = LanguageCatalog.Get("scan.progress.starting");
        }

        SyncBusyOverlayWithProgress(title);
        if (BusyOverlay.Visibility == Visibility.Visible)
        {
            BusyOverlayMetaText.Text = string.IsNullOrWhiteSpace(_scanProgressMeta)
                ? LanguageCatalog.Format("busy.overlay.elapsed_only", new object[] { ScanProgressElapsedText.Text })
                : LanguageCatalog.Format("busy.overlay.elapsed_with_meta", new object[] { _scanProgressMeta, ScanProgressElapsedText.Text });
        }
    }

    /// <summary>
    /// A selected folder path wins over a file selection, and with neither the mode is "Scan". The
    /// "AutoScan" and "RefreshLibrary" modes come only from callers that pass progressMode
    /// explicitly.
    /// </summary>
    private string ResolveScanProgressMode()
    {
        if (!string.IsNullOrWhiteSpace(_selectedPath))
        {
            return "FolderImport";
        }

        if (_selectedFiles.Count > 0)
        {
            return "FileImport";
        }

        return "Scan";
    }

    /// <summary>
    /// Returns the panel title, the panel detail and the busy-overlay text for a mode. Any unlisted
    /// mode, including "Scan", falls back to the library scan texts. The file-import detail
    /// includes the selected file count.
    /// </summary>
    private (string Title, string Detail, string BusyText) BuildScanProgressIntro(string progressMode)
    {
        return progressMode switch
        {
            "AutoScan" => (
                LanguageCatalog.Get("scan.import.pc.title"),
                LanguageCatalog.Get("scan.import.pc.detail"),
                LanguageCatalog.Get("scan.import.pc.busy")),
            "FolderImport" => (
                LanguageCatalog.Get("scan.import.folder.title"),
                LanguageCatalog.Get("scan.import.folder.detail"),
                LanguageCatalog.Get("scan.import.folder.busy")),
            "FileImport" => (
                LanguageCatalog.Get("scan.import.files.title"),
                LanguageCatalog.Format("scan.import.files.detail", new object[] { _selectedFiles.Count }),
                LanguageCatalog.Get("scan.import.files.busy")),
            "RefreshLibrary" => (
                LanguageCatalog.Get("library.refresh.progress.title"),
                LanguageCatalog.Get("library.refresh.progress.detail"),
                LanguageCatalog.Get("library.refresh.progress.busy")),
            _ => (
                LanguageCatalog.Get("scan.library.title"),
                LanguageCatalog.Get("scan.library.detail"),
                LanguageCatalog.Get("scan.library.busy"))
        };
    }

    /// <summary>
    /// Chooses the title from the phase the scanner reported. Only "Prepare" depends on
    /// _scanProgressMode, which is why the mode must stay set for the whole scan. An unknown phase
    /// is shown verbatim, and an empty one falls back to the library title.
    /// </summary>
    private string ResolveScanProgressTitle()
    {
        switch (_scanProgressPhase)
        {
            case "Discover":
                return LanguageCatalog.Get("scan.auto.title");
            case "Prepare":
                return _scanProgressMode switch
                {
                    "AutoScan" => LanguageCatalog.Get("scan.import.pc.title"),
                    "FolderImport" => LanguageCatalog.Get("scan.import.folder.title"),
                    "FileImport" => LanguageCatalog.Get("scan.import.files.title"),
                    "RefreshLibrary" => LanguageCatalog.Get("library.refresh.progress.title"),
                    _ => LanguageCatalog.Get("scan.progress.preparing")
                };
            case "Scan":
                return LanguageCatalog.Get("scan.library.title");
            case "Finalize":
                return LanguageCatalog.Get("scan.finalizing.title");
            default:
                return string.IsNullOrWhiteSpace(_scanProgressPhase)
                    ? LanguageCatalog.Get("scan.library.title")
                    : _scanProgressPhase;
        }
    }

    /// <summary>
    /// Mirrors the panel state onto the busy overlay only while the overlay is visible. Its bar
    /// uses the same percentage rule as the panel bar, with indeterminate when the total is 0 or
    /// less.
    /// </summary>
    private void SyncBusyOverlayWithProgress(string title)
    {
        if (BusyOverlay.Visibility != Visibility.Visible)
        {
            return;
        }

        BusyOverlayTitleText.Text = title;
        BusyOverlayDetailText.Text = _scanProgressStatus;
        BusyOverlayMetaText.Text = string.IsNullOrWhiteSpace(_scanProgressMeta)
            ? LanguageCatalog.Format("busy.overlay.elapsed_only", new object[] { ScanProgressElapsedText.Text })
            : LanguageCatalog.Format("busy.overlay.elapsed_with_meta", new object[] { _scanProgressMeta, ScanProgressElapsedText.Text });
        BusyOverlayProgressBar.IsIndeterminate = _scanProgressTotal <= 0;
        BusyOverlayProgressBar.Value = _scanProgressTotal > 0
            ? Math.Clamp((double)_scanProgressProcessed / _scanProgressTotal * 100d, 0d, 100d)
            : 0d;
    }

    /// <summary>
    /// Does nothing when there are no selected or added files. With no prior result, or an empty
    /// one, it runs a full scan of the selection. Otherwise it scans only the additions and merges
    /// them in.
    /// </summary>
    private async Task RunScanForImportedFilesAsync(IReadOnlyList<string> addedFiles, string progressMode)
    {
        if (_selectedFiles.Count == 0)
        {
            return;
        }

        if (addedFiles.Count == 0)
        {
            return;
        }

        if (_scanResult is null || _scanResult.Files.Count == 0)
        {
            await RunScanAsync(true, true, true, progressMode, false, false);
            return;
        }

        await RunIncrementalScanAsync(addedFiles, progressMode, true, true, true);
    }

    /// <summary>
    /// Runs a complete scan of either the selected folder or the selected files, replacing
    /// _scanResult. It handles cancellation and errors itself rather than throwing to the caller.
    /// </summary>
    private async Task RunScanAsync(
        bool showStepAfterScan = true,
        bool showCompletionBanner = true,
        bool showProgressUi = true,
        string? progressMode = null,
        bool reuseBusyState = false,
        bool preserveLibraryView = false)
    {
        var operationId = DiagnosticsLog.CreateOperationId();
        var scanCompleted = false;
        // Any earlier token source is disposed before it is replaced, so the cancel button always
        // targets this run.
        _scanCancellation?.Dispose();
        _scanCancellation = new CancellationTokenSource();
        // The mode is set before the options and intro texts are built, since both depend on it.
        _scanProgressMode = progressMode ?? ResolveScanProgressMode();
        var scanOptions = ScanWorkflowSettingsFactory.BuildScanOptions(_scanProgressMode, _selectedFiles.Count, _importCheckSettings, _folderOrganizationSettings, _renameTemplate);
        var (title, detail, busyText) = BuildScanProgressIntro(_scanProgressMode);
        DiagnosticsLog.Info(
            "scan.requested",
            new
            {
                Mode = _scanProgressMode,
                Path = _selectedPath,
                FileCount = _selectedFiles.Count,
                PreserveLibraryView = preserveLibraryView,
                ShowProgressUi = showProgressUi
            },
            operationId);
        try
        {
            ResetScanPreviewState(!preserveLibraryView);
            if (showProgressUi)
            {
                ShowStep(AppStep.Scan);
                if (!reuseBusyState)
                {
                    SetBusyState(true, busyText, false, false, true);
                    UpdateScanProgressPanel(true, title, detail);
                }
                else
                {
                    UpdateBusyStatusText(busyText);
                    ResetScanProgressState(title, detail);
                    UpdateScanProgressTexts();
                }

                ScanProgressPanel.BringIntoView();
                // Awaiting an empty Render-priority dispatch lets WPF draw the progress panel
                // before the scan starts.
                await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render);
            }
            else
            {
                SetBusyState(true, LanguageCatalog.Get("busy.scan.refreshing_library"), false, false, false);
            }

            var progress = CreateThrottledScanProgressReporter(showProgressUi);
            ScanResult result;
            if (!string.IsNullOrWhiteSpace(_selectedPath))
            {
                result = await _scanner.ScanAsync(_selectedPath, scanOptions, progress, _scanCancellation.Token);
            }
            else
            {
                result = await _scanner.ScanFilesAsync(
                    _selectedFiles,
                    LanguageCatalog.Format("general.files_label", new object[] { _selectedFiles.Count }),
                    scanOptions,
                    progress,
                    _scanCancellation.Token);
            }

            // The new result is normalized and saved, and metrics are rebuilt before the UI
            // update. The completion log below reads _scanIssueCount and
            // _duplicateReviewGroupCount, which must already reflect this result.
            _scanResult = result;
            NormalizeCurrentScanResultFiles("scan_completed");
            SaveCurrentLibrarySession();
            RebuildScanMetrics();
            // The UI update receives the scan token, so a cancellation during it also lands in the
            // OperationCanceledException handler.
            await UpdateScanUiAsync(preserveLibraryView, _scanCancellation.Token);
            DiagnosticsLog.Info(
                "scan.completed",
                new
                {
                    Mode = _scanProgressMode,
                    FileCount = _scanResult.Files.Count,
                    IssueCount = _scanIssueCount,
                    DuplicateGroupCount = _duplicateReviewGroupCount,
                    CueAlbumCount = _scanResult.CueAlbums.Count
                },
                operationId);
            if (showStepAfterScan)
            {
                ShowStep(AppStep.Scan);
            }

            StatusPillText.Text = LanguageCatalog.Get("scan.status.complete");
            if (showCompletionBanner)
            {
                HideStatusBanner();
            }

            // The flag is set only after every step has succeeded, so a cancelled or failed scan
            // skips the follow-up prompts below.
            scanCompleted = true;
        }
        catch (OperationCanceledException)
        {
            DiagnosticsLog.Warning("scan.cancelled", new { Mode = _scanProgressMode }, operationId);
            StatusPillText.Text = LanguageCatalog.Get("scan.status.cancelled");
            ShowStatusBanner(
                LanguageCatalog.Get("scan.banner_cancelled.title"),
                LanguageCatalog.Get("scan.banner_cancelled.detail"),
                "#EDF3FA",
                "#B8CAE6",
                null,
                null,
                null);
        }
        catch (Exception ex)
        {
            DiagnosticsLog.Error(
                "scan.failed",
                ex,
                new
                {
                    Mode = _scanProgressMode,
                    Path = _selectedPath,
                    FileCount = _selectedFiles.Count
                },
                operationId);
            AppMessageBox.Show(
                this,
                LanguageCatalog.Format("scan.error.failed", new object[] { ex.Message }),
                LanguageCatalog.Get("scan.error.title"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            StatusPillText.Text = LanguageCatalog.Get("scan.status.failed");
            ShowStatusBanner(
                LanguageCatalog.Get("scan.banner_failed.title"),
                LanguageCatalog.Get("scan.banner_failed.detail"),
                "#F6EBEE",
                "#D6C4CB",
                null,
                null,
                null);
        }
        finally
        {
            // Runs on success, cancellation and failure alike. The token source is disposed and
            // nulled, the mode is cleared, the panel is hidden only if it was shown, and the busy
            // state is always released.
            _scanCancellation.Dispose();
            _scanCancellation = null;
            _scanProgressMode = string.Empty;
            if (showProgressUi)
            {
                UpdateScanProgressPanel(false, null, null);
            }

            SetBusyState(false, null, true, false, false);
        }

        // A finished scan offers the duplicate review once the busy state is gone, and the CUE
        // banner after it, so the duplicate banner cannot hide the only way into the CUE split.
        if (scanCompleted)
        {
            // The duplicate-review prompt depends on showCompletionBanner, while the CUE banner is
            // checked after every completed scan.
            if (showCompletionBanner)
            {
                await PromptDuplicateReviewAfterScanAsync();
            }

            ShowCueAlbumDiscoveryBannerIfNeeded();
        }
    }

    /// <summary>
    /// Scans only newly added files and merges the result into the existing library rather than
    /// replacing it. It always keeps the current library view and does not offer the
    /// duplicate-review prompt.
    /// </summary>
    private async Task RunIncrementalScanAsync(
        IReadOnlyList<string> addedFiles,
        string progressMode,
        bool showStepAfterScan = true,
        bool showCompletionBanner = true,
        bool showProgressUi = true)
    {
        if (addedFiles.Count == 0)
        {
            return;
        }

        var operationId = DiagnosticsLog.CreateOperationId();
        _scanCancellation?.Dispose();
        _scanCancellation = new CancellationTokenSource();
        _scanProgressMode = progressMode;
        var scanOptions = ScanWorkflowSettingsFactory.BuildScanOptions(_scanProgressMode, _selectedFiles.Count, _importCheckSettings, _folderOrganizationSettings, _renameTemplate);
        var (title, detail, busyText) = BuildScanProgressIntro(_scanProgressMode);
        DiagnosticsLog.Info(
            "scan.incremental_requested",
            new
            {
                Mode = _scanProgressMode,
                AddedFileCount = addedFiles.Count,
                SelectedFileCount = _selectedFiles.Count
            },
            operationId);
        try
        {
            if (showProgressUi)
            {
                ShowStep(AppStep.Scan);
                SetBusyState(true, busyText, false, false, true);
                UpdateScanProgressPanel(true, title, detail);
                ScanProgressPanel.BringIntoView();
                await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render);
            }
            else
            {
                SetBusyState(true, LanguageCatalog.Get("busy.scan.refreshing_library"), false, false, false);
            }

            // The set actually scanned comes from BuildIncrementalScanFileSetForDuplicateHashing,
            // and its count, not addedFiles.Count, goes into the scan label.
            var filesToScan = BuildIncrementalScanFileSetForDuplicateHashing(addedFiles, scanOptions);
            var progress = CreateThrottledScanProgressReporter(showProgressUi);
            var result = await _scanner.ScanFilesAsync(
                filesToScan,
                LanguageCatalog.Format("general.files_label", new object[] { filesToScan.Count }),
                scanOptions,
                progress,
                _scanCancellation.Token);
            // Merging happens before normalization, saving and metric rebuilding, so those steps
            // see the combined library.
            MergeIncrementalScanResult(result);
            NormalizeCurrentScanResultFiles("incremental_scan_completed");
            SaveCurrentLibrarySession();
            RebuildScanMetrics();
            await UpdateScanUiAsync(true, _scanCancellation.Token);
            DiagnosticsLog.Info(
                "scan.incremental_completed",
                new
                {
                    Mode = _scanProgressMode,
                    AddedFileCount = addedFiles.Count,
                    FileCount = _scanResult?.Files.Count ?? 0,
                    IssueCount = _scanIssueCount,
                    DuplicateGroupCount = _duplicateReviewGroupCount
                },
                operationId);
            if (showStepAfterScan)
            {
                ShowStep(AppStep.Scan);
            }

            StatusPillText.Text = LanguageCatalog.Get("scan.status.complete");
            if (showCompletionBanner)
            {
                HideStatusBanner();
            }

            // The CUE banner is shown inside the try, before finally clears the busy state, and is
            // skipped when the scan is cancelled or fails.
            ShowCueAlbumDiscoveryBannerIfNeeded();
        }
        catch (OperationCanceledException)
        {
            DiagnosticsLog.Warning(
                "scan.incremental_cancelled",
                new
                {
                    Mode = _scanProgressMode,
                    AddedFileCount = addedFiles.Count
                },
                operationId);
            StatusPillText.Text = LanguageCatalog.Get("scan.status.cancelled");
            ShowStatusBanner(
                LanguageCatalog.Get("scan.banner_cancelled.title"),
                LanguageCatalog.Get("scan.banner_cancelled.detail"),
                "#EDF3FA",
                "#B8CAE6",
                null,
                null,
                null);
        }
        catch (Exception ex)
        {
            DiagnosticsLog.Error(
                "scan.incremental_failed",
                ex,
                new
                {
                    Mode = _scanProgressMode,
                    AddedFileCount = addedFiles.Count,
                    SelectedFileCount = _selectedFiles.Count
                },
                operationId);
            AppMessageBox.Show(
                this,
                LanguageCatalog.Format("scan.error.failed", new object[] { ex.Message }),
                LanguageCatalog.Get("scan.error.title"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            StatusPillText.Text = LanguageCatalog.Get("scan.status.failed");
            ShowStatusBanner(
                LanguageCatalog.Get("scan.banner_failed.title"),
                LanguageCatalog.Get("scan.banner_failed.detail"),
                "#F6EBEE",
                "#D6C4CB",
                null,
                null,
                null);
        }
        finally
        {
            // Cleanup matches the full scan: the token source is disposed and nulled, the mode is
            // reset, the panel is hidden if it was shown, and the busy state is released in every
            // outcome.
            _scanCancellation.Dispose();
            _scanCancellation = null;
            _scanProgressMode = string.Empty;
            if (showProgressUi)
            {
                UpdateScanProgressPanel(false, null, null);
            }

            SetBusyState(false, null, true, false, false);
        }
    }
}
