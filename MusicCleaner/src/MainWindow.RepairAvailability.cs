/*
 * Records the outcome of each repair session per file and refreshes the repair cards, the
 * quick-fix queue and the library toolbar from the current scan. PairRepairResults turns raw
 * results into session items tied to the scanned records. RememberRepairDisplayStates then groups
 * those items by the file's final path, merges the actions already recorded for that path and for
 * any earlier path, and writes both a display state and a live status per file. When anything
 * changed, it invalidates the scan metrics. The UI update methods fall back to empty-state texts
 * and layouts while `_scanResult` is null.
 */
using Microsoft.Win32;
using MusicCleaner.Core.Models;
using MusicCleaner.Core.Services;
using MusicCleaner.Localization;
using System.Collections.Concurrent;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace MusicCleaner;

public partial class MainWindow
{
    /// <summary>
    /// Runs two passes in order: succeeded results first, then skipped results counted as
    /// unresolved. If one path has both, the second pass overwrites the green "updated" state with
    /// the manual-review state, and its action set still includes what the first pass just stored.
    /// </summary>
    private void RememberRepairDisplayStates(IEnumerable<RepairSessionItem> repairItems)
    {
        // Set when any entry is written or removed, so InvalidateScanMetrics is called at most
        // once, after both passes.
        var repairDisplayStatesChanged = false;
        // Groups by TargetFilePath when present, otherwise FilePath, ignoring case. A rename of
        // a.mp3 to b.mp3 is therefore keyed under b.mp3, and several results for the same final
        // file merge into one state.
        foreach (var repairGroup in repairItems
            .Where(item => item.Result.Status == RepairExecutionStatus.Succeeded)
            .GroupBy(item => string.IsNullOrWhiteSpace(item.Result.TargetFilePath) ? item.Result.FilePath : item.Result.TargetFilePath, StringComparer.OrdinalIgnoreCase))
        {
            var repairGroupItems = repairGroup.ToList();
            var latestResult = repairGroupItems[^1].Result;
            var resolvedPath = repairGroup.Key;
            // A group whose path is blank has no entry to key on, so it is skipped.
            if (string.IsNullOrWhiteSpace(resolvedPath))
            {
                continue;
            }

            // Starts from the actions already recorded for this path, so completions from earlier
            // sessions are not lost when a new batch arrives.
            var completedActions = new HashSet<RepairActionType>();
            if (_repairDisplayStates.TryGetValue(resolvedPath, out var existingDisplayState))
            {
                completedActions.UnionWith(existingDisplayState.CompletedActions);
            }

            // Rename and organize repairs change the key, so actions recorded under the file's old
            // path are carried over to the new one.
            foreach (var repairItem in repairGroupItems)
            {
                if (!string.IsNullOrWhiteSpace(repairItem.OriginalFilePath)
                    && _repairDisplayStates.TryGetValue(repairItem.OriginalFilePath, out var originalDisplayState))
                {
                    completedActions.UnionWith(originalDisplayState.CompletedActions);
                }
            }

            // Once merged, entries under old paths are dropped so the same file is not shown
            // twice. An item whose old path equals the resolved path is kept, because that entry
            // is replaced below.
            foreach (var repairItem in repairGroupItems.Where(item => !string.IsNullOrWhiteSpace(item.OriginalFilePath)
                         && !string.Equals(item.OriginalFilePath, resolvedPath, StringComparison.OrdinalIgnoreCase)))
            {
                _repairDisplayStates.Remove(repairItem.OriginalFilePath);
                repairDisplayStatesChanged = true;
            }

            // Markers are widened here, so a RefreshSongInfo repair also counts as completed for
            // FixId3Info, as GetCompletedActionMarkers defines.
            completedActions.UnionWith(repairGroupItems.SelectMany(GetCompletedActionMarkers));
            // Categories come from the merged action set, so a card reflects every action
            // completed so far, not just this batch.
            var completedIssueCategories = completedActions.SelectMany(GetIssueCategoriesForAction).ToHashSet();
            // Labels cover this batch's actions plus earlier ones. The case-insensitive Distinct
            // on the label text collapses different actions that share a label.
            var completedIssueLabels = repairGroupItems.Select(item => item.ActionType)
                .Concat(completedActions)
                .Distinct()
                .Select(GetCompletedRepairActionLabel)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // One detail section per distinct action for this path. Blank sections are dropped,
            // and exact duplicates are removed.
            var completedRepairDetails = repairGroupItems.Select(item => item.ActionType)
                .Concat(completedActions)
                .Distinct()
                .Select(actionType => BuildCompletedIssueDetailSection(actionType, resolvedPath))
                .Where(section => !string.IsNullOrWhiteSpace(section))
                .Distinct(StringComparer.Ordinal)
                .ToList();
            // Replaces any existing state for the path with a green "updated" state carrying the
            // merged actions, categories and message.
            _repairDisplayStates[resolvedPath] = new RepairDisplayState(
                LanguageCatalog.Get("result.status.updated"),
                new SolidColorBrush(Color.FromRgb(233, 245, 235)),
                new SolidColorBrush(Color.FromRgb(116, 176, 128)),
                new SolidColorBrush(Color.FromRgb(53, 125, 70)),
                completedActions,
                completedIssueCategories,
                BuildCompletedIssueMessage(completedIssueLabels, completedRepairDetails));
            repairDisplayStatesChanged = true;
            // The live status line is built from the same labels, so it matches the card message.
            _liveTrackStatuses[resolvedPath] = new LibraryLiveTrackStatus(
                BuildRepairSessionSummaryText(completedIssueLabels),
                new SolidColorBrush(Color.FromRgb(53, 125, 70)));
        }

        // Only skipped results that IsUnresolvedAutomaticRepairResult accepts reach this pass,
        // grouped by the same key as the success pass.
        foreach (var repairGroup in repairItems
            .Where(IsUnresolvedAutomaticRepairResult)
            .GroupBy(item => string.IsNullOrWhiteSpace(item.Result.TargetFilePath) ? item.Result.FilePath : item.Result.TargetFilePath, StringComparer.OrdinalIgnoreCase))
        {
            var repairGroupItems = repairGroup.ToList();
            var unresolvedPath = repairGroup.Key;
            if (string.IsNullOrWhiteSpace(unresolvedPath))
            {
                continue;
            }

            // Despite its name, this set holds completed-action markers. It merges earlier
            // actions, those under old paths and, at the union below, the skipped items' own
            // actions. Entries under old paths are merged but not removed in this pass.
            var unresolvedActions = new HashSet<RepairActionType>();
            if (_repairDisplayStates.TryGetValue(unresolvedPath, out var existingDisplayState))
            {
                unresolvedActions.UnionWith(existingDisplayState.CompletedActions);
            }

            foreach (var repairItem in repairGroupItems)
            {
                if (!string.IsNullOrWhiteSpace(repairItem.OriginalFilePath)
                    && _repairDisplayStates.TryGetValue(repairItem.OriginalFilePath, out var originalDisplayState))
                {
                    unresolvedActions.UnionWith(originalDisplayState.CompletedActions);
                }
            }

            unresolvedActions.UnionWith(repairGroupItems.SelectMany(GetCompletedActionMarkers));
            var unresolvedIssueCategories = unresolvedActions.SelectMany(GetIssueCategoriesForAction).ToHashSet();
            // Each section is built from the item's own action and result, so the message carries
            // the per-item reason. Identical sections appear once.
            var unresolvedRepairLabels = repairGroupItems
                .Select(item => BuildUnresolvedIssueDetailSection(item.ActionType, item.Result))
                .Where(section => !string.IsNullOrWhiteSpace(section))
                .Distinct(StringComparer.Ordinal)
                .ToList();
            // Amber brushes and RequiresManualReview mark the file as needing manual attention.
            _repairDisplayStates[unresolvedPath] = new RepairDisplayState(
                LanguageCatalog.Get("result.status.needs_manual_review"),
                new SolidColorBrush(Color.FromRgb(255, 248, 232)),
                new SolidColorBrush(Color.FromRgb(224, 184, 96)),
                new SolidColorBrush(Color.FromRgb(132, 94, 28)),
                unresolvedActions,
                unresolvedIssueCategories,
                BuildUnresolvedIssueMessage(unresolvedRepairLabels),
                RequiresManualReview: true);
            repairDisplayStatesChanged = true;
            _liveTrackStatuses[unresolvedPath] = new LibraryLiveTrackStatus(
                LanguageCatalog.Get("selected.panel.unresolved.live_status"),
                new SolidColorBrush(Color.FromRgb(132, 94, 28)));
        }

        // Nothing is invalidated when neither pass wrote or removed an entry, for example when
        // every result failed.
        if (repairDisplayStatesChanged)
        {
            InvalidateScanMetrics();
        }
    }

