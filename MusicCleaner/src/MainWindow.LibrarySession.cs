/*
 * Keeps the main window's library session in _scanResult up to date. It merges incremental scan
 * results, restores the last saved library at startup, and refreshes or cleans up the current
 * scan. Startup restore builds a snapshot on a worker thread, then applies it to the window state,
 * saves the cleaned session, and fills the grid. The grid is filled in batches of 50 visible rows,
 * yielding to the dispatcher between batches, so CancelStartupLibraryRestore can stop it through
 * the shared cancellation source. Incremental scans first widen their duplicate-hashing set with
 * BuildIncrementalScanFileSetForDuplicateHashing, and MergeIncrementalScanResult then combines the
 * records by normalized path.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using MusicCleaner.Core.Models;
using MusicCleaner.Core.Services;
using MusicCleaner.Core.Workflow;
using MusicCleaner.Infrastructure.Library;
using MusicCleaner.Localization;

namespace MusicCleaner;

public partial class MainWindow : Window
{
    /// <summary>
    /// Widens the set of files to hash for duplicates by adding existing library files whose byte
    /// size equals some added file's size. New files can then be compared against likely matches
    /// without rehashing the whole library. Example: if the added sizes are {4000000}, an existing
    /// 4000000-byte record that is not among the added paths and still exists on disk is appended,
    /// while a 3999999-byte record is skipped.
    /// </summary>
    private IReadOnlyList<string> BuildIncrementalScanFileSetForDuplicateHashing(
        IReadOnlyList<string> addedFiles,
        MusicLibraryScanOptions scanOptions)
    {
        // Returns the input list itself when duplicate checking is off, nothing was added, or
        // there is no earlier scan to compare against.
        if (!scanOptions.CheckDuplicateSongs || addedFiles.Count == 0 || _scanResult is null || _scanResult.Files.Count == 0)
        {
            return addedFiles;
        }

        // Paths are normalized and compared ignoring case, so an existing record that names an
        // added file with different spelling is not appended a second time.
        var addedKeys = addedFiles.Select(ImportPathUtilities.NormalizePathKey).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // TryGetFileSize returns 0 for unreadable files. Those and empty files are dropped,
        // because size 0 cannot single out a duplicate candidate.
        var addedSizes = addedFiles
            .Select(TryGetFileSize)
            .Where(static size => size > 0)
            .ToHashSet();

        // If no added file had a readable positive size, no existing record can pass the size test
        // below.
        if (addedSizes.Count == 0)
        {
            return addedFiles;
        }

        // Added files stay first in their original order; matching existing files are appended
        // after them.
        var result = new List<string>(addedFiles);
        foreach (var record in _scanResult.Files)
        {
            // Records with an unknown or zero size, a size no added file shares, or a blank path
            // are skipped.
            if (record.FileSizeBytes <= 0 ||
                !addedSizes.Contains(record.FileSizeBytes) ||
                string.IsNullOrWhiteSpace(record.FilePath))
            {
                continue;
            }

            var key = ImportPathUtilities.NormalizePathKey(record.FilePath);
            // File.Exists drops records whose files have disappeared since the last scan.
            if (!addedKeys.Contains(key) && File.Exists(record.FilePath))
            {
                result.Add(record.FilePath);
            }
        }

        return result;
    }

    /// <summary>
    /// Any exception, such as a missing file, denied access or a malformed path, becomes 0, which
    /// the caller treats as having no usable size.
    /// </summary>
    private static long TryGetFileSize(string filePath)
    {
        try
        {
            return new FileInfo(filePath).Length;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Incremental records replace existing records with the same normalized path, and all other
    /// existing records are kept. The merged list is re-sorted by path ignoring case, and
    /// TotalFiles and Summaries are recomputed. A CUE album is added only when its normalized cue
    /// path is not already present, so existing entries are never replaced.
    /// </summary>
    private void MergeIncrementalScanResult(ScanResult incrementalResult)
    {
        // With no earlier result, the incremental result object itself becomes the current result
        // and nothing is recomputed.
        if (_scanResult is null)
        {
            _scanResult = incrementalResult;
            return;
        }

        var recordsByPath = new Dictionary<string, MusicFileRecord>(StringComparer.OrdinalIgnoreCase);
        foreach (var record in _scanResult.Files)
        {
            recordsByPath[ImportPathUtilities.NormalizePathKey(record.FilePath)] = record;
        }

        // This loop runs after the existing records are loaded, so a record from the incremental
        // scan wins for a shared key.
        foreach (var record in incrementalResult.Files)
        {
            recordsByPath[ImportPathUtilities.NormalizePathKey(record.FilePath)] = record;
        }

        _scanResult.Files.Clear();
        // Sorting by path gives a listing order that does not depend on dictionary order.
        _scanResult.Files.AddRange(recordsByPath.Values.OrderBy(static record => record.FilePath, StringComparer.OrdinalIgnoreCase));
        _scanResult.TotalFiles = _scanResult.Files.Count;
        // Summaries are rebuilt from the merged list, because the old ones describe the previous
        // file set.
        _scanResult.Summaries.Clear();
        _scanResult.Summaries.AddRange(MusicLibraryAnalyzer.BuildSummaries(_scanResult.Files));

        foreach (var candidate in incrementalResult.CueAlbums)
        {
            var cuePathKey = ImportPathUtilities.NormalizePathKey(candidate.CuePath);
            // For each candidate this scans all existing albums and normalizes each existing path
            // again.
            if (!_scanResult.CueAlbums.Any(existing => string.Equals(
                    ImportPathUtilities.NormalizePathKey(existing.CuePath),
                    cuePathKey,
                    StringComparison.OrdinalIgnoreCase)))
            {
                _scanResult.CueAlbums.Add(candidate);
            }
        }
    }

    /// <summary>
    /// PrepareScanUiForLibraryView runs even without a scan result; the view, the last-action text
    /// and the action state are refreshed only when a result exists.
    /// </summary>
    private void UpdateScanUi(bool preserveLibraryView = false)
    {
        var (title, showTitle) = PrepareScanUiForLibraryView(preserveLibraryView);

        if (_scanResult is null)
        {
            return;
        }

        ApplyLibraryView(title, showTitle);
        UpdateLastActionUi();
        RefreshActionState();
    }

    /// <summary>
    /// Same sequence as UpdateScanUi, except the grid is filled in cancellable batches and covers
    /// are queued only for the first MaxInitialLibraryCoverLoads visible rows.
    /// </summary>
    private async Task UpdateScanUiAsync(bool preserveLibraryView, CancellationToken cancellationToken)
    {
        var (title, showTitle) = PrepareScanUiForLibraryView(preserveLibraryView);

        if (_scanResult is null)
        {
            return;
        }

        await ApplyLibraryViewInBatchesAsync(title, showTitle, cancellationToken, MaxInitialLibraryCoverLoads);
        UpdateLastActionUi();
        RefreshActionState();
    }

    /// <summary>
    /// A set suppression flag skips exactly one call and is reset. Ready candidates count as
    /// importable and every other status counts as imported. Example: 5 albums with 3 Ready gives
    /// the figures 5, 3 and 2, and the action text uses the single form only when there is exactly
    /// one album.
    /// </summary>
    private void ShowCueAlbumDiscoveryBannerIfNeeded()
    {
        if (_suppressCueDiscoveryBannerOnce)
        {
            _suppressCueDiscoveryBannerOnce = false;
            return;
        }

        var totalCueAlbums = _scanResult?.CueAlbums.Count ?? 0;
        if (totalCueAlbums <= 0)
        {
            return;
        }

        var importableCueAlbums = _scanResult!.CueAlbums.Count(candidate => candidate.Status == CueCandidateStatus.Ready);
        var importedCueAlbums = totalCueAlbums - importableCueAlbums;
        ShowStatusBanner(
            LanguageCatalog.Get("cue.discovery.banner.title"),
            LanguageCatalog.Format("cue.discovery.banner.detail", totalCueAlbums, importableCueAlbums, importedCueAlbums),
            "#EEF4FF",
            "#C8D8EE",
            LanguageCatalog.Get(totalCueAlbums == 1
                ? "cue.discovery.banner.action.single"
                : "cue.discovery.banner.action.multi"),
            null,
            OpenCueSplitPreviewForCurrentScanAsync);
    }

    /// <summary>
    /// Waits until the dispatcher reaches ApplicationIdle before doing anything, then gives up if a
    /// user action has already suppressed the restore. Its own cancellation source is stored in
    /// _startupRestoreCancellation so CancelStartupLibraryRestore can reach it.
    /// </summary>
    private async Task RestoreLastLibrarySessionAfterStartupAsync()
    {
        await Dispatcher.InvokeAsync(static () => { }, DispatcherPriority.ApplicationIdle);
        if (_startupRestoreSuppressedByUserAction)
        {
            return;
        }

        var operationId = DiagnosticsLog.CreateOperationId();
        var stopwatch = Stopwatch.StartNew();
        LastLibraryRestoreSnapshot? restoreSnapshot = null;
        var restoreBusyShown = false;
        // Any earlier source is disposed before the field is replaced.
        _startupRestoreCancellation?.Dispose();
        var restoreCancellation = new CancellationTokenSource();
        _startupRestoreCancellation = restoreCancellation;
        var cancellationToken = restoreCancellation.Token;

        try
        {
            var snapshotStopwatch = Stopwatch.StartNew();
            // The snapshot is built on the thread pool because loading the session and looking up
            // records goes to storage.
            restoreSnapshot = await Task.Run(BuildLastLibraryRestoreSnapshot);
            snapshotStopwatch.Stop();
            // Checked after the await, since the user may have acted while the snapshot was being
            // built.
            cancellationToken.ThrowIfCancellationRequested();

            // With no saved session there is nothing to restore, and no busy state is shown.
            if (restoreSnapshot.SessionFileCount == 0)
            {
                return;
            }

            DiagnosticsLog.Info(
                "library_restore.startup_requested",
                new
                {
                    restoreSnapshot.SessionFileCount,
                    RestorableFileCount = restoreSnapshot.Records.Count,
                    MaxScanFiles = 50,
                    SnapshotElapsedMs = snapshotStopwatch.ElapsedMilliseconds,
                    SamplePaths = DiagnosticsLog.SummarizePaths(restoreSnapshot.Records.Select(static record => record.FilePath), 5)
                },
                operationId);

            // The session listed files but none could be restored. The saved session is cleared so
            // later startups do not retry it.
            if (restoreSnapshot.Records.Count == 0)
            {
                _lastLibrarySessionStore.Clear();
                DiagnosticsLog.Warning(
                    "library_restore.startup_empty",
                    new
                    {
                        restoreSnapshot.SessionFileCount,
                        ElapsedMs = stopwatch.ElapsedMilliseconds
                    },
                    operationId);
                return;
            }

            // restoreBusyShown records that the busy state was turned on, so the finally block
            // clears it only in that case.
            SetBusyState(true, LanguageCatalog.Get("library.restore.progress"), true, false, false);
            restoreBusyShown = true;
            var applyStopwatch = Stopwatch.StartNew();
            await ApplyRestoredLastLibrarySessionAsync(restoreSnapshot, cancellationToken, operationId);
            applyStopwatch.Stop();
            cancellationToken.ThrowIfCancellationRequested();
            DiagnosticsLog.Info(
                "library_restore.startup_completed",
                new
                {
                    restoreSnapshot.SessionFileCount,
                    RestoredFileCount = restoreSnapshot.Records.Count,
                    SnapshotElapsedMs = snapshotStopwatch.ElapsedMilliseconds,
                    ApplyElapsedMs = applyStopwatch.ElapsedMilliseconds,
                    TotalElapsedMs = stopwatch.ElapsedMilliseconds
                },
                operationId);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is logged as a warning with whatever counts the snapshot had reached,
            // zero if it was never built.
            DiagnosticsLog.Warning(
                "library_restore.startup_cancelled",
                new
                {
                    SessionFileCount = restoreSnapshot?.SessionFileCount ?? 0,
                    RestorableFileCount = restoreSnapshot?.Records.Count ?? 0,
                    ElapsedMs = stopwatch.ElapsedMilliseconds
                },
                operationId);
        }
        catch (Exception ex)
        {
            // Other failures are logged and not rethrown, so startup continues without a restored
            // library.
            DiagnosticsLog.Error(
                "library_restore.startup_failed",
                ex,
                new
                {
                    SessionFileCount = restoreSnapshot?.SessionFileCount ?? 0,
                    ElapsedMs = stopwatch.ElapsedMilliseconds
                },
                operationId);
        }
        finally
        {
            // The field is cleared only if it still holds this run's source; a source installed by
            // a later run must stay in place.
            if (ReferenceEquals(_startupRestoreCancellation, restoreCancellation))
            {
                _startupRestoreCancellation.Dispose();
                _startupRestoreCancellation = null;
            }

            // The busy state is cleared only if this run showed it and no user action suppressed
            // the restore in the meantime.
            if (restoreBusyShown && !_startupRestoreSuppressedByUserAction)
            {
                SetBusyState(false, null, true, false, false);
            }
        }
    }

    /// <summary>
    /// Sets the suppression flag before cancelling. A restore that has not yet reached its flag
    /// check returns early, and one already running is cancelled. The reason is only logged.
    /// </summary>
    private void CancelStartupLibraryRestore(string reason)
    {
        _startupRestoreSuppressedByUserAction = true;
        _startupRestoreCancellation?.Cancel();
        DiagnosticsLog.Info(
            "library_restore.startup_cancel_requested",
            new { Reason = reason });
    }

    /// <summary>
    /// Runs on a worker thread. Scan options are built from the current settings with the
    /// RestoredLibrary mode and the saved file count. The local store then returns current records
    /// for the saved paths. SessionFileCount keeps the saved count, so Records can be shorter.
    /// </summary>
    private LastLibraryRestoreSnapshot BuildLastLibraryRestoreSnapshot()
    {
        var session = _lastLibrarySessionStore.Load();
        if (session.FilePaths.Count == 0)
        {
            return LastLibraryRestoreSnapshot.Empty;
        }

        var scanOptions = ScanWorkflowSettingsFactory.BuildScanOptions(
            "RestoredLibrary",
            session.FilePaths.Count,
            _importCheckSettings,
            _folderOrganizationSettings,
            _renameTemplate);
        var records = _localLibraryStore.GetCurrentLastScanRecords(session.FilePaths, scanOptions);
        return new LastLibraryRestoreSnapshot(session.SourcePath, session.FilePaths.Count, records);
    }

    /// <summary>
    /// Replaces the selection and scan state with the restored records: the selection becomes an
    /// explicit file list with no folder or direct-file sources. The steps run in order: state,
    /// summaries, normalization, saving, metrics, grid, then status and banners. Elapsed time is
    /// captured after each stage for the final log entry.
    /// </summary>
    private async Task ApplyRestoredLastLibrarySessionAsync(
        LastLibraryRestoreSnapshot restoreSnapshot,
        CancellationToken cancellationToken,
        string operationId)
    {
        var stopwatch = Stopwatch.StartNew();
        cancellationToken.ThrowIfCancellationRequested();
        _selectedPath = null;
        _selectedFiles = restoreSnapshot.Records.Select(static record => record.FilePath).ToList();
        _selectedFolderSources.Clear();
        _selectedDirectFileSources.Clear();
        _selectionBuiltFromAutoScan = false;
        _selectionRestoredFromLastLibrary = true;
        // SourcePath falls back to a localized label when the saved source is blank.
        _scanResult = new ScanResult
        {
            SourcePath = string.IsNullOrWhiteSpace(restoreSnapshot.SourcePath)
                ? LanguageCatalog.Get("library.restore.source")
                : restoreSnapshot.SourcePath
        };
        _scanResult.Files.AddRange(restoreSnapshot.Records);
        _scanResult.TotalFiles = _scanResult.Files.Count;
        var statePreparedMs = stopwatch.ElapsedMilliseconds;

        _scanResult.Summaries.AddRange(MusicLibraryAnalyzer.BuildSummaries(_scanResult.Files));
        // Missing and duplicate records are removed before saving, so the persisted session holds
        // the cleaned list.
        NormalizeCurrentScanResultFiles("startup_restore");
        SaveCurrentLibrarySession();
        var dataPreparedMs = stopwatch.ElapsedMilliseconds;
        RebuildScanMetrics();
        var metricsPreparedMs = stopwatch.ElapsedMilliseconds;
        await UpdateScanUiForStartupRestoreAsync(cancellationToken);
        // Checked again after the batched grid fill; on cancellation no status text or banners are
        // applied.
        cancellationToken.ThrowIfCancellationRequested();
        var uiAppliedMs = stopwatch.ElapsedMilliseconds;

        SelectedSourceText.Text = BuildSelectedSourceSummaryText();
        StatusPillText.Text = LanguageCatalog.Get("library.restore.status");
        // TotalFiles reflects the list after normalization, so it can be lower than the number of
        // restored records.
        ShowStatusBanner(
            LanguageCatalog.Get("library.restore.banner.title"),
            LanguageCatalog.Format("library.restore.banner.detail", _scanResult.TotalFiles),
            "#EEF4FF",
            "#C8D8EE");
        // Checked against the snapshot records, not against the normalized list.
        ShowNonLibraryRestoreSourceWarningIfNeeded(restoreSnapshot.Records, operationId);
        DiagnosticsLog.Info(
            "library_restore.startup_ui_applied",
            new
            {
                RecordCount = restoreSnapshot.Records.Count,
                StatePreparedMs = statePreparedMs,
                DataPreparedMs = dataPreparedMs,
                MetricsPreparedMs = metricsPreparedMs,
                UiAppliedMs = uiAppliedMs
            },
            operationId);
    }

    /// <summary>
    /// Shown only when the path summary reports ShouldWarn. The banner's action runs a full refresh
    /// scan with progress UI and does not preserve the library view.
    /// </summary>
    private void ShowNonLibraryRestoreSourceWarningIfNeeded(
        IReadOnlyList<MusicFileRecord> records,
        string operationId)
    {
        var summary = ImportPathUtilities.BuildNonLibraryAudioSummary(records.Select(static record => record.FilePath));
        if (!summary.ShouldWarn)
        {
            return;
        }

        DiagnosticsLog.Warning(
            "library_restore.non_library_sources_detected",
            new
            {
                summary.TotalCount,
                summary.SuspiciousCount,
                summary.DisplayText,
                summary.Groups
            },
            operationId);
        ShowStatusBanner(
            LanguageCatalog.Get("library.restore.non_library_sources.title"),
            LanguageCatalog.Format("library.restore.non_library_sources.detail", summary.SuspiciousCount, summary.DisplayText),
            "#FFF7E8",
            "#E4C88D",
            LanguageCatalog.Get("library.restore.non_library_sources.action"),
            null,
            () => RunScanAsync(
                showStepAfterScan: true,
                showCompletionBanner: true,
                showProgressUi: true,
                progressMode: "RefreshLibrary",
                preserveLibraryView: false));
    }

    /// <summary>
    /// Filter labels are set even when there is no scan result. With a result, the queue-summary
    /// flags are reset and the active issue filter is cleared before the grid fill. The fill uses a
    /// cover limit of 0, so no covers are queued.
    /// </summary>
    private async Task UpdateScanUiForStartupRestoreAsync(CancellationToken cancellationToken)
    {
        AllTracksFilterButton.Content = LanguageCatalog.Get("filter.all_tracks");
        MissingSongInfoCard.Content = LanguageCatalog.Get("filter.missing_info");
        MissingLyricsCard.Content = LanguageCatalog.Get("filter.missing_lyrics");
        MissingCoverArtCard.Content = LanguageCatalog.Get("filter.missing_cover");
        LowQualityCoverArtCard.Content = LanguageCatalog.Get("filter.low_cover");
        FilenameIssuesCard.Content = LanguageCatalog.Get("filter.filename");
        DirectoryIssuesCard.Content = LanguageCatalog.Get("filter.folder");
        VolumeNotUnifiedCard.Content = LanguageCatalog.Get("filter.volume");

        if (_scanResult is null)
        {
            return;
        }

        UpdateRepairAvailability();
        UpdateSidebarLibrarySummary();
        _libraryQueueSummaryDismissed = false;
        _libraryQueueSummaryManuallyExpanded = false;
        _libraryQueueSummaryAutoCollapsed = false;
        UpdateQuickRepairCallToAction();
        StartLibraryQueueSummaryAutoCollapse();
        _activeIssueFilter = null;
        UpdateIssueFilterButtons();
        await ApplyLibraryViewInBatchesAsync(
            LanguageCatalog.Get("library.section.tracks"),
            false,
            cancellationToken,
            initialCoverLoadLimit: 0);
        UpdateLastActionUi();
        RefreshActionState();
    }

    /// <summary>
    /// Rebuilds the grid rows from the deduplicated source records, keeping only rows that match
    /// the current view. It yields at ContextIdle after every 50 kept rows, and afterwards
    /// reselects rows by path.
    /// </summary>
    private async Task ApplyLibraryViewInBatchesAsync(
        string title,
        bool showTitle,
        CancellationToken cancellationToken,
        int initialCoverLoadLimit)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Selected paths are captured before the items are cleared, so the selection can be
        // restored afterwards.
        var selectedPaths = IssueDetailsGrid.SelectedItems.OfType<IssueRow>()
            .Select(static item => item.FilePath)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var sourceRecords = LibraryRecordPathHelper.BuildUniqueRecordList(GetCurrentLibrarySourceRecords());
        var visibleCount = 0;
        var coverLoadCount = 0;
        var displayIndex = 1;
        var processedInBatch = 0;
        LibraryPanelTitleText.Text = title;
        LibraryPanelTitleText.Visibility = System.Windows.Visibility.Collapsed;
        LibrarySectionTitleText.Text = string.Empty;
        LibrarySectionTitleText.Visibility = System.Windows.Visibility.Collapsed;
        _libraryRowsByPath.Clear();
        _libraryItems.Clear();
        IssueDetailsGrid.SelectedItems.Clear();
        // Visibility is first set from the source count, then corrected from the count of kept
        // rows after the fill.
        IssueDetailsGrid.Visibility = sourceRecords.Count == 0 ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        LibraryEmptyStatePanel.Visibility = sourceRecords.Count == 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        LibrarySummaryText.Text = LanguageCatalog.Get("library.restore.progress");
        LibraryToolbarSummaryText.Text = LibrarySummaryText.Text;

        // The flag stays set for the whole fill, and the finally block clears it even when
        // cancellation throws.
        _isBulkUpdatingLibrarySelection = true;
        try
        {
            foreach (var record in sourceRecords)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // displayIndex advances only for kept rows. Example: if the first record is
                // filtered out, the next kept record still gets number 1.
                var row = BuildIssueRow(record, displayIndex);
                if (!MatchesCurrentLibraryView(record, row))
                {
                    continue;
                }

                _libraryRowsByPath[row.FilePath] = row;
                _libraryItems.Add(row);
                visibleCount++;
                displayIndex++;
                processedInBatch++;

                // Covers are queued for the first initialCoverLoadLimit kept rows; a limit of 0
                // queues none.
                if (coverLoadCount < initialCoverLoadLimit)
                {
                    QueueCoverImageLoad(row.FilePath);
                    coverLoadCount++;
                }

                // processedInBatch counts only kept rows, so filtered-out records do not bring the
                // next yield forward.
                if (processedInBatch >= 50)
                {
                    processedInBatch = 0;
                    UpdateLibrarySummaryDisplay(_libraryItems.Count);
                    await Dispatcher.InvokeAsync(static () => { }, DispatcherPriority.ContextIdle);
                    cancellationToken.ThrowIfCancellationRequested();
                }
            }
        }
        finally
        {
            _isBulkUpdatingLibrarySelection = false;
        }

        // Pinned positions are applied before the selection is restored and the rows are
        // renumbered.
        ApplyPinnedLibraryPositions();

        foreach (var item in _libraryItems.Where(item => selectedPaths.Contains(item.FilePath)))
        {
            IssueDetailsGrid.SelectedItems.Add(item);
        }

        // With no rows left, the grid's single selection is also cleared.
        if (_libraryItems.Count == 0)
        {
            IssueDetailsGrid.SelectedItem = null;
        }

        IssueDetailsGrid.Visibility = _libraryItems.Count == 0 ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        LibraryEmptyStatePanel.Visibility = _libraryItems.Count == 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

        if (_libraryItems.Count == 0)
        {
            ConfigureLibraryEmptyState();
        }

        // Renumbering runs after pinning, which can reorder rows.
        RenumberLibraryItems();
        UpdateLibraryPreviewIndicators();
        UpdateSelectedTrackPanel();
        UpdateLibraryWorkbenchSummaryText3(_libraryItems.Count);
        UpdateLibrarySummaryDisplay(_libraryItems.Count);
    }

    private async void RefreshLibraryButton_Click(object sender, RoutedEventArgs e)
    {
        await RefreshCurrentLibraryAsync();
    }

    /// <summary>
    /// Rescans only when both a scan result and a selection exist. After the scan it switches to
    /// the scan step and shows a banner.
    /// </summary>
    private async Task RefreshCurrentLibraryAsync()
    {
        if (_scanResult is null || !HasSelection())
        {
            return;
        }

        await RunScanAsync(
            showStepAfterScan: false,
            showCompletionBanner: false,
            showProgressUi: true,
            progressMode: "RefreshLibrary",
            preserveLibraryView: false);
        ShowStep(AppStep.Scan);
        // _scanResult is read again after the scan; the count falls back to 0 if it is null.
        ShowStatusBanner(
            LanguageCatalog.Get("library.refresh.banner.title"),
            LanguageCatalog.Format("library.refresh.banner.detail", _scanResult?.TotalFiles ?? 0),
            "#EEF4FF",
            "#C8D8EE");
    }

    /// <summary>
    /// Persists the whole current scan result; it is called after restore normalization so the
    /// cleaned list is stored.
    /// </summary>
    private void SaveCurrentLibrarySession()
    {
        _lastLibrarySessionStore.Save(_scanResult);
    }

    /// <summary>
    /// Opens only when CUE albums exist, as a modal dialog owned by this window. A plan runs only
    /// when the dialog returns true and a plan was selected.
    /// </summary>
    private async Task OpenCueSplitPreviewForCurrentScanAsync()
    {
        if (_scanResult?.CueAlbums.Count is not > 0)
        {
            return;
        }

        var preview = new CueSplitPreviewWindow(_scanResult.CueAlbums)
        {
            Owner = this
        };

        if (preview.ShowDialog() == true && preview.SelectedPlan is not null)
        {
            await ExecuteCueSplitPlanAsync(preview.SelectedPlan);
        }
    }

    /// <summary>
    /// Drops records whose files are missing and normalizes duplicate paths. Only when either step
    /// changed something are TotalFiles and Summaries recomputed and a warning logged with the
    /// given reason.
    /// </summary>
    private void NormalizeCurrentScanResultFiles(string reason)
    {
        if (_scanResult is null)
        {
            return;
        }

        var removed = LibraryRecordPathHelper.RemoveMissingFileRecords(_scanResult.Files);
        var normalized = LibraryRecordPathHelper.NormalizeUniqueFilePaths(_scanResult.Files);
        if (removed + normalized <= 0)
        {
            return;
        }

        _scanResult.TotalFiles = _scanResult.Files.Count;
        _scanResult.Summaries.Clear();
        _scanResult.Summaries.AddRange(MusicLibraryAnalyzer.BuildSummaries(_scanResult.Files));
        DiagnosticsLog.Warning(
            "library_records.stale_or_duplicate_paths_removed",
            new
            {
                Reason = reason,
                RemovedMissing = removed,
                Normalized = normalized,
                RemainingFiles = _scanResult.Files.Count
            });
    }
}
