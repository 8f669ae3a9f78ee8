/*
 * Fills the library's selected-track side panel and selection toolbar from whatever rows are
 * selected in IssueDetailsGrid, with separate handling for no selection, several selected rows and
 * a single row. For a single row it looks up the matching scan record by file path and combines
 * its available, completed, blocked and manual-review repair state into the label, summary text
 * and button states. Counting helpers sum per-record action sets, and a cheaper "fast" path built
 * on the context-menu offer rules feeds the toolbar and the multi-selection button.
 * EnsureSelectedTrackPanelVisible defers scrolling to the dispatcher so that layout has settled
 * first.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Microsoft.Win32;
using MusicCleaner.Localization;
using MusicCleaner.Core.Models;
using Microsoft.VisualBasic;
using MusicCleaner.Core.Services;

namespace MusicCleaner;

public partial class MainWindow : Window
{
    /// <summary>
    /// Redraws the whole panel from the current grid selection; each branch sets every control it
    /// owns, so no state from an earlier selection carries over. The toolbar is updated first in
    /// every case.
    /// </summary>
    private void UpdateSelectedTrackPanel()
    {
        var selectedCount = IssueDetailsGrid.SelectedItems.Count;
        UpdateLibrarySelectionToolbar(selectedCount);

        // Empty selection: collapse the panel and reset it to placeholder text with every action
        // disabled or hidden.
        if (selectedCount == 0)
        {
            LibrarySelectedTrackPanel.Visibility = System.Windows.Visibility.Collapsed;
            UpdateResponsiveLayout();
            SelectedTrackTitleText.Text = LanguageCatalog.Get("selected.panel.none.title");
            SelectedTrackMetaText.Text = LanguageCatalog.Get("selected.panel.none.meta");
            SelectedTrackIssueText.Text = LanguageCatalog.Get("selected.panel.none.detail");
            SelectedTrackIssueText.Visibility = System.Windows.Visibility.Visible;
            SelectedPanelDetailsLabelText.Visibility = System.Windows.Visibility.Collapsed;
            SelectedTrackIssueActionsPanel.Children.Clear();
            SelectedTrackCoverImage.Source = null;
            SelectedTrackQuickRepairButton.Content = LanguageCatalog.Get("library.button.repair_selected");
            SelectedTrackQuickRepairButton.IsEnabled = false;
            SelectedTrackQuickRepairButton.Visibility = System.Windows.Visibility.Collapsed;
            SelectedTrackEditTagsButton.IsEnabled = false;
            SelectedTrackExportButton.IsEnabled = false;
            SelectedTrackFindReplaceButton.IsEnabled = false;
            SelectedTrackFindReplaceButton.Visibility = System.Windows.Visibility.Collapsed;
            SelectedTrackWriteModeText.Text = GetSelectedTrackWriteModeText(false);
            SelectedTrackUndoLatestButton.Visibility = System.Windows.Visibility.Collapsed;
            SelectedTrackUndoLatestButton.IsEnabled = false;
            return;
        }

        // Several rows: at most LargeLibrarySelectionThreshold rows are inspected, so summary
        // text, cover and counts reflect only that first slice.
        if (selectedCount > 1)
        {
            LibrarySelectedTrackPanel.Visibility = System.Windows.Visibility.Visible;
            UpdateResponsiveLayout();
            var selectedIssueRows = IssueDetailsGrid.SelectedItems
                .OfType<IssueRow>()
                .Take(LargeLibrarySelectionThreshold)
                .ToList();
            // Badge texts are deduplicated ignoring case, so "Missing art", "missing art" and "Bad
            // tags" produce a two-entry summary.
            var selectedBadgeTypes = selectedIssueRows
                .Select(selected => selected.ProblemBadgeText)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            SelectedTrackTitleText.Text = LanguageCatalog.Format("selected.panel.multi.title", selectedCount);
            SelectedTrackMetaText.Text = LanguageCatalog.Get("selected.panel.multi.meta");
            SelectedTrackIssueText.Text = BuildMultiSelectionIssueSummary(selectedBadgeTypes);
            SelectedTrackIssueText.Visibility = System.Windows.Visibility.Visible;
            SelectedPanelDetailsLabelText.Visibility = System.Windows.Visibility.Visible;
            SelectedTrackIssueActionsPanel.Children.Clear();
            SelectedTrackCoverImage.Source = selectedIssueRows.FirstOrDefault()?.CoverImage;

            // Rows are reduced to one record per file path (ignoring case), so two rows for the
            // same file are counted once.
            var selectedRecords = selectedIssueRows
                .Select(d => d.SourceRecord)
                .DistinctBy(record => record.FilePath, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Above the threshold the fix count is skipped (null); "is not 0" then still enables
            // the button, which shows the plain selected-count label instead of a fix count.
            int? availableFixCount = selectedCount > LargeLibrarySelectionThreshold
                ? null
                : GetSelectedTrackAvailableFixCountFast(selectedRecords);

            SelectedTrackQuickRepairButton.Content = availableFixCount is > 0
                ? GetRepairProblemsButtonText("library.button.repair_available_count", "library.button.repair_available_count_singular", availableFixCount.Value)
                : LanguageCatalog.Format("library.button.repair_selected_count", selectedCount);
            SelectedTrackQuickRepairButton.IsEnabled = availableFixCount is not 0;
            SelectedTrackQuickRepairButton.Visibility = System.Windows.Visibility.Visible;
            SelectedTrackEditTagsButton.IsEnabled = false;
            SelectedTrackExportButton.IsEnabled = true;
            SelectedTrackFindReplaceButton.IsEnabled = true;
            SelectedTrackFindReplaceButton.Visibility = System.Windows.Visibility.Visible;
            SelectedTrackWriteModeText.Text = GetSelectedTrackWriteModeText(false);
            SelectedTrackUndoLatestButton.Visibility = System.Windows.Visibility.Collapsed;
            SelectedTrackUndoLatestButton.IsEnabled = false;
            return;
        }

        // Single row: prefer SelectedItem and otherwise take the first IssueRow; First expects at
        // least one IssueRow in the selection.
        var selectedIssueRow = IssueDetailsGrid.SelectedItem as IssueRow
            ?? IssueDetailsGrid.SelectedItems.OfType<IssueRow>().First();
        // The record is null when there is no scan result or no file path matches ignoring case;
        // every derived value below falls back to empty, zero or false in that case.
        var record = _scanResult?.Files.FirstOrDefault(file =>
            string.Equals(file.FilePath, selectedIssueRow.FilePath, StringComparison.OrdinalIgnoreCase));
        LibrarySelectedTrackPanel.Visibility = System.Windows.Visibility.Visible;
        UpdateResponsiveLayout();
        SelectedTrackTitleText.Text = selectedIssueRow.Title;
        SelectedTrackMetaText.Text = BuildSelectedTrackMetaText(selectedIssueRow.Artist, selectedIssueRow.Album);
        var selectedIssueActions = record == null
            ? (IReadOnlyList<SelectedTrackIssueActionItem>)Array.Empty<SelectedTrackIssueActionItem>()
            : BuildSelectedTrackIssueActions(record, selectedIssueRow.FilePath);
        var presentationRecord = record == null
            ? null
            : GetPresentationRecord(record, selectedIssueRow.FilePath);
        // True when at least one repair action is recorded as completed for this file; this gates
        // the undo button together with _lastActionCanUndo.
        var hasCompletedActions = (record == null
                ? EmptyRepairActionSet
                : GetEffectiveCompletedRepairActions(record, selectedIssueRow.FilePath))
            .Count > 0;
        var hasManualReviewState = HasManualReviewState(selectedIssueRow.FilePath);
        var hasIssues = presentationRecord?.Issues.Count > 0;
        var blockedActionCount = record == null
            ? 0
            : GetBlockedTrackRepairActionCount(record, selectedIssueRow.FilePath);
        var hasBlockedNextStepState = record != null
                                      && HasBlockedSongInfoNextStepState(record, selectedIssueRow.FilePath, selectedIssueActions);
        var canUndoSingleAction = _lastActionCanUndo && hasCompletedActions;
        var hasAvailableIssueActions = selectedIssueActions.Count > 0;
        SelectedTrackIssueText.Text = BuildSelectedTrackIssueSummary(record, selectedIssueRow, selectedIssueActions, hasCompletedActions);
        SelectedTrackCoverImage.Source = record == null
            ? selectedIssueRow.CoverImage
            : GetCoverImage(record);
        // hasActionableIssues counts enabled actions only, while hasAvailableIssueActions also
        // counts disabled ones; both drive the branches below.
        var hasActionableIssues = selectedIssueActions.Any(item => item.IsEnabled);
        var visibleActionableIssueCount = record == null
            ? 0
            : GetSelectedTrackVisibleProblemCount(record, selectedIssueRow.FilePath);
        var availableFixCountForSelection = selectedIssueActions.Count(item => item.IsEnabled);
        // When enabled actions exist and the track is neither under manual review nor blocked, the
        // action buttons replace the summary text, so it is hidden.
        SelectedTrackIssueText.Visibility = hasActionableIssues && !hasManualReviewState && !hasBlockedNextStepState
            ? System.Windows.Visibility.Collapsed
            : System.Windows.Visibility.Visible;

        // Branch order sets priority: a blocked next step beats manual review, which beats
        // available actions, completed work, plain issues and attempted categories, with "ready"
        // as the final case.
        if (hasBlockedNextStepState)
        {
            SelectedPanelDetailsLabelText.Text = LanguageCatalog.Get("selected.panel.manual_review.title");
            SelectedPanelDetailsLabelText.Visibility = System.Windows.Visibility.Visible;
            SelectedTrackIssueText.Text = BuildBlockedSongInfoNextStepMessage(selectedIssueRow.FilePath, blockedActionCount);
        }
        else if (hasManualReviewState)
        {
            SelectedPanelDetailsLabelText.Text = LanguageCatalog.Get("selected.panel.manual_review.title");
            SelectedPanelDetailsLabelText.Visibility = System.Windows.Visibility.Visible;
            // Prefer the row's own issue message, then a blocked-action count, then a generic
            // unresolved summary.
            SelectedTrackIssueText.Text = !string.IsNullOrWhiteSpace(selectedIssueRow.IssueMessage)
                ? selectedIssueRow.IssueMessage
                : blockedActionCount > 0
                    ? LanguageCatalog.Format("selected.panel.manual_review.detail", blockedActionCount)
                    : LanguageCatalog.Get("selected.panel.unresolved.summary");
        }
        else if (hasActionableIssues || hasAvailableIssueActions)
        {
            SelectedPanelDetailsLabelText.Text = LanguageCatalog.Get("selected.panel.details");
            SelectedPanelDetailsLabelText.Visibility = System.Windows.Visibility.Visible;
        }
        else if (hasCompletedActions)
        {
            SelectedPanelDetailsLabelText.Text = LanguageCatalog.Get("selected.panel.completed.title");
            SelectedPanelDetailsLabelText.Visibility = System.Windows.Visibility.Visible;
        }
        else if (hasIssues)
        {
            SelectedPanelDetailsLabelText.Text = LanguageCatalog.Get("selected.panel.problem_details");
            SelectedPanelDetailsLabelText.Visibility = System.Windows.Visibility.Visible;
        }
        else if (presentationRecord?.AttemptedIssueCategories.Count > 0)
        {
            SelectedPanelDetailsLabelText.Text = LanguageCatalog.Get("selected.panel.attempted_review.title");
            SelectedPanelDetailsLabelText.Visibility = System.Windows.Visibility.Visible;
            // Only this branch and the two review branches above replace the summary text built
            // earlier.
            SelectedTrackIssueText.Text = LibraryPresentationFormatter.BuildDetailedIssueText(
                presentationRecord,
                _folderOrganizationSettings);
        }
        else
        {
            SelectedPanelDetailsLabelText.Text = LanguageCatalog.Get("selected.panel.ready.title");
            SelectedPanelDetailsLabelText.Visibility = System.Windows.Visibility.Visible;
        }

        SelectedTrackQuickRepairButton.Content = availableFixCountForSelection > 0
            ? GetRepairProblemsButtonText("library.button.repair_available_count", "library.button.repair_available_count_singular", availableFixCountForSelection)
            : LanguageCatalog.Get("library.button.repair_all_issues");
        // Enabling depends on enabled actions, while visibility depends on the visible problem
        // count and the absence of review or blocking, so the button can be visible but disabled.
        SelectedTrackQuickRepairButton.IsEnabled = hasActionableIssues;
        SelectedTrackQuickRepairButton.Visibility = visibleActionableIssueCount > 0 &&
                                                    !hasManualReviewState &&
                                                    !hasBlockedNextStepState
            ? System.Windows.Visibility.Visible
                    : System.Windows.Visibility.Collapsed;
        // Edit, export and find-replace need a scan record; find-replace is kept hidden for a
        // single track and shown only for multi-selection.
        SelectedTrackEditTagsButton.IsEnabled = record != null;
        SelectedTrackExportButton.IsEnabled = record != null;
        SelectedTrackFindReplaceButton.IsEnabled = record != null;
        SelectedTrackFindReplaceButton.Visibility = System.Windows.Visibility.Collapsed;
        SelectedTrackWriteModeText.Text = GetSelectedTrackWriteModeText(canUndoSingleAction);
        SelectedTrackUndoLatestButton.Visibility = canUndoSingleAction ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        SelectedTrackUndoLatestButton.IsEnabled = canUndoSingleAction;

        // Action buttons are rebuilt from the same action list used for the counts above, keeping
        // button text and the panel in step.
        if (hasAvailableIssueActions)
        {
            UpdateSelectedTrackIssueActions(record, selectedIssueRow.FilePath, selectedIssueActions);
        }
        else
        {
            SelectedTrackIssueActionsPanel.Children.Clear();
        }
    }

    /// <summary>
    /// Coalesces repeated requests into one Background-priority dispatcher callback, so scrolling
    /// runs after pending layout work.
    /// </summary>
    private void EnsureSelectedTrackPanelVisible()
    {
        if (!HasLibraryTrackSelection() || _selectedTrackPanelVisibilityQueued)
        {
            return;
        }

        // The flag blocks further queuing until the callback runs; it is cleared at the start of
        // the callback so later calls can queue again.
        _selectedTrackPanelVisibilityQueued = true;
        Dispatcher.BeginInvoke(() =>
        {
            _selectedTrackPanelVisibilityQueued = false;
            // The selection may have been cleared between queuing and running, so it is checked
            // again.
            if (!HasLibraryTrackSelection())
            {
                return;
            }

            LibrarySelectedTrackScrollViewer.ScrollToHome();
            // Scrolling the main view to the panel happens only when the window is at least 1180
            // wide and the panel's top edge is not already in view.
            if (ActualWidth >= 1180 &&
                !IsElementTopVisibleInScrollViewer(LibrarySelectedTrackPanel, MainContentScrollViewer))
            {
                LibrarySelectedTrackPanel.BringIntoView();
            }
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Reports whether the element's top edge falls inside the scroll viewer's viewport; with
    /// viewport height 600, a top of 650 or of -10 returns false.
    /// </summary>
    private static bool IsElementTopVisibleInScrollViewer(
        FrameworkElement element,
        ScrollViewer scrollViewer)
    {
        // Before load or layout the transform and viewport height are meaningless, so the result
        // is treated as not visible.
        if (!element.IsLoaded || !scrollViewer.IsLoaded || scrollViewer.ViewportHeight <= 0)
        {
            return false;
        }

        try
        {
            // The variable holds the element's whole bounds in viewer coordinates; only its Top is
            // compared.
            var topLeft = element.TransformToAncestor(scrollViewer)
                .TransformBounds(new Rect(0, 0, element.ActualWidth, element.ActualHeight));
            return topLeft.Top >= 0 && topLeft.Top < scrollViewer.ViewportHeight;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// The toolbar swaps with the search panel: search shows only after a scan and while nothing is
    /// selected.
    /// </summary>
    private void UpdateLibrarySelectionToolbar(int selectedCount)
    {
        var hasSelection = selectedCount > 0;
        LibrarySelectionActionsPanel.Visibility = hasSelection ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        LibrarySearchPanel.Visibility = _scanResult != null && !hasSelection
            ? System.Windows.Visibility.Visible
            : System.Windows.Visibility.Collapsed;
        LibrarySelectAllButton.IsEnabled = _libraryItems.Count > 0;
        LibraryClearSelectionButton.IsEnabled = hasSelection;

        // The repair-selection button is offered only for two or more tracks; single tracks use
        // the side panel's quick repair button.
        var canRepairSelection = selectedCount > 1;
        // Records are gathered only within the threshold; larger selections use an empty list, so
        // availableFixCount stays 0.
        var selectedTrackRecords = (hasSelection && selectedCount <= LargeLibrarySelectionThreshold
                ? IssueDetailsGrid.SelectedItems.OfType<IssueRow>().ToList()
                : new List<IssueRow>())
            .Select(row => row.SourceRecord)
            .DistinctBy(record => record.FilePath, StringComparer.OrdinalIgnoreCase)
            .ToList();
        var availableFixCount = hasSelection && selectedCount <= LargeLibrarySelectionThreshold
            ? GetSelectedTrackAvailableFixCountFast(selectedTrackRecords)
            : 0;
        LibraryRepairSelectionButton.Visibility = canRepairSelection
            ? System.Windows.Visibility.Visible
            : System.Windows.Visibility.Collapsed;
        // Above the threshold the button is enabled without counting; otherwise it needs at least
        // one offered fix.
        LibraryRepairSelectionButton.IsEnabled = canRepairSelection && (selectedCount > LargeLibrarySelectionThreshold || availableFixCount > 0);
        LibraryRepairSelectionButton.Content = selectedCount switch
        {
            0 => LanguageCatalog.Get("library.button.repair_selected"),
            1 => LanguageCatalog.Get("library.button.repair_this_track"),
            _ => availableFixCount > 0
                ? GetRepairProblemsButtonText("library.button.repair_available_count", "library.button.repair_available_count_singular", availableFixCount)
                : LanguageCatalog.Format("library.button.repair_selected_count", selectedCount)
        };
        LibrarySelectionToolbarText.Text = selectedCount switch
        {
            0 => LanguageCatalog.Get("library.selection_toolbar.none"),
            1 => LanguageCatalog.Get("library.selection_toolbar.single"),
            _ => LanguageCatalog.Format("library.selection_toolbar.multi", selectedCount)
        };
        LibrarySelectionSummaryText.Text = string.Empty;
        LibrarySelectionSummaryText.Visibility = System.Windows.Visibility.Collapsed;
    }

    /// <summary>
    /// Samples at most takeCount selected rows and returns true on the first one with an offered
    /// action; large selections sample Math.Min(MaxInitialLibraryCoverLoads,
    /// LargeLibrarySelectionThreshold) rows.
    /// </summary>
    private bool HasLikelyRepairableSelection(int selectedCount)
    {
        if (selectedCount == 0)
        {
            return false;
        }

        var takeCount = selectedCount <= LargeLibrarySelectionThreshold
            ? LargeLibrarySelectionThreshold
            : Math.Min(MaxInitialLibraryCoverLoads, LargeLibrarySelectionThreshold);
        return IssueDetailsGrid.SelectedItems
            .OfType<IssueRow>()
            .Take(takeCount)
            .Any(row => GetContextMenuAvailableActionTypes(row.SourceRecord).Count > 0);
    }

    /// <summary>
    /// Sums offered actions per record without merging across records, so two tracks each offering
    /// the same action count as 2.
    /// </summary>
    private int GetSelectedTrackAvailableFixCountFast(IReadOnlyList<MusicCleaner.Core.Models.MusicFileRecord> records)
    {
        return records.Sum(record => GetContextMenuAvailableActionTypes(record).Count);
    }

    /// <summary>
    /// Tests every configurable quick-repair action; the HashSet keeps a type listed twice from
    /// being counted twice.
    /// </summary>
    private IReadOnlySet<RepairActionType> GetContextMenuAvailableActionTypes(MusicCleaner.Core.Models.MusicFileRecord record)
    {
        var actions = new HashSet<RepairActionType>();
        foreach (var actionType in GetConfigurableQuickRepairActions())
        {
            if (CanOfferContextMenuAction(record, actionType))
            {
                actions.Add(actionType);
            }
        }

        return actions;
    }

    /// <summary>
    /// An action is offered only when it maps to issue categories, the record has an issue in one
    /// of them, it is not already completed, not under manual review, allowed by the dependency
    /// policy, and not in an online cooldown; the checks stop at the first failure.
    /// </summary>
    private bool CanOfferContextMenuAction(MusicCleaner.Core.Models.MusicFileRecord record, RepairActionType actionType)
    {
        var filePath = record.FilePath;
        var actionCategories = GetIssueCategoriesForAction(actionType);
        return actionCategories.Count > 0
               && record.Issues.Any(issue => actionCategories.Contains(issue.Category))
               && !GetEffectiveCompletedRepairActions(record, filePath).Contains(actionType)
               && !HasManualReviewRepairAction(filePath, actionType)
               && RepairActionDependencyPolicy.CanRunAction(record, actionType)
               && !HasManualOnlineCooldown(filePath, actionType);
    }

    /// <summary>
    /// Uses the full actionable-count path rather than the fast context-menu count.
    /// </summary>
    private bool HasRepairableSelection()
    {
        var records = GetSelectedLibraryRecords();
        return records.Count > 0 && GetSelectedTrackAvailableFixCount(records) > 0;
    }
    /// <summary>
    /// A null filePath is passed through as is; the list overload passes each record's own path.
    /// </summary>
    private int GetSelectedTrackRepairProblemCount(MusicCleaner.Core.Models.MusicFileRecord record, string? filePath = null)
    {
        return GetTrackRepairStatistics(record, filePath).TotalActionCount;
    }
    private int GetSelectedTrackRepairProblemCount(IReadOnlyList<MusicCleaner.Core.Models.MusicFileRecord> records)
    {
        if (records.Count == 0)
        {
            return 0;
        }

        return records.Sum(record => GetTrackRepairStatistics(record, record.FilePath).TotalActionCount);
    }
    /// <summary>
    /// When the song-info fix or refresh is under manual review, every visible action that
    /// is under manual review is removed, not just those two.
    /// </summary>
    private int GetSelectedTrackVisibleProblemCount(MusicCleaner.Core.Models.MusicFileRecord record, string? filePath = null)
    {
        var visibleActionTypes = GetTrackVisibleActionTypes(record, filePath);
        var resolvedFilePath = filePath ?? record.FilePath;
        if (HasManualReviewRepairAction(resolvedFilePath, RepairActionType.FixId3Info) ||
            HasManualReviewRepairAction(resolvedFilePath, RepairActionType.RefreshSongInfo))
        {
            visibleActionTypes = visibleActionTypes
                .Where(action => !HasManualReviewRepairAction(resolvedFilePath, action))
                .ToHashSet();
        }
        return visibleActionTypes.Count;
    }

    /// <summary>
    /// Unlike the single-record overload, this sums visible action types without removing
    /// manual-review actions.
    /// </summary>
    private int GetSelectedTrackVisibleProblemCount(IReadOnlyList<MusicCleaner.Core.Models.MusicFileRecord> records)
    {
        if (records.Count == 0)
        {
            return 0;
        }

        return records.Sum(record => GetTrackVisibleActionTypes(record, record.FilePath).Count);
    }

    private int GetSelectedTrackAvailableFixCount(IReadOnlyList<MusicCleaner.Core.Models.MusicFileRecord> records)
    {
        if (records.Count == 0)
        {
            return 0;
        }

        return records.Sum(record => GetTrackActionableActionTypes(record, record.FilePath).Count);
    }

    /// <summary>
    /// A count of 1 uses the singular key unformatted; any other count, including 0, formats the
    /// plural key.
    /// </summary>
    private static string GetRepairProblemsButtonText(string pluralKey, string singularKey, int count)
    {
        return count == 1
            ? LanguageCatalog.Get(singularKey)
            : LanguageCatalog.Format(pluralKey, count);
    }

    /// <summary>
    /// True when any record is outside its RefreshSongInfo cooldown; an empty list gives false.
    /// </summary>
    private bool HasRefreshableSelection(IReadOnlyList<MusicCleaner.Core.Models.MusicFileRecord> records)
    {
        return records.Any(record => !HasManualOnlineCooldown(record.FilePath, RepairActionType.RefreshSongInfo));
    }

    /// <summary>
    /// With repair candidates present, any record outside cooldown is enough even if it is not
    /// itself a candidate; otherwise only action types that single-track repair accepts can
    /// qualify.
    /// </summary>
    private bool CanAttemptRepairAction(RepairActionType actionType, IReadOnlyList<MusicCleaner.Core.Models.MusicFileRecord> records)
    {
        if (records.Count == 0)
        {
            return false;
        }

        if (GetRepairCandidateCount(actionType, records) > 0)
        {
            return records.Any(record => !HasManualOnlineCooldown(record.FilePath, actionType));
        }

        return records.Any(record => CanAttemptSingleTrackRepair(record, actionType) && !HasManualOnlineCooldown(record.FilePath, actionType));
    }

    /// <summary>
    /// The record is not inspected; only RefreshSongInfo and FixId3Info return true.
    /// </summary>
    private static bool CanAttemptSingleTrackRepair(MusicCleaner.Core.Models.MusicFileRecord record, RepairActionType actionType)
    {
        return actionType switch
        {
            RepairActionType.RefreshSongInfo => true,
            RepairActionType.FixId3Info => true,
            _ => false
        };
    }
}