    /// <summary>
    /// Not every skipped (manual review) result counts as unresolved. Tag, title, lyrics and cover
    /// results always do. RenameFiles and OrganizeLibrary results count only when the message is the localized
    /// target-exists text, so other review reasons for those actions leave the card unchanged. The
    /// comparison is exact, so it depends on both sides using the same catalog language.
    /// </summary>
    private static bool IsUnresolvedAutomaticRepairResult(RepairSessionItem item)
    {
        // Only skipped results can be unresolved. Succeeded or failed ones return false here.
        if (item.Result.Status != RepairExecutionStatus.Skipped)
        {
            return false;
        }

        return item.ActionType switch
        {
            RepairActionType.FixId3Info
                or RepairActionType.RefreshSongInfo
                or RepairActionType.FixLyrics
                or RepairActionType.UpgradeCoverArt => true,
            RepairActionType.RenameFiles => string.Equals(item.Result.Message, LanguageCatalog.Get("repair.filename.target_exists"), StringComparison.Ordinal),
            RepairActionType.OrganizeLibrary => string.Equals(item.Result.Message, LanguageCatalog.Get("repair.folder.target_exists"), StringComparison.Ordinal),
            _ => false
        };
    }

    /// <summary>
    /// A RefreshSongInfo repair also yields FixId3Info, so a title fix marks the tag repair as done as
    /// well.
    /// </summary>
    private static IEnumerable<RepairActionType> GetCompletedActionMarkers(RepairSessionItem item)
    {
        // The item's own action always comes first. RefreshSongInfo adds FixId3Info as a second
        // marker.
        yield return item.ActionType;
        if (item.ActionType == RepairActionType.RefreshSongInfo)
        {
            yield return RepairActionType.FixId3Info;
        }
    }

