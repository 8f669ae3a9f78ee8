/*
 * Runs one repair action on either the scanned library or a caller-supplied set of records, and
 * drives the progress panel and inline status text while it runs. ApplyRepairAsync picks target
 * files, checks the license, and calls the repair service with a progress callback. It then
 * charges trial usage for files that succeeded and hands the results to
 * CompleteRepairSessionAsync. The panel helpers share the _cleanupProgress* fields and the
 * stopwatch: ShowCleanupProgressPanel stores values, the UI timer tick recomputes the ETA from
 * them, and HideCleanupProgressPanel resets them. Inline status goes either to the library toolbar
 * or to the selected-track panel, depending on how many grid rows are selected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using MusicCleaner.Core.Models;
using MusicCleaner.Infrastructure.Repairs;
using MusicCleaner.Localization;
using MusicCleaner.Infrastructure.Licensing;

namespace MusicCleaner;

public partial class MainWindow : Window
{
    /// <summary>
    /// Target selection depends on the action and on whether records were passed. A null records
    /// argument means the whole scan result. Forced online actions filter out cooldown files and
    /// skip the preview. Every other action relies on BuildRepairPreview to decide which files
    /// actually change.
    /// </summary>
    private async Task ApplyRepairAsync(
        RepairActionType actionType,
        IReadOnlyList<MusicFileRecord>? records = null)
    {
        var operationId = DiagnosticsLog.CreateOperationId();
        // Explicitly passed records win over the scan result; with neither, the user is told to
        // scan first and nothing runs.
        var sourceRecords = records ?? _scanResult?.Files;
        if (sourceRecords is null)
        {
            AppMessageBox.Show(this, LanguageCatalog.Get("dialog.scan_required.body"), LanguageCatalog.Get("dialog.scan_required.title"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Forced selection needs both an explicit record list and one of the three online actions,
        // so a library-wide RefreshSongInfo still takes the non-forced refresh branch below.
        var isForcedSelectionRepair = records is not null && IsForcedSelectionRepairAction(actionType);

        // RefreshSongInfo is confirmed before any other validation. The shown count is the
        // non-cooldown candidates capped by the write limit, so 40 candidates with a limit of 25
        // asks about 25.
        if (actionType == RepairActionType.RefreshSongInfo)
        {
            var refreshWriteLimit = GetCurrentWriteLimit();
            var refreshCandidates = sourceRecords
                .Where(record => !HasManualOnlineCooldown(record.FilePath, RepairActionType.RefreshSongInfo))
                .ToList();
            // When every file is still on cooldown, the user gets an informational message and no
            // confirmation prompt.
            if (refreshCandidates.Count == 0)
            {
                AppMessageBox.Show(this, LanguageCatalog.Get("dialog.refresh_online.already_refreshed.body"), LanguageCatalog.Get("dialog.refresh_online.already_refreshed.title"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var refreshableCount = refreshWriteLimit is { } refreshLimit
                ? Math.Min(refreshCandidates.Count, refreshLimit)
                : refreshCandidates.Count;
            if (AppMessageBox.Show(this, LanguageCatalog.Format("dialog.refresh_online.confirm.body", refreshableCount), LanguageCatalog.Get("dialog.refresh_online.confirm.title"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }
        }

        string? renameTemplate = null;
        // Only RenameFiles needs a template; on failure the validator has already shown its
        // message, so the method just returns.
        if (actionType == RepairActionType.RenameFiles &&
            !TryGetValidatedRenameTemplate(showMessage: true, out renameTemplate))
        {
            return;
        }

        // A null limit means no cap, which is why every use goes through the `is { }` pattern
        // before Take or Math.Min.
        var candidateLimit = GetCurrentWriteLimit();
        int previewCount;
        List<MusicFileRecord> selectedRecords;

        if (isForcedSelectionRepair)
        {
            // Cooldown files are dropped first, then the first `limit` records are kept in source
            // order.
            var forcedCandidates = sourceRecords
                .Where(record => !HasManualOnlineCooldown(record.FilePath, actionType))
                .ToList();
            selectedRecords = candidateLimit is { } forcedLimit
                ? forcedCandidates.Take(forcedLimit).ToList()
                : forcedCandidates;
            previewCount = selectedRecords.Count;

            // An empty forced selection is logged with up to five sample paths and reported with
            // the cooldown text specific to the action.
            if (selectedRecords.Count == 0)
            {
                DiagnosticsLog.Warning(
                    "single_repair.no_forced_selection_targets",
                    new
                    {
                        Action = actionType.ToString(),
                        SourceCount = sourceRecords.Count,
                        Samples = DiagnosticsLog.SummarizePaths(sourceRecords.Select(file => file.FilePath), maxItems: 5)
                    },
                    operationId);
                AppMessageBox.Show(
                    this,
                    LanguageCatalog.Get(GetOnlineCooldownMessageKey(actionType)),
                    LanguageCatalog.Get("dialog.cleanup.nothing_to_clean.title"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }
        }
        else if (actionType == RepairActionType.RefreshSongInfo)
        {
            // This is the same cooldown filter as the confirmation step, re-evaluated here and
            // materialized by ToList in both branches.
            var refreshableRecords = sourceRecords
                .Where(record => !HasManualOnlineCooldown(record.FilePath, RepairActionType.RefreshSongInfo));
            selectedRecords = candidateLimit is { } refreshLimit
                ? refreshableRecords.Take(refreshLimit).ToList()
                : refreshableRecords.ToList();
            previewCount = selectedRecords.Count;
        }
        else
        {
            // A null preview ends the method without any further dialog here, since the preview is
            // built with showRenameTemplateErrors set to true.
            var preview = BuildRepairPreview(
                actionType,
                sourceRecords,
                showRenameTemplateErrors: true,
                renameTemplateOverride: renameTemplate);
            if (preview is null)
            {
                return;
            }

            // Repair availability is refreshed before telling the user there is nothing to do, so
            // the action's enabled state matches the empty result.
            if (preview.Items.Count == 0)
            {
                UpdateRepairAvailability();
                AppMessageBox.Show(
                    this,
                    LanguageCatalog.Format("dialog.cleanup.nothing_to_clean.body", RepairActionPresentation.GetActionDisplayName(actionType).ToLowerInvariant()),
                    LanguageCatalog.Get("dialog.cleanup.nothing_to_clean.title"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // A preview can hold several items for one file, so paths are de-duplicated
            // case-insensitively. Records are then picked from the source list in source order.
            // With 3 items over 2 files, previewCount is 3 while selectedRecords has 2 entries.
            var selectedFilePaths = preview.Items
                .Select(item => item.FilePath)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            selectedRecords = sourceRecords
                .Where(file => selectedFilePaths.Contains(file.FilePath, StringComparer.OrdinalIgnoreCase))
                .ToList();
            previewCount = preview.Items.Count;
        }

        // Both the original paths and the selection context are captured before the repair runs
        // and are handed to CompleteRepairSessionAsync at the end.
        var originalSelectionPaths = selectedRecords.Select(file => file.FilePath).ToList();
        var selectionRestoreContext = CaptureLibrarySelectionRestoreContext();

        DiagnosticsLog.Info(
            "single_repair.requested",
            new
            {
                Action = actionType.ToString(),
                SourceCount = sourceRecords.Count,
                SelectedCount = selectedRecords.Count,
                PreviewCount = previewCount,
                Samples = DiagnosticsLog.SummarizePaths(selectedRecords.Select(file => file.FilePath), maxItems: 5)
            },
            operationId);

        // This can still be empty in the preview branch when preview paths match no source record,
        // or in the non-forced refresh branch when the filter leaves nothing.
        if (selectedRecords.Count == 0)
        {
            DiagnosticsLog.Warning(
                "single_repair.no_selected_records",
                new { Action = actionType.ToString(), PreviewCount = previewCount },
                operationId);
            AppMessageBox.Show(
                this,
                LanguageCatalog.Get("dialog.quick_repair.nothing_selected.body"),
                LanguageCatalog.Get("dialog.quick_repair.nothing_selected.title"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // For an unactivated license the background refresh is awaited first, so the trial check
        // uses current data. The run stops unless a trial is available or the preview-build bypass
        // is on.
        if (!_licenseSnapshot.IsActivated)
        {
            _licenseSnapshot = await _licenseService.AwaitBackgroundRefreshAsync();
            UpdateLicenseUi();
            if (!_licenseSnapshot.IsTrialAvailable && !LocalPreviewBuildBypassesTrial)
            {
                await ShowTrialExpiredDialogAndHandleAsync();
                return;
            }
        }

        // The limit is read again because the license snapshot may have just been replaced. When
        // no cap applies, RefreshSongInfo reselects all non-cooldown records, dropping the Take
        // applied earlier with the old limit.
        candidateLimit = GetCurrentWriteLimit();
        if (candidateLimit is null && actionType == RepairActionType.RefreshSongInfo)
        {
            selectedRecords = sourceRecords
                .Where(record => !HasManualOnlineCooldown(record.FilePath, RepairActionType.RefreshSongInfo))
                .ToList();
        }

        // The scope count only feeds the progress UI. The service still receives the full
        // selection plus the limit, so 30 selected with a limit of 10 shows 10.
        var selectedScopeCount = candidateLimit is { } writeLimit
            ? Math.Min(selectedRecords.Count, writeLimit)
            : selectedRecords.Count;

        try
        {
            BeginRepairSessionUi(
                LanguageCatalog.Format("cleanup.progress.busy_action", RepairActionPresentation.GetActionDisplayName(actionType).ToLowerInvariant()),
                LanguageCatalog.Format("cleanup.progress.running_action", RepairActionPresentation.GetQuickRepairActionLabel(actionType).ToLowerInvariant()),
                LanguageCatalog.Format("cleanup.progress.selected_scope", selectedScopeCount),
                selectedScopeCount);

            // Without a cancellation source the token is None, and CancelCleanupButton_Click then
            // returns without cancelling anything.
            var cancellationToken = _repairCancellation?.Token ?? CancellationToken.None;
            // Per-item stage detail is shown only for non-final reports; final reports fall back
            // to the generic detail for the action. Every report queues a panel refresh with the
            // processed and total counts.
            var progress = new CallbackProgress<RepairProgressInfo>(progressInfo =>
            {
                var stageDetail = !progressInfo.IsFinal && !string.IsNullOrWhiteSpace(progressInfo.StageDetail)
                    ? progressInfo.StageDetail
                    : GetRepairProgressDetail(progressInfo.ActionType, quickRepair: false);
                QueueCleanupProgressRefresh(
                    LanguageCatalog.Format("cleanup.progress.running_action", RepairActionPresentation.GetQuickRepairActionLabel(actionType).ToLowerInvariant()),
                    stageDetail,
                    LanguageCatalog.Format("cleanup.progress.current_item", RepairActionPresentation.GetQuickRepairActionLabel(progressInfo.ActionType), progressInfo.FileName),
                    progressInfo.ProcessedCount,
                    progressInfo.TotalCount);

                // Only the final report for a file updates its live status row, using the summary
                // and an execution-status colour.
                if (!progressInfo.IsFinal)
                {
                    return;
                }

                var summary = BuildLiveProgressSummary(progressInfo);
                UpdateLiveTrackStatus(progressInfo.FilePath, progressInfo.Status, summary);
            });

            var result = await _repairService.ExecuteAsync(actionType, selectedRecords, _folderOrganizationSettings, renameTemplate, candidateLimit, progress, cancellationToken, isForcedSelectionRepair);

            // Results are paired with the selected records before any license changes, and the
            // pairs are passed to CompleteRepairSessionAsync.
            var repairSessionItems = PairRepairResults(actionType, selectedRecords, result.Items);

                // The trial is charged by distinct files that had at least one succeeded item, not
                // by SucceededCount. Two successes on one file plus one on another consume 2. The
                // snapshot is then refreshed so the UI reflects the remaining allowance.
                if (!_licenseSnapshot.IsActivated && result.SucceededCount > 0 && !LocalPreviewBuildBypassesTrial)
                {
                    var successfulUniqueFileCount = result.Items
                        .Where(item => item.Status == RepairExecutionStatus.Succeeded)
                        .Select(item => item.FilePath)
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .Count();
                    if (successfulUniqueFileCount > 0)
                    {
                        await _licenseService.ConsumeTrialAsync(successfulUniqueFileCount);
                        _licenseSnapshot = await _licenseService.RefreshAsync();
                        UpdateLicenseUi();
                    }
                }

                // Manual-review skips are reported separately and subtracted from the generic
                // skipped count. Math.Max keeps the generic count at zero if more items are
                // classified as review than SkippedCount holds.
                var manualReviewCount = result.Items.Count(item => RepairActionPresentation.IsManualReviewSkippedResult(actionType, item));
                var genericSkippedCount = Math.Max(0, result.SkippedCount - manualReviewCount);

                // One of four summaries is chosen by whether anything succeeded and whether any
                // manual-review skips exist. For example, 0 succeeded with 2 review items uses
                // summary_empty_with_review.
                var summaryMessage = result.SucceededCount > 0
                    ? manualReviewCount > 0
                        ? LanguageCatalog.Format("action.complete.summary_with_review", result.SucceededCount, manualReviewCount, genericSkippedCount, result.FailedCount)
                        : LanguageCatalog.Format("action.complete.summary", result.SucceededCount, genericSkippedCount, result.FailedCount)
                    : manualReviewCount > 0
                        ? LanguageCatalog.Format("action.complete.summary_empty_with_review", manualReviewCount, genericSkippedCount, result.FailedCount)
                        : LanguageCatalog.Format("action.complete.summary_empty", genericSkippedCount, result.FailedCount);
                var title = LanguageCatalog.Format("action.complete.title", RepairActionPresentation.GetActionDisplayName(actionType));
                var actionRows = RepairActionPresentation.BuildRepairRows(actionType, result.Items, BuildRepairResultCoverImage);
                // The completion log carries only the failed items as samples, each with source
                // and target paths and both messages.
                DiagnosticsLog.Info(
                    "single_repair.completed",
                    new
                    {
                        Action = actionType.ToString(),
                        SucceededCount = result.SucceededCount,
                        SkippedCount = result.SkippedCount,
                        FailedCount = result.FailedCount,
                        Samples = result.Items
                            .Where(item => item.Status == RepairExecutionStatus.Failed)
                            .Select(item => new
                            {
                                Path = item.FilePath,
                                TargetPath = item.TargetFilePath,
                                item.Message,
                                item.DetailMessage
                            })
                            .ToArray()
                    },
                    operationId);
                // The success flag and whether a backup session id was produced are passed along
                // with the rows. The action is recorded as a single-action run.
                await CompleteRepairSessionAsync(
                    title,
                    summaryMessage,
                    actionRows,
                    result.SucceededCount > 0,
                    !string.IsNullOrWhiteSpace(result.BackupSessionId),
                    LastActionKind.SingleAction,
                    RepairActionPresentation.GetActionDisplayName(actionType),
                    repairSessionItems,
                    originalSelectionPaths,
                    selectionRestoreContext);
        }
        catch (Exception ex)
        {
            // Any exception after the session UI began is logged with the selection size and
            // samples, then passed to HandleRepairSessionFailure. The finally block still ends the
            // session UI and clears the busy state.
            DiagnosticsLog.Error(
                "single_repair.failed",
                ex,
                new
                {
                    Action = actionType.ToString(),
                    SelectedCount = selectedRecords.Count,
                    Samples = DiagnosticsLog.SummarizePaths(selectedRecords.Select(file => file.FilePath), maxItems: 5)
                },
                operationId);
            HandleRepairSessionFailure(ex);
        }
        finally
        {
            EndRepairSessionUi();
            SetBusyState(isBusy: false);
        }
    }

    /// <summary>
    /// These three online actions use per-file cooldowns, so an explicit selection for them is
    /// filtered by cooldown instead of previewed.
    /// </summary>
    private static bool IsForcedSelectionRepairAction(RepairActionType actionType)
        => actionType is
            RepairActionType.RefreshSongInfo or
            RepairActionType.FixLyrics or
            RepairActionType.UpgradeCoverArt;

    /// <summary>
    /// Actions without a cooldown-specific text fall back to the generic nothing-selected message.
    /// </summary>
    private static string GetOnlineCooldownMessageKey(RepairActionType actionType)
        => actionType switch
        {
            RepairActionType.RefreshSongInfo => "context.menu.disabled.cooldown.song_info_recent",
            RepairActionType.FixLyrics => "context.menu.disabled.cooldown.lyrics_recent",
            RepairActionType.UpgradeCoverArt => "context.menu.disabled.cooldown.cover_recent",
            _ => "dialog.quick_repair.nothing_selected.body"
        };

    /// <summary>
    /// Values are stored in fields so the timer tick can recompute the ETA between updates;
    /// negative counts are stored as zero. The bar uses the raw ratio clamped to 0–100, so 7 of 28
    /// gives 25 and a total of zero or less gives 0.
    /// </summary>
    private void ShowCleanupProgressPanel(string title, string detail, int processed, int total)
    {
        SetRepairButtonBusyState(true);
        CleanupProgressPanel.Visibility = Visibility.Visible;
        _cleanupProgressTitle = title;
        _cleanupProgressDetail = detail;
        _cleanupProgressProcessed = Math.Max(0, processed);
        _cleanupProgressTotal = Math.Max(0, total);
        CleanupProgressTitleText.Text = title;
        CleanupProgressStatusText.Text = detail;
        CleanupProgressMetaText.Text = LanguageCatalog.Format("cleanup.progress.meta", _cleanupProgressProcessed, _cleanupProgressTotal);
        CleanupProgressBar.Value = total <= 0
            ? 0
            : Math.Clamp((processed / (double)total) * 100d, 0d, 100d);
        UpdateCleanupProgressTimingText();
        UpdateCleanupProgressCurrentItemText(_cleanupProgressCurrentItem, detail);
    }

    /// <summary>
    /// Stops the timer and resets the stopwatch and every progress field, so the next session's ETA
    /// starts from zero elapsed time. The dispatch service is reset as well.
    /// </summary>
    private void HideCleanupProgressPanel()
    {
        CleanupProgressPanel.Visibility = Visibility.Collapsed;
        _cleanupUiTimer.Stop();
        _cleanupStopwatch.Reset();
        SetRepairButtonBusyState(false);
        HideRepairInlineStatus();
        _cleanupProgressCurrentItem = string.Empty;
        _cleanupProgressDetail = string.Empty;
        _cleanupProgressTitle = string.Empty;
        _cleanupProgressProcessed = 0;
        _cleanupProgressTotal = 0;
        _cleanupProgressDispatchService.Reset();
    }

    private void CleanupUiTimer_Tick(object? sender, EventArgs e)
    {
        UpdateCleanupProgressTimingText();
    }

    /// <summary>
    /// The ETA is the average seconds per processed item times the items left. With 40 s elapsed, 8
    /// processed and a total of 20, that is 5 s × 12 = 60 s, shown as 01:00. Until the first item
    /// finishes, the estimating text is shown instead.
    /// </summary>
    private void UpdateCleanupProgressTimingText()
    {
        var elapsed = _cleanupStopwatch.Elapsed;

        if (_cleanupProgressTotal > 0 && _cleanupProgressProcessed > 0)
        {
            var estimatedRemaining = TimeSpan.FromSeconds(
                (elapsed.TotalSeconds / _cleanupProgressProcessed) *
                Math.Max(0, _cleanupProgressTotal - _cleanupProgressProcessed));

            CleanupProgressEtaText.Text = LanguageCatalog.Format(
                "cleanup.progress.eta",
                FormatProgressDuration(estimatedRemaining));
            return;
        }

        CleanupProgressEtaText.Text = LanguageCatalog.Get("cleanup.progress.estimating");
    }

    /// <summary>
    /// Durations under an hour show minutes and seconds. The "hh" specifier is the hours component,
    /// so any whole days are not shown.
    /// </summary>
    private static string FormatProgressDuration(TimeSpan duration)
    {
        return duration.TotalHours >= 1
            ? duration.ToString(@"hh\:mm\:ss")
            : duration.ToString(@"mm\:ss");
    }

    /// <summary>
    /// Blank messages leave the current text as it was. With more than one row selected the library
    /// toolbar shows the message, otherwise the selected-track panel does; only one of the two is
    /// ever visible.
    /// </summary>
    private void ShowRepairInlineStatus(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return;
        }

        var animatedMessage = GetAnimatedInlineStatusText(message);
        var isBatchSelection = (IssueDetailsGrid?.SelectedItems.Count ?? 0) > 1;
        if (isBatchSelection)
        {
            LibraryRepairInlineStatusText.Text = animatedMessage;
            LibraryRepairInlineStatusText.Visibility = Visibility.Visible;
            SelectedTrackRepairInlineStatusText.Text = string.Empty;
            SelectedTrackRepairInlineStatusText.Visibility = Visibility.Collapsed;
            return;
        }

        LibraryRepairInlineStatusText.Text = string.Empty;
        LibraryRepairInlineStatusText.Visibility = Visibility.Collapsed;
        SelectedTrackRepairInlineStatusText.Text = animatedMessage;
        SelectedTrackRepairInlineStatusText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Repeated calls with the same state do nothing. A real change stops the pulse, resets the dot
    /// frame and refreshes both the toolbar and the selected-track panel.
    /// </summary>
    private void SetRepairButtonBusyState(bool isBusy)
    {
        if (_repairUiInProgress == isBusy)
        {
            return;
        }

        _repairUiInProgress = isBusy;

        _repairStatusPulseTimer.Stop();
        _repairStatusPulseFrame = 0;
        UpdateLibrarySelectionToolbar(IssueDetailsGrid?.SelectedItems.Count ?? 0);
        UpdateSelectedTrackPanel();
    }

    private void HideRepairInlineStatus()
    {
        LibraryRepairInlineStatusText.Text = string.Empty;
        LibraryRepairInlineStatusText.Visibility = Visibility.Collapsed;
        SelectedTrackRepairInlineStatusText.Text = string.Empty;
        SelectedTrackRepairInlineStatusText.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// The current-item line is hidden when it is blank or matches the detail text
    /// case-insensitively, so the same text is not shown twice.
    /// </summary>
    private void UpdateCleanupProgressCurrentItemText(string? currentItem, string detail)
    {
        var normalizedCurrentItem = string.IsNullOrWhiteSpace(currentItem)
            ? string.Empty
            : currentItem.Trim();

        if (string.IsNullOrWhiteSpace(normalizedCurrentItem) ||
            string.Equals(normalizedCurrentItem, detail, StringComparison.OrdinalIgnoreCase))
        {
            CleanupProgressCurrentItemText.Text = string.Empty;
            CleanupProgressCurrentItemText.Visibility = Visibility.Collapsed;
            return;
        }

        CleanupProgressCurrentItemText.Text = normalizedCurrentItem;
        CleanupProgressCurrentItemText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// The button is disabled before cancelling so a second click can't request it again. The
    /// cancelling text is also copied into _cleanupProgressDetail.
    /// </summary>
    private void CancelCleanupButton_Click(object sender, RoutedEventArgs e)
    {
        if (_repairCancellation is null)
        {
            return;
        }

        CancelCleanupButton.IsEnabled = false;
        CleanupProgressStatusText.Text = LanguageCatalog.Get("cleanup.progress.cancelling");
        StatusPillText.Text = LanguageCatalog.Get("cleanup.progress.cancelling_status");
        _cleanupProgressDetail = CleanupProgressStatusText.Text;
        _repairCancellation.Cancel();
    }

    /// <summary>
    /// Each tick stops the timer and returns the pulse to frame 0, which shows no dots.
    /// </summary>
    private void RepairStatusPulseTimer_Tick(object? sender, EventArgs e)
    {
        _repairStatusPulseTimer.Stop();
        _repairStatusPulseFrame = 0;
    }

    /// <summary>
    /// Dots plus non-breaking spaces always total three characters, so the text width stays steady;
    /// frame 1 gives "." followed by two spaces. The frame must stay between 0 and 3, because new
    /// string throws for a negative count.
    /// </summary>
    private string GetAnimatedRepairButtonText(string baseText)
    {
        var visibleDots = new string('.', _repairStatusPulseFrame);
        var paddingSpaces = new string('\u00A0', 3 - _repairStatusPulseFrame);
        return baseText + visibleDots + paddingSpaces;
    }

    /// <summary>
    /// The text gets dots only while a repair is running; otherwise it is returned as is.
    /// </summary>
    private string GetAnimatedInlineStatusText(string baseText)
    {
        if (!_repairUiInProgress)
        {
            return baseText;
        }

        return GetAnimatedRepairButtonText(baseText);
    }

    private void UpdateLiveTrackStatus(string filePath, RepairExecutionStatus status, string summary)
    {
        // Succeeded, skipped and failed each get their own colour; any other status gets a
        // transparent brush.
        Brush foreground = status switch
        {
            RepairExecutionStatus.Succeeded => new SolidColorBrush(System.Windows.Media.Color.FromRgb(53, 125, 70)),
            RepairExecutionStatus.Skipped => new SolidColorBrush(System.Windows.Media.Color.FromRgb(160, 120, 48)),
            RepairExecutionStatus.Failed => new SolidColorBrush(System.Windows.Media.Color.FromRgb(181, 72, 52)),
            _ => System.Windows.Media.Brushes.Transparent
        };

        // The entry is stored under the file path, and a later final report for the same path
        // replaces it.
        _liveTrackStatuses[filePath] = new LibraryLiveTrackStatus(summary, foreground);
    }
}
