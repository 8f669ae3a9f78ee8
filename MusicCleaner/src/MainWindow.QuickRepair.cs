/*
 * Runs a quick repair over scanned music records from the main window. It resolves the target
 * records and actions, validates rename and folder settings, and builds a per-action plan. It
 * checks the license or trial, then hands cloned records to the repair service. The service's
 * per-entry results become result rows, session items and a localized summary for the completion
 * UI. Window state shared across the run includes _scanResult, _licenseSnapshot and
 * _repairCancellation. Trial usage is charged after the run from the number of distinct original
 * tracks with a succeeded entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using MusicCleaner.Core.Models;
using MusicCleaner.Core.Parsing;
using MusicCleaner.Infrastructure.Repairs;
using MusicCleaner.Localization;

namespace MusicCleaner;

public partial class MainWindow : Window
{
    /// <summary>
    /// Each optional argument falls back on null: records to the scanned library, scope to the
    /// library label, and actions to the configurable quick-repair set. Before any work starts, the
    /// method returns early with a dialog for no records, invalid settings, nothing planned or an
    /// expired trial.
    /// </summary>
    private async Task RunQuickRepairAsync(
        IReadOnlyList<MusicFileRecord>? targetRecords = null,
        string? scopeLabel = null,
        IReadOnlyList<RepairActionType>? selectedActions = null,
        bool preserveCurrentSelection = false,
        string? triggerSource = null)
    {
        scopeLabel ??= LanguageCatalog.Get("quick_repair.scope.library");
        // Only a null targetRecords falls back to the scan result. A caller passing an empty list
        // gets the scan-required dialog instead of a library-wide run.
        var records = targetRecords ?? _scanResult?.Files;
        if (records is null || records.Count == 0)
        {
            AppMessageBox.Show(
                this,
                LanguageCatalog.Get("dialog.scan_required.body"),
                LanguageCatalog.Get("dialog.scan_required.title"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        var operationId = DiagnosticsLog.CreateOperationId();
        // Both are captured before any action runs, so the paths are the pre-repair file paths of
        // the targeted records.
        var selectionRestoreContext = preserveCurrentSelection ? CaptureLibrarySelectionRestoreContext() : null;
        var originalSelectionPaths = preserveCurrentSelection
            ? records.Select(record => record.FilePath).ToList()
            : new List<string>();
        // An empty list is treated like null, and Distinct collapses repeats, so [RenameFiles,
        // RenameFiles] runs RenameFiles once.
        var actions = (selectedActions is { Count: > 0 } ? selectedActions : GetConfigurableQuickRepairActions()).Distinct().ToArray();
        // The stored settings are used as they are unless OrganizeLibrary is selected, in which
        // case the validated copy replaces them.
        var folderOrganizationSettings = _folderOrganizationSettings;
        string? renameTemplate = null;
        // The validators show their own message when showMessage is true, so these early returns
        // need no dialog of their own.
        if (actions.Contains(RepairActionType.RenameFiles) && !TryGetValidatedRenameTemplate(showMessage: true, out renameTemplate))
        {
            return;
        }

        if (actions.Contains(RepairActionType.OrganizeLibrary) &&
            !TryGetValidatedFolderOrganizationSettings(showMessage: true, out folderOrganizationSettings))
        {
            return;
        }

        // Without an explicit triggerSource, the log tells library-wide runs from selection runs
        // by whether targetRecords was supplied.
        DiagnosticsLog.Info(
            "quick_repair.requested",
            new
            {
                triggerSource = triggerSource ?? (targetRecords is null ? "quick-repair-library" : "quick-repair-selection"),
                scopeLabel,
                fileCount = records.Count,
                actions = actions.Select(action => action.ToString()).ToArray(),
                preserveCurrentSelection,
                activeIssueFilter = _activeIssueFilter?.ToString(),
                sampleFiles = DiagnosticsLog.SummarizePaths(records.Select(record => record.FilePath), 5)
            },
            operationId);

        // Actions whose planned count is zero are dropped from the plan. With actions [A, B] where
        // A covers 3 records and B covers 0, the plan holds only A.
        var plannedActions = actions
            .Select(action => new
            {
                Action = action,
                Count = GetQuickRepairPlannedActionCount(action, records)
            })
            .Where(item => item.Count > 0)
            .ToList();

        DiagnosticsLog.Info(
            "quick_repair.plan_built",
            new
            {
                resolvedActions = actions.Select(action => action.ToString()).ToArray(),
                plannedActions = plannedActions.Select(item => new
                {
                    action = item.Action.ToString(),
                    item.Count
                }).ToArray()
            },
            operationId);

        // When no selected action applies to any record, the method warns and stops here, before
        // the license is checked.
        if (plannedActions.Count == 0)
        {
            DiagnosticsLog.Warning(
                "quick_repair.no_actionable_items",
                new
                {
                    recordCount = records.Count,
                    actions = actions.Select(action => action.ToString()).ToArray()
                },
                operationId);

            AppMessageBox.Show(
                this,
                LanguageCatalog.Get("dialog.quick_repair.no_common_issues.body"),
                LanguageCatalog.Get("dialog.nothing_to_fix.title"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // An unactivated license waits for the background refresh, so the trial decision uses a
        // current snapshot rather than the one loaded at startup.
        if (!_licenseSnapshot.IsActivated)
        {
            _licenseSnapshot = await _licenseService.AwaitBackgroundRefreshAsync(CancellationToken.None);
            UpdateLicenseUi();

            // With the preview bypass set, an expired trial falls through and the repair runs, and
            // the trial consumption after the run is skipped as well.
            if (!_licenseSnapshot.IsTrialAvailable)
            {
                if (!LocalPreviewBuildBypassesTrial)
                {
                    await ShowTrialExpiredDialogAndHandleAsync();
                    return;
                }
            }
        }

        try
        {
            // A non-null write limit keeps, in their original order, only the first N records that
            // have at least one selected action planned. With a limit of 2 and records r1 (nothing
            // planned), r2, r3 and r4, the run covers r2 and r3.
            var writeLimit = GetCurrentWriteLimit();
            var executionRecords = records;

            if (writeLimit is not null)
            {
                    executionRecords = records
                    .Where(record => GetQuickRepairPlannedActionTypes(record).Any(action => actions.Contains(action)))
                    .Take(writeLimit.Value)
                    .ToList();

                // The plan is rebuilt for the trimmed set so the empty check below reflects what
                // will actually run. A limit of zero leaves no records and lands in that dialog.
                plannedActions = actions
                    .Select(action => new
                    {
                        Action = action,
                        Count = GetQuickRepairPlannedActionCount(action, executionRecords)
                    })
                    .Where(item => item.Count > 0)
                    .ToList();

                if (plannedActions.Count == 0)
                {
                    AppMessageBox.Show(
                        this,
                        LanguageCatalog.Get("dialog.quick_repair.no_common_issues.body"),
                        LanguageCatalog.Get("dialog.nothing_to_fix.title"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }
            }
 
            // The service receives new record objects built by CloneWorkingRecord instead of the
            // instances held in records.
            var workingRecords = executionRecords.Select(CloneWorkingRecord).ToList();
            ApplyOnlineCooldownToQuickRepairRecords(workingRecords, actions);
            var actionNames = actions.Select(action => RepairActionPresentation.GetQuickRepairActionLabel(action).ToLowerInvariant()).ToList();
            var allRows = new List<ActionRow>();
            var allRepairItems = new List<RepairExecutionItemResult>();
            var allRepairSessionItems = new List<RepairSessionItem>();
            // This stays null here and is passed to the service as null. The three totals are
            // replaced by the session result's counts after the run.
            int? finalNormalizedQuality = null;
            int totalSucceeded = 0;
            int totalSkipped = 0;
            int totalFailed = 0;
            bool hasRestoreBackup = false;
            // The progress maximum counts (record, action) pairs where the action is both selected
            // and actionable for that track. Two records with 2 and 1 such actions give 3.
            int totalWork = workingRecords.Sum(record =>
                GetTrackActionableActionTypes(record, record.FilePath).Count(action => actions.Contains(action)));

            BeginRepairSessionUi(
                LanguageCatalog.Get("quick_repair.progress.running"),
                LanguageCatalog.Get("quick_repair.progress.running"),
                LanguageCatalog.Format("quick_repair.progress.detail_scope", JoinReadableList(actionNames), scopeLabel),
                totalWork);

            // Without a cancellation source the token is CancellationToken.None, so the run cannot
            // be cancelled from here.
            var cancellationToken = _repairCancellation?.Token ?? CancellationToken.None;
            // Every report refreshes the progress panel. Non-final reports prefer the service's
            // stage detail when it is not blank, and the generic action text is used otherwise.
            // Only final reports go on to update that track's live status row.
            var progress = new CallbackProgress<RepairProgressInfo>(info =>
            {
                var detail = !info.IsFinal && !string.IsNullOrWhiteSpace(info.StageDetail)
                    ? info.StageDetail
                    : GetRepairProgressDetail(info.ActionType, quickRepair: true);
                QueueCleanupProgressRefresh(
                    LanguageCatalog.Get("quick_repair.progress.running"),
                    detail,
                    LanguageCatalog.Format("quick_repair.progress.current_item", RepairActionPresentation.GetQuickRepairActionLabel(info.ActionType), info.FileName),
                    info.ProcessedCount,
                    totalWork);

                if (!info.IsFinal)
                {
                    return;
                }

                var liveSummary = BuildLiveProgressSummary(info);
                UpdateLiveTrackStatus(info.FilePath, info.Status, liveSummary);
            });

            // The full resolved action list is passed, not just the planned subset. A null rename
            // template becomes the default file-name template.
            var sessionResult = await _repairService.ExecuteQuickRepairAsync(
                workingRecords,
                actions,
                folderOrganizationSettings,
                renameTemplate ?? FileNameHeuristics.DefaultFileNameTemplate,
                finalNormalizedQuality,
                progress,
                cancellationToken);

            // A non-blank backup session id is what enables the restore option in the completion
            // UI.
            if (!string.IsNullOrWhiteSpace(sessionResult.BackupSessionId))
            {
                hasRestoreBackup = true;
            }

            totalSucceeded = sessionResult.SucceededCount;
            totalSkipped = sessionResult.SkippedCount;
            totalFailed = sessionResult.FailedCount;
            var sessionItems = new List<QuickRepairExecutionEntry>();

            // Entries are grouped by their root original path, ignoring case, so every action
            // applied to one track is normalized against that track's single resolved final path.
            // Each result's path is rewritten to that final path, and its original path is
            // rewritten to the root.
            foreach (var trackGroup in sessionResult.Entries.GroupBy(
                static entry => entry.RootOriginalFilePath,
                StringComparer.OrdinalIgnoreCase))
            {
                var trackEntries = trackGroup.ToList();
                var resolvedFinalFilePath = QuickRepairSessionPathResolver.ResolveFinalFilePath(trackEntries);

                foreach (var entry in trackEntries)
                {
                    var normalizedResult = QuickRepairSessionPathResolver.NormalizeResultPath(entry.Result, resolvedFinalFilePath);
                    var resolvedOriginalFilePath = QuickRepairSessionPathResolver.ResolveOriginalFilePath(entry.RootOriginalFilePath, normalizedResult);
                    var normalizedOriginalResult = QuickRepairSessionPathResolver.NormalizeResultOriginalPath(normalizedResult, entry.RootOriginalFilePath);
                    sessionItems.Add(new QuickRepairExecutionEntry
                    {
                        ActionType = entry.ActionType,
                        RootOriginalFilePath = entry.RootOriginalFilePath,
                        Result = normalizedOriginalResult
                    });
                    // Session items keep the resolved original path, while sessionItems above keep
                    // the root path. Both use the same normalized result.
                    allRepairSessionItems.Add(new RepairSessionItem(entry.ActionType, resolvedOriginalFilePath, normalizedOriginalResult));
                }
            }

            // GroupBy keeps the order in which each action first appears in sessionItems, so rows
            // are listed action by action in that order. Each row is prefixed with its action
            // label.
            foreach (var actionGroup in sessionItems.GroupBy(item => item.ActionType))
            {
                var action = actionGroup.Key;
                var actionResult = actionGroup.Select(item => item.Result).ToList();
                allRepairItems.AddRange(actionResult);
                allRows.AddRange(
                    RepairActionPresentation.BuildRepairRows(
                            action,
                            actionResult,
                            BuildRepairResultCoverImage)
                        .Select(row => RepairActionPresentation.PrefixActionRow(action, row)));

                // Per-action counts come from the normalized results of this group. Only failed
                // entries are listed with their paths and messages.
                DiagnosticsLog.Info(
                    "quick_repair.action_completed",
                    new
                    {
                        action = action.ToString(),
                        updatedCount = actionResult.Count(entry => entry.Status == RepairExecutionStatus.Succeeded),
                        skippedCount = actionResult.Count(entry => entry.Status == RepairExecutionStatus.Skipped),
                        failedCount = actionResult.Count(entry => entry.Status == RepairExecutionStatus.Failed),
                        failures = actionResult
                            .Where(entry => entry.Status == RepairExecutionStatus.Failed)
                            .Select(entry => new
                            {
                                filePath = entry.FilePath,
                                targetFilePath = entry.TargetFilePath,
                                message = entry.Message,
                                detailMessage = entry.DetailMessage
                            })
                            .ToArray()
                    },
                    operationId);
            }

            // The trial is charged only for unactivated licenses, when something succeeded, and
            // when the preview bypass is not set.
            if (!_licenseSnapshot.IsActivated && totalSucceeded > 0 && !LocalPreviewBuildBypassesTrial)
            {
                // A track is charged once however many of its actions succeeded, and paths
                // differing only in case count as one track. Two succeeded actions on the same
                // file therefore consume a single unit.
                var updatedTrackCount = sessionResult.Entries
                    .Where(entry => entry.Result.Status == RepairExecutionStatus.Succeeded)
                    .Select(entry => entry.RootOriginalFilePath)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Count();

                if (updatedTrackCount > 0)
                {
                    await _licenseService.ConsumeTrialAsync(updatedTrackCount, CancellationToken.None);

                    // The snapshot is refreshed after consumption so the license UI shows the
                    // remaining trial.
                    _licenseSnapshot = await _licenseService.RefreshAsync(CancellationToken.None);
                    UpdateLicenseUi();
                }
            }

            var finalTitle = LanguageCatalog.Get("quick_repair.complete.title");
            // Skips needing manual review are reported separately. The remaining skips are the
            // total minus those, clamped at zero. A total of 5 skips with 2 review skips gives 3
            // other skips.
            var reviewSkippedCount = allRepairSessionItems.Count(item =>
                RepairActionPresentation.IsManualReviewSkippedResult(item.ActionType, item.Result));
            var otherSkippedCount = Math.Max(0, totalSkipped - reviewSkippedCount);
            // Four summary texts are chosen by whether anything succeeded and whether any review
            // skips exist.
            var finalSummary = totalSucceeded > 0
                ? reviewSkippedCount > 0
                    ? LanguageCatalog.Format("quick_repair.complete.summary_with_review", totalSucceeded, reviewSkippedCount, otherSkippedCount, totalFailed)
                    : LanguageCatalog.Format("quick_repair.complete.summary", totalSucceeded, otherSkippedCount, totalFailed)
                : reviewSkippedCount > 0
                    ? LanguageCatalog.Format("quick_repair.complete.summary_empty_with_review", reviewSkippedCount, otherSkippedCount, totalFailed)
                    : LanguageCatalog.Format("quick_repair.complete.summary_empty", otherSkippedCount, totalFailed);

            // resolvedCount logs the record count before any write-limit trimming.
            DiagnosticsLog.Info(
                "quick_repair.completed",
                new
                {
                    resolvedCount = records.Count,
                    updatedCount = totalSucceeded,
                    skippedCount = totalSkipped,
                    failedCount = totalFailed
                },
                operationId);

            // Undo is offered only when at least one action succeeded. Selection restore data is
            // passed only when the caller asked to preserve the selection.
            await CompleteRepairSessionAsync(
                finalTitle,
                finalSummary,
                allRows,
                canUndo: totalSucceeded > 0,
                hasRestoreBackup: hasRestoreBackup,
                actionKind: LastActionKind.QuickRepair,
                activityName: LanguageCatalog.Get("quick_repair.complete.activity_name"),
                allRepairSessionItems,
                originalSelectionPaths: preserveCurrentSelection ? originalSelectionPaths : null,
                selectionRestoreContext: preserveCurrentSelection ? selectionRestoreContext : null);
        }
        catch (Exception exception)
        {
            // Any exception from the run, including one from the service or the trial calls, is
            // logged with the operation id and handed to HandleRepairSessionFailure.
            DiagnosticsLog.Error(
                "quick_repair.failed",
                exception,
                new
                {
                    fileCount = records.Count,
                    actions = actions.Select(action => action.ToString()).ToArray(),
                    preserveCurrentSelection
                },
                operationId);
            HandleRepairSessionFailure(exception);
        }
        finally
        {
            // Runs on every exit from the try block, including the early return when the trimmed
            // set has nothing to do, so the busy state is always cleared.
            EndRepairSessionUi();
            SetBusyState(false);
        }
    }

    /// <summary>
    /// A minimized window also becomes maximized, since only the maximized state maps to Normal.
    /// </summary>
    private void ToggleWindowState() =>
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

    /// <summary>
    /// Builds a new record that copies the listed properties and gives the clone its own issue
    /// objects. Any property not listed keeps the clone's default value.
    /// </summary>
    private static MusicFileRecord CloneWorkingRecord(MusicFileRecord record)
    {
        var clone = new MusicFileRecord
        {
            FilePath = record.FilePath,
            FileName = record.FileName,
            Title = record.Title,
            Artist = record.Artist,
            Album = record.Album,
            AlbumArtist = record.AlbumArtist,
            Year = record.Year,
            TrackNumber = record.TrackNumber,
            DiscNumber = record.DiscNumber,
            Duration = record.Duration,
            AudioBitrateKbps = record.AudioBitrateKbps,
            FileSizeBytes = record.FileSizeBytes,
            LastModifiedUtc = record.LastModifiedUtc,
            ContentHashSha256 = record.ContentHashSha256,
            MusicBrainzRecordingId = record.MusicBrainzRecordingId,
            MusicBrainzReleaseId = record.MusicBrainzReleaseId,
            HasConfirmedOnlineSongInfo = record.HasConfirmedOnlineSongInfo,
            HasTitleMetadata = record.HasTitleMetadata,
            HasArtistMetadata = record.HasArtistMetadata,
            HasAlbumMetadata = record.HasAlbumMetadata,
            HasLyrics = record.HasLyrics,
            HasCoverArt = record.HasCoverArt,
            CoverWidth = record.CoverWidth,
            CoverHeight = record.CoverHeight,
            HasReplayGainData = record.HasReplayGainData
        };

        // Each issue is recreated with its category and message, so adding or removing issues on
        // the clone does not change the original's list.
        foreach (var issue in record.Issues)
        {
            clone.Issues.Add(new MusicFileIssue
            {
                Category = issue.Category,
                Message = issue.Message
            });
        }

        return clone;
    }
}