    /// <summary>
    /// Builds one session item per result whose original path belongs to the given records, matched
    /// ignoring case. It uses OriginalFilePath when set, otherwise FilePath. For example, a result
    /// with an empty OriginalFilePath and FilePath "A.mp3" pairs with a record at "a.mp3".
    /// Unmatched results are dropped, result order is kept, and every item is stamped with
    /// actionType.
    /// </summary>
    private static IReadOnlyList<RepairSessionItem> PairRepairResults(
        RepairActionType actionType,
        IReadOnlyList<MusicFileRecord> records,
        IReadOnlyList<RepairExecutionItemResult> results)
    {
        var eligibleOriginalPaths = records.Select(record => record.FilePath).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var sessionItems = new List<RepairSessionItem>(results.Count);
        foreach (var result in results)
        {
            var originalPath = string.IsNullOrWhiteSpace(result.OriginalFilePath) ? result.FilePath : result.OriginalFilePath;
            if (eligibleOriginalPaths.Contains(originalPath))
            {
                sessionItems.Add(new RepairSessionItem(actionType, originalPath, result));
            }
        }

        return sessionItems;
    }

    /// <summary>
    /// The returned sequence is deferred, so the issue checks and CanRunAction run each time it is
    /// enumerated.
    /// </summary>
    private static IEnumerable<MusicFileRecord> GetEligibleRepairTargets(
        RepairActionType actionType,
        IEnumerable<MusicFileRecord> records)
    {
        // Lyrics, cover, file name and folder targets must also pass
        // RepairActionDependencyPolicy.CanRunAction. FixId3Info, RefreshSongInfo and NormalizeVolume need only
        // a matching issue. A cover target can match on either MissingCoverArt or LowQualityCoverArt. Any
        // other action yields nothing.
        return actionType switch
        {
            RepairActionType.FixId3Info => records.Where(record => record.Issues.Any(issue => issue.Category == IssueCategory.MissingSongInfo)),
            RepairActionType.RefreshSongInfo => records.Where(record => record.Issues.Any(issue => issue.Category == IssueCategory.LowConfidenceSongInfo)),
            RepairActionType.FixLyrics => records.Where(record => RepairActionDependencyPolicy.CanRunAction(record, actionType)
                && record.Issues.Any(issue => issue.Category == IssueCategory.MissingLyrics)),
            RepairActionType.UpgradeCoverArt => records.Where(record => RepairActionDependencyPolicy.CanRunAction(record, actionType)
                && record.Issues.Any(issue => issue.Category is IssueCategory.MissingCoverArt or IssueCategory.LowQualityCoverArt)),
            RepairActionType.NormalizeVolume => records.Where(record => record.Issues.Any(issue => issue.Category == IssueCategory.VolumeNotUnified)),
            RepairActionType.RenameFiles => records.Where(record => RepairActionDependencyPolicy.CanRunAction(record, actionType)
                && record.Issues.Any(issue => issue.Category == IssueCategory.FilenameIssues)),
            RepairActionType.OrganizeLibrary => records.Where(record => RepairActionDependencyPolicy.CanRunAction(record, actionType)
                && record.Issues.Any(issue => issue.Category == IssueCategory.DirectoryIssues)),
            _ => Array.Empty<MusicFileRecord>()
        };
    }

