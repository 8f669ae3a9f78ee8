/*
 * Turns repair results into localized text for the selected-track panel and session summaries,
 * drives the window's UI through a repair session, and restores the library grid's selection, row
 * order and scroll position after a rescan. A session begins with BeginRepairSessionUi, which
 * creates the cancellation source that progress updates read. It then ends through
 * CompleteRepairSessionAsync, HandleRepairSessionFailure or HandleRepairSessionCancelled, and
 * EndRepairSessionUi disposes that source. After repairs, RefreshLibraryAfterRepairAsync rescans,
 * ranks new and old file paths, and reselects rows through the selection restore service, clearing
 * the issue filter and search text as a fallback. GetPresentationRecord hides issues covered by
 * completed repair actions by building a filtered copy of the scanned record.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using MusicCleaner.Core.Models;
using MusicCleaner.Core.Scanning;
using MusicCleaner.Core.Workflow;
using MusicCleaner.Localization;
using MusicCleaner.Infrastructure.Library;

namespace MusicCleaner;

public partial class MainWindow : Window
{
    /// <summary>
    /// Maps a repair action to the issue categories it counts as resolving, for
    /// GetPresentationRecord to union. RefreshSongInfo covers both missing and low-confidence song
    /// info, while FixId3Info covers only missing info. Actions outside the switch get an empty
    /// set, so they hide no issues.
    /// </summary>
    private static IReadOnlySet<IssueCategory> GetIssueCategoriesForAction(RepairActionType actionType)
    {
        return actionType switch
        {
            RepairActionType.FixId3Info => new HashSet<IssueCategory> { IssueCategory.MissingSongInfo },
            RepairActionType.RefreshSongInfo => new HashSet<IssueCategory> { IssueCategory.MissingSongInfo, IssueCategory.LowConfidenceSongInfo },
            RepairActionType.FixLyrics => new HashSet<IssueCategory> { IssueCategory.MissingLyrics },
            RepairActionType.UpgradeCoverArt => new HashSet<IssueCategory> { IssueCategory.MissingCoverArt, IssueCategory.LowQualityCoverArt },
            RepairActionType.NormalizeVolume => new HashSet<IssueCategory> { IssueCategory.VolumeNotUnified },
            RepairActionType.RenameFiles => new HashSet<IssueCategory> { IssueCategory.FilenameIssues },
            RepairActionType.OrganizeLibrary => new HashSet<IssueCategory> { IssueCategory.DirectoryIssues },
            _ => new HashSet<IssueCategory>(),
        };
    }

    private static string BuildRepairSessionSummaryText(IReadOnlyList<string> summaryLabels)
    {
        // With no labels, the generic updated text is shown instead of formatting an empty joined
        // list.
        return summaryLabels.Count == 0
            ? LanguageCatalog.Get("result.status.updated")
            : LanguageCatalog.Format("repair.session.summary", JoinReadableList(summaryLabels));
    }

    /// <summary>
    /// The result is the summary alone, or the summary, a blank line, and the detail sections
    /// passed through BuildIndexedList.
    /// </summary>
    private static string BuildCompletedIssueMessage(IReadOnlyList<string> summaryLabels, IReadOnlyList<string> detailSections)
    {
        var summary = summaryLabels.Count == 0
            ? LanguageCatalog.Get("selected.panel.completed.summary")
            : LanguageCatalog.Format("selected.panel.completed.summary_with_actions", JoinReadableList(summaryLabels));

        if (detailSections.Count == 0)
        {
            return summary;
        }

        return string.Join(Environment.NewLine + Environment.NewLine, summary, BuildIndexedList(detailSections));
    }

    /// <summary>
    /// Unlike the completed message, the summary is dropped once details exist. A single detail is
    /// returned as is, and two or more go through BuildIndexedList.
    /// </summary>
    private static string BuildUnresolvedIssueMessage(IReadOnlyList<string> detailSections)
    {
        var summary = LanguageCatalog.Get("selected.panel.unresolved.summary");

        if (detailSections.Count == 0)
        {
            return summary;
        }

        return detailSections.Count == 1
            ? detailSections[0]
            : BuildIndexedList(detailSections);
    }

    private static string BuildRepairSessionDetailSection(RepairActionType actionType, RepairExecutionItemResult result)
    {
        // DetailMessage is preferred and Message is the fallback. If both are null or whitespace,
        // only the action's display name is returned.
        var detail = result.DetailMessage ?? result.Message;
        return string.IsNullOrWhiteSpace(detail)
            ? RepairActionPresentation.GetActionDisplayName(actionType)
            : LanguageCatalog.Format(
                "result.row.details_with_action",
                RepairActionPresentation.GetActionDisplayName(actionType),
                detail);
    }

    /// <summary>
    /// resolvedPath is read only for renames and folder moves. For "D:\Music\A\song.mp3", a rename
    /// shows "song.mp3" and an organize shows the whole path.
    /// </summary>
    private static string BuildCompletedIssueDetailSection(RepairActionType actionType, string resolvedPath)
    {
        return actionType switch
        {
            RepairActionType.FixId3Info => LanguageCatalog.Get("selected.panel.completed.detail.id3"),
            RepairActionType.RefreshSongInfo => LanguageCatalog.Get("selected.panel.completed.detail.id3"),
            RepairActionType.FixLyrics => LanguageCatalog.Get("selected.panel.completed.detail.lyrics"),
            RepairActionType.UpgradeCoverArt => LanguageCatalog.Get("selected.panel.completed.detail.cover"),
            RepairActionType.NormalizeVolume => LanguageCatalog.Get("selected.panel.completed.detail.volume"),
            RepairActionType.RenameFiles => string.Join(
                Environment.NewLine,
                LanguageCatalog.Get("selected.panel.completed.detail.filename"),
                LanguageCatalog.Format("selected.panel.completed.detail.filename_name", Path.GetFileName(resolvedPath))),
            RepairActionType.OrganizeLibrary => string.Join(
                Environment.NewLine,
                LanguageCatalog.Get("selected.panel.completed.detail.folder"),
                LanguageCatalog.Format("selected.panel.completed.detail.location", resolvedPath)),
            _ => LanguageCatalog.Get("selected.panel.completed.summary"),
        };
    }

    private static string BuildUnresolvedIssueDetailSection(RepairActionType actionType, RepairExecutionItemResult result)
    {
        // A non-blank detail is normally shown verbatim. The exception is the ID3 "no safe
        // changes" text, which is swapped for the panel's own wording when the action is
        // FixId3Info or RefreshSongInfo.
        var detail = result.DetailMessage ?? result.Message;
        if (!string.IsNullOrWhiteSpace(detail))
        {
            // The ordinal match is against the localized string, so it only hits when the detail
            // was produced from the same catalog language that is active now.
            return actionType is RepairActionType.FixId3Info or RepairActionType.RefreshSongInfo &&
                   string.Equals(detail, LanguageCatalog.Get("repair.id3.no_safe_changes"), StringComparison.Ordinal)
                ? (actionType == RepairActionType.RefreshSongInfo
                    ? LanguageCatalog.Get("selected.panel.unresolved.detail.refresh")
                    : LanguageCatalog.Get("selected.panel.unresolved.detail.id3"))
                : detail;
        }

        // With no detail at all, volume, rename and organize actions share the default unresolved
        // text.
        return actionType switch
        {
            RepairActionType.FixId3Info => LanguageCatalog.Get("selected.panel.unresolved.detail.id3"),
            RepairActionType.RefreshSongInfo => LanguageCatalog.Get("selected.panel.unresolved.detail.refresh"),
            RepairActionType.FixLyrics => LanguageCatalog.Get("selected.panel.unresolved.detail.lyrics"),
            RepairActionType.UpgradeCoverArt => LanguageCatalog.Get("selected.panel.unresolved.detail.cover"),
            _ => LanguageCatalog.Get("selected.panel.unresolved.detail.default"),
        };
    }

    /// <summary>
    /// Short done-label per action, used in summary lists. Unknown actions fall back to the generic
    /// updated text.
    /// </summary>
    private static string GetCompletedRepairActionLabel(RepairActionType actionType)
    {
        return actionType switch
        {
            RepairActionType.FixId3Info => LanguageCatalog.Get("progress.id3.done"),
            RepairActionType.RefreshSongInfo => LanguageCatalog.Get("progress.refresh.done"),
            RepairActionType.FixLyrics => LanguageCatalog.Get("progress.lyrics.done"),
            RepairActionType.UpgradeCoverArt => LanguageCatalog.Get("progress.cover.done"),
            RepairActionType.NormalizeVolume => LanguageCatalog.Get("progress.volume.done"),
            RepairActionType.RenameFiles => LanguageCatalog.Get("progress.filename.done"),
            RepairActionType.OrganizeLibrary => LanguageCatalog.Get("progress.folder.done"),
            _ => LanguageCatalog.Get("result.status.updated"),
        };
    }

    private async Task RefreshLibraryAfterRepairAsync(
        IReadOnlyList<RepairExecutionItemResult> repairItems,
        IReadOnlyList<string> originalSelectionPaths,
        LibrarySelectionRestoreContext selectionRestoreContext,
        bool forceRefresh = false)
    {
        // Without a selection there is nothing to restore, so the rescan is skipped unless
        // forceRefresh asks for it.
        if (!forceRefresh && !HasSelection())
        {
            return;
        }

        // Positions are recorded before RunScanAsync so they describe the rows the user saw before
        // the rescan.
        RememberVisibleLibraryPositions();
        await RunScanAsync(showCompletionBanner: false, preserveLibraryView: true);
        ShowStep(AppStep.Scan);

        // Candidate order: each item's target path, or its old path when the target is blank; then
        // every non-blank old path; then the original selection. A renamed file is therefore
        // looked for at its new path first.
        var preferredSelectionPaths = LibrarySelectionRestoreService.BuildDistinctPaths(
            repairItems
                .Select(item => string.IsNullOrWhiteSpace(item.TargetFilePath) ? item.FilePath : item.TargetFilePath)
                .Concat(repairItems
                    .Where(item => !string.IsNullOrWhiteSpace(item.FilePath))
                    .Select(item => item.FilePath!))
                .Concat(originalSelectionPaths));
        RememberPinnedLibraryPosition(preferredSelectionPaths, originalSelectionPaths, selectionRestoreContext);

        // On success the filter and search text are left untouched.
        if (TryReselectLibraryRows(preferredSelectionPaths, selectionRestoreContext))
        {
            return;
        }

        // With neither filter nor search active, nothing could be hiding the rows, so only the
        // panel is refreshed.
        if (_activeIssueFilter is null && string.IsNullOrWhiteSpace(_librarySearchText))
        {
            UpdateSelectedTrackPanel();
            return;
        }

        // A filter or search may hide repaired rows, for example when an issue filter no longer
        // matches a fixed file. Both are cleared, the view is rebuilt, and reselection is tried
        // once more. That attempt refreshes the panel whether or not it succeeds.
        _activeIssueFilter = null;
        if (!string.IsNullOrWhiteSpace(_librarySearchText))
        {
            LibrarySearchBox.Text = string.Empty;
        }
        UpdateIssueFilterButtons();
        RefreshCurrentLibraryView();
        TryReselectLibraryRows(preferredSelectionPaths, selectionRestoreContext);
    }

    private void RememberVisibleLibraryPositions()
    {
        _librarySelectionRestoreService.RememberVisiblePositions(
            _libraryPinnedPositions,
            _libraryItems.Select(row => row.FilePath));
    }

    private void RememberPinnedLibraryPosition(
        IReadOnlyList<string> preferredSelectionPaths,
        IReadOnlyList<string> originalSelectionPaths,
        LibrarySelectionRestoreContext selectionRestoreContext)
    {
        _librarySelectionRestoreService.RememberPinnedPosition(
            _libraryPinnedPositions,
            preferredSelectionPaths,
            originalSelectionPaths,
            selectionRestoreContext);
    }

    /// <summary>
    /// Snapshots the selection before a repair so TryReselectLibraryRows and the restore service
    /// can put it back afterwards.
    /// </summary>
    private LibrarySelectionRestoreContext CaptureLibrarySelectionRestoreContext()
    {
        var selectedPaths = GetSelectedLibraryRowPaths();
        // Falls back to the first selected IssueRow when SelectedItem is not an IssueRow.
        var anchorRow = IssueDetailsGrid.SelectedItem as IssueRow
            ?? IssueDetailsGrid.SelectedItems.OfType<IssueRow>().FirstOrDefault();
        var anchorPath = anchorRow?.FilePath;
        var anchorIndex = anchorRow is null ? (int?)null : _libraryItems.IndexOf(anchorRow);
        double? anchorScrollOffset = null;
        if (anchorRow is not null)
        {
            var anchorItemsIndex = _libraryItems.IndexOf(anchorRow);
            var scrollViewer = FindDescendant<System.Windows.Controls.ScrollViewer>(IssueDetailsGrid);
            if (anchorItemsIndex >= 0 && scrollViewer is not null)
            {
                // Offset is the anchor's item index minus the viewer's VerticalOffset, clamped at
                // zero. A row at index 40 with VerticalOffset 35 gives 5, and a row scrolled above
                // the top gives 0.
                anchorScrollOffset = Math.Max(0, anchorItemsIndex - scrollViewer.VerticalOffset);
            }
        }

        return new LibrarySelectionRestoreContext(
            selectedPaths,
            anchorPath,
            AnchorVisibleIndex: anchorIndex,
            AnchorOffsetFromTop: anchorScrollOffset);
    }

    private List<string> GetSelectedLibraryRowPaths()
    {
        // Case-insensitive Distinct makes a path selected through two rows count once.
        return IssueDetailsGrid.SelectedItems
            .OfType<IssueRow>()
            .Select(row => row.FilePath)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private bool TryReselectLibraryRows(
        IEnumerable<string> filePaths,
        LibrarySelectionRestoreContext selectionRestoreContext)
    {
        // The plan only considers paths that still have a row after the rescan. Every return path
        // refreshes the selected-track panel.
        var plan = _librarySelectionRestoreService.BuildReselectionPlan(
            filePaths,
            path => _libraryRowsByPath.ContainsKey(path),
            selectionRestoreContext);
        if (plan.SelectedPaths.Count == 0)
        {
            UpdateSelectedTrackPanel();
            return false;
        }

        // Clearing first leaves exactly the planned rows selected, not a mix with the pre-scan
        // selection.
        IssueDetailsGrid.SelectedItems.Clear();
        foreach (var path in plan.SelectedPaths)
        {
            if (_libraryRowsByPath.TryGetValue(path, out var row))
            {
                IssueDetailsGrid.SelectedItems.Add(row);
            }
        }

        // Every planned path can still miss the row lookup, and in that case no selection is
        // reported.
        if (IssueDetailsGrid.SelectedItems.Count == 0)
        {
            UpdateSelectedTrackPanel();
            return false;
        }

        // The planned anchor is preferred; otherwise the first selected row serves as the anchor.
        var anchorRow = plan.AnchorPath is not null && _libraryRowsByPath.TryGetValue(plan.AnchorPath, out var selectedAnchorRow)
            ? selectedAnchorRow
            : IssueDetailsGrid.SelectedItems.OfType<IssueRow>().FirstOrDefault();
        if (anchorRow is not null)
        {
            // The row is moved to its target index before it becomes SelectedItem and is scrolled
            // into view. The offset restore is queued last so it overrides the scroll done by
            // ScrollIntoView.
            RestoreLibraryRowPosition(anchorRow, selectionRestoreContext);
            IssueDetailsGrid.SelectedItem = anchorRow;
            IssueDetailsGrid.ScrollIntoView(anchorRow);
            RestoreLibraryScrollPosition(anchorRow, selectionRestoreContext);
        }

        UpdateSelectedTrackPanel();
        return true;
    }

    private void RestoreLibraryRowPosition(IssueRow anchorRow, LibrarySelectionRestoreContext selectionRestoreContext)
    {
        // The service returns the index where the anchor row should sit, given the context, the
        // current index and the item count. Null leaves the order unchanged.
        var currentIndex = _libraryItems.IndexOf(anchorRow);
        var targetIndex = _librarySelectionRestoreService.ComputeTargetIndex(
            selectionRestoreContext,
            currentIndex,
            _libraryItems.Count);
        if (targetIndex is null)
        {
            return;
        }

        _libraryItems.Move(currentIndex, targetIndex.Value);
        // DisplayIndex is positional, so every row after a Move must be renumbered.
        RenumberLibraryItems();
    }

    private void RestoreLibraryScrollPosition(IssueRow anchorRow, LibrarySelectionRestoreContext selectionRestoreContext)
    {
        var anchorIndex = _libraryItems.IndexOf(anchorRow);
        var targetOffset = _librarySelectionRestoreService.ComputeTargetScrollOffset(
            selectionRestoreContext,
            anchorIndex);
        if (targetOffset is null)
        {
            return;
        }

        // Background priority runs after layout and render work, so the scroll viewer already
        // reflects ScrollIntoView when the offset is applied.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            var scrollViewer = FindDescendant<System.Windows.Controls.ScrollViewer>(IssueDetailsGrid);
            scrollViewer?.ScrollToVerticalOffset(targetOffset.Value);
        }), DispatcherPriority.Background);
    }

    private void RenumberLibraryItems()
    {
        for (var index = 0; index < _libraryItems.Count; index++)
        {
            // DisplayIndex is one-based: the item at index 0 shows 1.
            _libraryItems[index].DisplayIndex = index + 1;
        }
    }

    private void QueueCleanupProgressRefresh(string title, string detail, string currentItem, int processed, int total)
    {
        // CanCancel is true only while a cancellation source exists and has not been cancelled.
        // The flush callback is posted to the dispatcher at Background priority, so
        // FlushCleanupProgressRefresh runs on the UI thread.
        _cleanupProgressDispatchService.Queue(
            new CleanupProgressUpdate(title, detail, currentItem, processed, total, _repairCancellation is not null && !_repairCancellation.IsCancellationRequested),
            callback => Dispatcher.InvokeAsync(callback, DispatcherPriority.Background).Task,
            FlushCleanupProgressRefresh);
    }

    private void FlushCleanupProgressRefresh(CleanupProgressUpdate update)
    {
        // The latest detail and current item are also kept in fields, alongside the values shown
        // on screen.
        _cleanupProgressDetail = update.Detail;
        _cleanupProgressCurrentItem = update.CurrentItem;
        CancelCleanupButton.IsEnabled = update.CanCancel;
        UpdateCleanupProgressCurrentItemText(update.CurrentItem, update.Detail);
        ShowCleanupProgressPanel(update.Title, update.Detail, update.Processed, update.Total);
    }

    private static bool UsesOnlineLookup(RepairActionType actionType)
    {
        // Lists the four actions treated as online lookups. GetRepairProgressDetail uses this list
        // to choose the online progress text.
        return actionType is RepairActionType.FixId3Info
            or RepairActionType.RefreshSongInfo
            or RepairActionType.FixLyrics
            or RepairActionType.UpgradeCoverArt;
    }

    private static string GetRepairProgressDetail(RepairActionType actionType, bool quickRepair)
    {
        // Each action has separate quick-repair and cleanup keys. Actions outside the switch get
        // null and fall through to the later branches.
        var key = actionType switch
        {
            RepairActionType.FixId3Info => quickRepair ? "quick_repair.progress.detail.id3" : "cleanup.progress.detail.id3",
            RepairActionType.RefreshSongInfo => quickRepair ? "quick_repair.progress.detail.refresh" : "cleanup.progress.detail.refresh",
            RepairActionType.FixLyrics => quickRepair ? "quick_repair.progress.detail.lyrics" : "cleanup.progress.detail.lyrics",
            RepairActionType.UpgradeCoverArt => quickRepair ? "quick_repair.progress.detail.cover" : "cleanup.progress.detail.cover",
            RepairActionType.NormalizeVolume => quickRepair ? "quick_repair.progress.detail.volume" : "cleanup.progress.detail.volume",
            RepairActionType.RenameFiles => quickRepair ? "quick_repair.progress.detail.filename" : "cleanup.progress.detail.filename",
            RepairActionType.OrganizeLibrary => quickRepair ? "quick_repair.progress.detail.folder" : "cleanup.progress.detail.folder",
            _ => null,
        };

        if (!string.IsNullOrWhiteSpace(key))
        {
            return LanguageCatalog.Get(key);
        }

        if (UsesOnlineLookup(actionType))
        {
            return LanguageCatalog.Get(quickRepair ? "quick_repair.progress.online_detail" : "cleanup.progress.online_detail");
        }

        // The quick-repair fallback inserts the action's quick-repair label, lowercased with the
        // invariant culture.
        return quickRepair
            ? LanguageCatalog.Format(
                "quick_repair.progress.processing_detail",
                RepairActionPresentation.GetQuickRepairActionLabel(actionType).ToLowerInvariant())
            : LanguageCatalog.Get("cleanup.progress.selected_detail");
    }

    private void BeginRepairSessionUi(string busyText, string progressTitle, string progressDetail, int totalWork)
    {
        // The busy state is set with its own cancel button and progress panel off, because the
        // cleanup panel and CancelCleanupButton below take over those roles.
        ShowStep(AppStep.Scan);
        HideStatusBanner();
        SetBusyState(isBusy: true, busyText: busyText, showCancelButton: false, showProgressPanel: false, enableScanButton: false);
        // Any leftover source is disposed before it is replaced, so each session gets a fresh,
        // uncancelled token.
        _repairCancellation?.Dispose();
        _repairCancellation = new CancellationTokenSource();
        // The stopwatch restarts from zero and the UI timer starts. The progress panel starts at 0
        // of totalWork.
        _cleanupStopwatch.Restart();
        _cleanupUiTimer.Start();
        _cleanupProgressCurrentItem = string.Empty;
        ShowCleanupProgressPanel(progressTitle, progressDetail, 0, totalWork);
        CancelCleanupButton.Content = LanguageCatalog.Get("cleanup.progress.cancel");
        CancelCleanupButton.IsEnabled = true;
        CancelCleanupButton.Visibility = Visibility.Visible;
    }

    private void HandleRepairSessionFailure(Exception ex)
    {
        // Cancellation, including subclasses of OperationCanceledException, is shown as a
        // cancelled run rather than an error.
        if (ex is OperationCanceledException)
        {
            HandleRepairSessionCancelled();
            return;
        }

        // Order: a modal error dialog first, then the status pill, a banner in two hex colors, and
        // finally the hidden progress panel.
        AppMessageBox.Show(
            this,
            LanguageCatalog.Format("dialog.quick_repair.failed.body", ex.Message),
            LanguageCatalog.Get("dialog.quick_repair.failed.title"),
            MessageBoxButton.OK,
            MessageBoxImage.Error);
        StatusPillText.Text = LanguageCatalog.Get("dialog.quick_repair.failed.status");
        ShowStatusBanner(
            LanguageCatalog.Get("dialog.quick_repair.failed.banner_title"),
            LanguageCatalog.Get("dialog.quick_repair.failed.banner_detail"),
            "#F6EBEE",
            "#D6C4CB");
        HideCleanupProgressPanel();
    }

    private void HandleRepairSessionCancelled()
    {
        // Same sequence as the failure path, but without a dialog and with the cancelled banner
        // colors.
        StatusPillText.Text = LanguageCatalog.Get("cleanup.cancelled.status");
        ShowStatusBanner(
            LanguageCatalog.Get("cleanup.cancelled.banner_title"),
            LanguageCatalog.Get("cleanup.cancelled.banner_detail"),
            "#EDF3FA",
            "#B8CAE6");
        HideCleanupProgressPanel();
        // A cancelled run keeps a restore point for the files it already changed.
        _ = RefreshLatestBackupUndoStateAsync();
    }

    private void EndRepairSessionUi()
    {
        // Nulling the source makes later progress updates report CanCancel false.
        _repairCancellation?.Dispose();
        _repairCancellation = null;
        HideCleanupProgressPanel();
    }

    private void UpdateLastRepairActionState(string title, string summary, IReadOnlyList<ActionRow> rows, bool canUndo, LastActionKind actionKind)
    {
        _lastActionTitle = title;
        _lastActionSummary = summary;
        _lastActionRows = rows;
        // The completion time uses the local clock with its offset.
        _lastActionCompletedAt = DateTimeOffset.Now;
        _lastActionCanUndo = canUndo;
        _lastActionKind = actionKind;
        UpdateLastActionUi();
    }

    private async Task CompleteRepairSessionAsync(
        string title,
        string summary,
        IReadOnlyList<ActionRow> rows,
        bool canUndo,
        bool hasRestoreBackup,
        LastActionKind actionKind,
        string activityName,
        IReadOnlyList<RepairSessionItem> repairSessionItems,
        IReadOnlyList<string>? originalSelectionPaths,
        LibrarySelectionRestoreContext? selectionRestoreContext)
    {
        // Undo is offered only when the caller allows it and a restore backup exists.
        UpdateLastRepairActionState(title, summary, rows, canUndo && hasRestoreBackup, actionKind);
        AppendActivityLog(activityName, rows);
        // Results are stored and display states remembered before the library refresh, so they are
        // in place when the rescan rebuilds the rows.
        RememberLocalLibraryRepairResults(repairSessionItems);
        RememberRepairDisplayStates(repairSessionItems);
        await RefreshSessionLibraryAfterRepairAsync(repairSessionItems, originalSelectionPaths, selectionRestoreContext);
        StatusPillText.Text = title;
        HideStatusBanner();
        // The status pill takes the session title, and the details are shown only after the
        // refresh completes.
        await ShowLastActionDetailsAfterCleanupAsync();
    }

    private void RememberLocalLibraryRepairResults(IReadOnlyList<RepairSessionItem> repairSessionItems)
    {
        foreach (var item in repairSessionItems)
        {
            // A scanned record is matched case-insensitively by original path or result path. With
            // no scan or no match, a minimal record holding only the original path and file name
            // is stored.
            var record = _scanResult?.Files.FirstOrDefault(record =>
                string.Equals(record.FilePath, item.OriginalFilePath, StringComparison.OrdinalIgnoreCase)
                || string.Equals(record.FilePath, item.Result.FilePath, StringComparison.OrdinalIgnoreCase))
                ?? new MusicFileRecord
                {
                    FilePath = item.OriginalFilePath,
                    FileName = Path.GetFileName(item.OriginalFilePath),
                };

            _localLibraryStore.RememberRepairResult(item.ActionType, record, item.Result);
        }
    }

    private MusicFileRecord GetPresentationRecord(MusicFileRecord record, string? filePath = null)
    {
        // filePath lets the completed actions be looked up under a path other than
        // record.FilePath.
        var completedActions = GetEffectiveCompletedRepairActions(record, filePath ?? record.FilePath);
        // The same instance is returned whenever nothing would change: no completed actions, no
        // issues, no resolved categories, or no issue matching them.
        if (completedActions.Count == 0 || record.Issues.Count == 0)
        {
            return record;
        }

        // Example: completed RefreshSongInfo with issues MissingSongInfo and MissingLyrics leaves
        // a copy holding only MissingLyrics.
        var resolvedCategories = completedActions
            .SelectMany(GetIssueCategoriesForAction)
            .ToHashSet();
        if (resolvedCategories.Count == 0)
        {
            return record;
        }

        var filteredIssues = record.Issues
            .Where(issue => !resolvedCategories.Contains(issue.Category))
            .ToList();
        if (filteredIssues.Count == record.Issues.Count)
        {
            return record;
        }

        // Fields are copied one by one, so a property added to MusicFileRecord is lost in the
        // display copy unless it is also added here.
        var displayRecord = new MusicFileRecord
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
            HasTitleMetadata = record.HasTitleMetadata,
            HasArtistMetadata = record.HasArtistMetadata,
            HasAlbumMetadata = record.HasAlbumMetadata,
            HasLyrics = record.HasLyrics,
            HasCoverArt = record.HasCoverArt,
            CoverWidth = record.CoverWidth,
            CoverHeight = record.CoverHeight,
            HasReplayGainData = record.HasReplayGainData,
        };

        // Attempted categories carry over unchanged, including those of the hidden issues.
        foreach (var category in record.AttemptedIssueCategories)
        {
            displayRecord.AttemptedIssueCategories.Add(category);
        }

        foreach (var issue in filteredIssues)
        {
            // Issues are copied as new objects with only Category and Message, so the copy never
            // shares issue instances with the scanned record.
            displayRecord.Issues.Add(new MusicFileIssue
            {
                Category = issue.Category,
                Message = issue.Message,
            });
        }

        return displayRecord;
    }
}