    /// <summary>
    /// Without a scan, this method fills in the zero and empty texts and returns before any metrics
    /// or cards are touched.
    /// </summary>
    private void UpdateRepairAvailability()
    {
        if (_scanResult is null)
        {
            QuickRepairHintText.Text = LanguageCatalog.Get("quick_repair.hint.import_first");
            QuickFixQueueHintText.Text = LanguageCatalog.Get("queue.hint.empty");
            QuickFixQueueMetaText.Text = LanguageCatalog.Get("queue.meta.zero");
            LibraryQueueSummaryHintText.Text = LanguageCatalog.Get("queue.hint.empty");
            LibraryQueueSummaryMetaText.Text = LanguageCatalog.Get("queue.meta.zero");
            LibrarySummaryText.Text = LanguageCatalog.Get("library.summary.zero");
            // The toolbar summary mirrors the library summary in both branches.
            LibraryToolbarSummaryText.Text = LibrarySummaryText.Text;
            return;
        }

        // Called once, before any card or queue text is updated in this method.
        EnsureScanMetrics();

        // RefreshSongInfo has no card of its own here.
        UpdateRepairCard(RepairActionType.FixId3Info, Id3FixCountText, PreviewId3FixesButton, ApplyId3FixesButton);
        UpdateRepairCard(RepairActionType.FixLyrics, LyricsFixCountText, PreviewLyricsFixesButton, ApplyLyricsFixesButton);
        UpdateRepairCard(RepairActionType.UpgradeCoverArt, CoverFixCountText, PreviewCoverFixesButton, ApplyCoverFixesButton);
        UpdateRepairCard(RepairActionType.NormalizeVolume, VolumeFixCountText, PreviewVolumeFixesButton, ApplyVolumeFixesButton);
        UpdateRepairCard(RepairActionType.RenameFiles, RenameFixCountText, PreviewRenameFixesButton, ApplyRenameFixesButton);
        UpdateRepairCard(RepairActionType.OrganizeLibrary, OrganizeFixCountText, PreviewOrganizeFixesButton, ApplyOrganizeFixesButton);
        UpdateLibraryWorkbenchSummaryText();
        UpdateQuickFixQueueHint();
        UpdateQuickFixQueueMeta();
        UpdateQuickFixQueueDisplay();
    }

    /// <summary>
    /// Switches the library action area between the pre-import layout and the scanned-library
    /// layout. Only the scanned branch refreshes the responsive layout after rendering.
    /// </summary>
    private void UpdateQuickRepairCallToAction()
    {
        if (_scanResult is null)
        {
            LibrarySearchPanel.Visibility = Visibility.Collapsed;
            LibraryImportCallout.Visibility = Visibility.Collapsed;
            UpdateLibraryQueueSummaryChrome();
            LibraryActionButtonsShell.Margin = new Thickness(0);
            // The corner radius reuses the LibraryWorkspaceBottomPadding value, so the shell's
            // rounding follows the workspace padding.
            LibraryActionButtonsShell.CornerRadius = new CornerRadius(LibraryWorkspaceBottomPadding);
            LibraryActionButtonsShell.Background = new SolidColorBrush(Color.FromRgb(251, 252, 254));
            LibraryChooseFolderButton.Visibility = Visibility.Visible;
            LibraryChooseFilesButton.Visibility = Visibility.Visible;
            LibraryScanPcButton.Visibility = Visibility.Visible;
            LibraryRefreshButton.Visibility = Visibility.Collapsed;
            LibraryChooseFolderButton.Style = (Style)FindResource("CompactPrimaryActionButtonStyle");
            LibraryChooseFilesButton.Style = (Style)FindResource("CompactSecondaryActionButtonStyle");
            LibraryScanPcButton.Style = (Style)FindResource("CompactSecondaryActionButtonStyle");
            LibraryHistoryButton.Visibility = Visibility.Collapsed;
            UpdateProblemFocusedCallToActions();
            return;
        }

        LibraryChooseFolderButton.Visibility = Visibility.Visible;
        LibraryChooseFilesButton.Visibility = Visibility.Visible;
        LibraryScanPcButton.Visibility = Visibility.Visible;
        // Refresh is offered only when something is selected. History appears only after at least
        // one row is in _lastActionRows.
        LibraryRefreshButton.Visibility = HasSelection() ? Visibility.Visible : Visibility.Collapsed;
        LibrarySearchPanel.Visibility = Visibility.Visible;
        LibraryImportCallout.Visibility = Visibility.Collapsed;
        UpdateLibraryQueueSummaryChrome();
        LibraryActionButtonsShell.Background = new SolidColorBrush(Color.FromRgb(248, 250, 252));
        LibraryChooseFolderButton.Style = (Style)FindResource("CompactPrimaryActionButtonStyle");
        LibraryChooseFilesButton.Style = (Style)FindResource("CompactSecondaryActionButtonStyle");
        LibraryScanPcButton.Style = (Style)FindResource("CompactTertiaryActionButtonStyle");
        LibraryRefreshButton.Style = (Style)FindResource("CompactSecondaryActionButtonStyle");
        LibraryHistoryButton.Visibility = _lastActionRows.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        UpdateProblemFocusedCallToActions();

        RefreshResponsiveLayoutAfterCurrentRender();
    }

    private void UpdateProblemFocusedCallToActions()
    {
        var repairStatistics = _scanResult is null ? null : GetLibraryRepairStatistics();
        // With no scan, the statistics are null, the sum is null and the count becomes 0, even if
        // duplicate groups exist. With 5 suggested changes and 2 duplicate groups, the count is 7
        // and the button uses the formatted "start_count" text. Exactly 1 uses the singular key,
        // and 0 uses the plain start text.
        var actionableProblemCount = (repairStatistics?.TotalSuggestedChanges + _duplicateReviewGroupCount) ?? 0;
        // Tracks with issues plus duplicate groups decide only the queue title, not the button
        // count.
        var problemTrackCount = (repairStatistics?.TracksWithScannedIssues + _duplicateReviewGroupCount) ?? 0;
        var quickRepairButtonText = actionableProblemCount > 0
            ? actionableProblemCount == 1
                ? LanguageCatalog.Get("quick_repair.button.start_count_singular")
                : LanguageCatalog.Format("quick_repair.button.start_count", actionableProblemCount)
            : LanguageCatalog.Get("quick_repair.button.start");
        ApplyRecommendedFixesButton.Content = quickRepairButtonText;
        CompactQuickFixButton.Content = quickRepairButtonText;
        QuickFixQueueTitleText.Text = problemTrackCount > 0
            ? LanguageCatalog.Get("queue.title.problems_found")
            : LanguageCatalog.Get("queue.title");
        // Called in both the scanned and unscanned layouts, since both branches end here.
        UpdateDuplicateReviewEntry();
    }
}
