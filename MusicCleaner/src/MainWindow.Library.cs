/*
 * Builds the library view and the quick-fix queue card inside the main window. Rows come from the
 * active issue filter and are narrowed by the search text. The resulting count feeds the summary
 * line, the toolbar copy and the footer, where pills and two action buttons change with the grid
 * selection. The queue-card updaters share _scanResult as their gate for "nothing scanned yet",
 * and each one fetches its own GetLibraryRepairStatistics snapshot. That snapshot supplies the
 * repair and cleanup pills, the breakdown text, the card styling and the collapsed-card copy,
 * which is kept in _libraryQueueCollapsedMetaSourceText and wrapped according to
 * _libraryQueueSummaryAutoCollapsed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using MusicCleaner.Core.Models;
using MusicCleaner.Core.Services;
using MusicCleaner.Localization;

namespace MusicCleaner;

public partial class MainWindow
{
    /// <summary>
    /// Rebuilds the grid from the active issue filter, then narrows it by the search box. Every
    /// summary below is given the post-search count. For example, if the filter yields 40 rows and
    /// "live 2020" keeps 6, the summary and footer both report 6.
    /// </summary>
    private void ApplyLibraryView(string title, bool showTitle)
    {
        var rows = BuildLibraryRows(_activeIssueFilter);
        // A blank or whitespace-only search leaves the filtered rows untouched, so no per-row
        // keyword checks run.
        if (!string.IsNullOrWhiteSpace(_librarySearchText))
        {
            rows = rows.Where(item => MatchesLibrarySearch(item, _librarySearchText)).ToList();
        }

        // Pushes the final rows into the grid before the summaries, so the counts shown match the
        // rows shown.
        SetLibraryItems(rows, title, showTitle);
        UpdateLibraryWorkbenchSummaryText3(rows.Count);
        // Writes the same two summary text blocks again, this time without the _scanResult gate,
        // and then refreshes the footer with the same count.
        UpdateLibrarySummaryDisplay(rows.Count);
    }

    /// <summary>
    /// With no scan result the summary shows the zero text; otherwise the text is built from the
    /// current repair statistics.
    /// </summary>
    private void UpdateLibrarySummaryText(int? visibleItems = null)
    {
        if (_scanResult is null)
        {
            LibrarySummaryText.Text = LanguageCatalog.Get("library.summary.zero");
            return;
        }

        LibrarySummaryText.Text = BuildLibrarySummaryText(visibleItems);
    }

    /// <summary>
    /// Refreshes the queue hint line and the summary card. Before any scan, every label returns to
    /// its waiting text, all three chips get an empty label with false, and the stats are cleared.
    /// </summary>
    private void UpdateQuickFixQueueHint()
    {
        if (_scanResult is null)
        {
            QuickFixQueueHintText.Text = LanguageCatalog.Get("queue.hint.empty");
            LibraryQueueSummaryMetaText.Text = LanguageCatalog.Get("queue.meta.zero");
            LibraryQueueSummaryProgressLabelText.Text = LanguageCatalog.Get("queue.progress.waiting");
            SetQueueSummaryChip(
                LibraryQueueSummaryPrimaryChipBorder,
                LibraryQueueSummaryPrimaryChipText,
                string.Empty,
                false);
            SetQueueSummaryChip(
                LibraryQueueSummarySecondaryChipBorder,
                LibraryQueueSummarySecondaryChipText,
                string.Empty,
                false);
            SetQueueSummaryChip(
                LibraryQueueSummaryDuplicateChipBorder,
                LibraryQueueSummaryDuplicateChipText,
                string.Empty,
                false);
            SetLibraryQueueCollapsedMetaText(LanguageCatalog.Get("queue.card.collapsed.meta"));
            // Passing null while _scanResult is null makes every count default to zero, so the
            // pills and buttons show their disabled texts.
            UpdateLibraryQueueSummaryStats(null);
            return;
        }

        // One snapshot drives the hint, the score block and the stats, so all three agree even if
        // the statistics change between calls.
        var counts = GetLibraryRepairStatistics();
        // The hint shows only the total track count from the snapshot.
        QuickFixQueueHintText.Text = LanguageCatalog.Format("queue.hint.scanned", counts.TotalTracks);
        UpdateLibraryQueueSummaryScore(counts);
        UpdateLibraryQueueSummaryStats(counts);
    }

    /// <summary>
    /// Follows the same reset and refresh pattern as UpdateQuickFixQueueHint, except that the queue
    /// meta line is written instead of the hint line.
    /// </summary>
    private void UpdateQuickFixQueueMeta()
    {
        if (_scanResult is null)
        {
            QuickFixQueueMetaText.Text = LanguageCatalog.Get("queue.meta.zero");
            LibraryQueueSummaryMetaText.Text = LanguageCatalog.Get("queue.meta.zero");
            LibraryQueueSummaryProgressLabelText.Text = LanguageCatalog.Get("queue.progress.waiting");
            SetQueueSummaryChip(
                LibraryQueueSummaryPrimaryChipBorder,
                LibraryQueueSummaryPrimaryChipText,
                string.Empty,
                false);
            SetQueueSummaryChip(
                LibraryQueueSummarySecondaryChipBorder,
                LibraryQueueSummarySecondaryChipText,
                string.Empty,
                false);
            SetQueueSummaryChip(
                LibraryQueueSummaryDuplicateChipBorder,
                LibraryQueueSummaryDuplicateChipText,
                string.Empty,
                false);
            SetLibraryQueueCollapsedMetaText(LanguageCatalog.Get("queue.card.collapsed.meta"));
            UpdateLibraryQueueSummaryStats(null);
            return;
        }

        var counts = GetLibraryRepairStatistics();
        // The meta line uses the composed summary from BuildQueueSummaryMetaText rather than the
        // bare track total.
        QuickFixQueueMetaText.Text = BuildQueueSummaryMetaText(counts);
        UpdateLibraryQueueSummaryScore(counts);
        UpdateLibraryQueueSummaryStats(counts);
    }

    /// <summary>
    /// Sets LibrarySummaryText with the same gate and builder as UpdateLibrarySummaryText.
    /// </summary>
    private void UpdateLibraryWorkbenchSummaryText(int? visibleItems = null)
    {
        if (_scanResult is null)
        {
            LibrarySummaryText.Text = LanguageCatalog.Get("library.summary.zero");
            return;
        }

        LibrarySummaryText.Text = BuildLibrarySummaryText(visibleItems);
    }

    /// <summary>
    /// Sets LibrarySummaryText with the same gate and builder as UpdateLibrarySummaryText.
    /// </summary>
    private void UpdateLibraryWorkbenchSummaryText2(int? visibleItems = null)
    {
        if (_scanResult is null)
        {
            LibrarySummaryText.Text = LanguageCatalog.Get("library.summary.zero");
            return;
        }

        LibrarySummaryText.Text = BuildLibrarySummaryText(visibleItems);
    }

    /// <summary>
    /// A row matches only when every space-separated term occurs somewhere in its SearchKeywords,
    /// ignoring case and term order. For example, "abbey BEATLES" matches keywords containing both
    /// "Beatles" and "Abbey". Only spaces separate terms, so a tab inside the text stays part of a
    /// single term.
    /// </summary>
    private static bool MatchesLibrarySearch(IssueRow item, string searchText)
    {
        if (string.IsNullOrWhiteSpace(searchText))
        {
            return true;
        }

        // TrimEntries together with RemoveEmptyEntries drops the empty pieces left by repeated
        // spaces, so "a  b" yields exactly two terms.
        var searchTerms = searchText.Split(
            [' '],
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (searchTerms.Length == 0)
        {
            return true;
        }

        return searchTerms.All(term =>
            item.SearchKeywords.Contains(term, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Updates only the queue meta line and leaves the summary card and chips unchanged.
    /// </summary>
    private void UpdateQuickFixQueueMeta2()
    {
        if (_scanResult is null)
        {
            QuickFixQueueMetaText.Text = LanguageCatalog.Get("queue.meta.zero");
            return;
        }

        var counts = GetLibraryRepairStatistics();
        QuickFixQueueMetaText.Text = BuildQueueSummaryMetaText(counts);
    }

    /// <summary>
    /// Mirrors the library summary into the toolbar so both places show identical text, including
    /// the zero text before a scan.
    /// </summary>
    private void UpdateLibraryWorkbenchSummaryText3(int? visibleItems = null)
    {
        if (_scanResult is null)
        {
            LibrarySummaryText.Text = LanguageCatalog.Get("library.summary.zero");
            LibraryToolbarSummaryText.Text = LibrarySummaryText.Text;
            return;
        }

        var summary = BuildLibrarySummaryText(visibleItems);
        LibrarySummaryText.Text = summary;
        LibraryToolbarSummaryText.Text = summary;
    }

    /// <summary>
    /// Skips the _scanResult gate; an empty record source still gets the zero text from
    /// BuildLibrarySummaryText. It then updates the footer with the same count.
    /// </summary>
    private void UpdateLibrarySummaryDisplay(int? visibleItems = null)
    {
        var summary = BuildLibrarySummaryText(visibleItems);
        LibrarySummaryText.Text = summary;
        LibraryToolbarSummaryText.Text = summary;
        UpdateLibraryFooterDisplay(visibleItems);
    }

    /// <summary>
    /// Leaves the footer untouched while LibraryFooterPrimaryText is null. With no source records
    /// it resets the footer to its ready state, hiding the pills and both buttons.
    /// </summary>
    private void UpdateLibraryFooterDisplay(int? visibleItems = null)
    {
        if (LibraryFooterPrimaryText is null)
        {
            return;
        }

        var selectedCount = IssueDetailsGrid?.SelectedItems.Count ?? 0;
        if (GetCurrentLibrarySourceRecords().Count == 0)
        {
            LibraryFooterPrimaryText.Text = LanguageCatalog.Get("general.ready");
            LibraryFooterViewPillText.Text = LanguageCatalog.Get("library.section.tracks");
            LibraryFooterSelectionPillText.Text = LanguageCatalog.Get("library.footer.selection.none");
            LibraryFooterQueuePillText.Text = LanguageCatalog.Format("library.footer.queue", 0);
            LibraryFooterHintText.Text = LanguageCatalog.Get("library.footer.hint.empty");
            LibraryFooterPillsPanel.Visibility = Visibility.Collapsed;
            ConfigureLibraryFooterActionButton(LibraryFooterPrimaryButton, null, string.Empty, false);
            ConfigureLibraryFooterActionButton(LibraryFooterSecondaryButton, null, string.Empty, false);
            return;
        }

        // When the caller passes no count, the rows are rebuilt under the issue filter alone, so
        // the search text does not reduce this fallback count.
        var visibleCount = visibleItems ?? BuildLibraryRows(_activeIssueFilter).Count;
        var queueCount = GetLibraryRepairStatistics();
        // The view title prefers the panel title currently on screen. Otherwise it falls back to
        // the generic tracks title when no filter is active, or to the category title of the
        // active filter.
        var currentViewTitle = !string.IsNullOrWhiteSpace(LibraryPanelTitleText.Text)
            ? LibraryPanelTitleText.Text
            : _activeIssueFilter is null
                ? LanguageCatalog.Get("library.section.tracks")
                : LibraryPresentationFormatter.GetCategoryTitle(_activeIssueFilter.Value);

        LibraryFooterPrimaryText.Text = _activeIssueFilter is null
            ? LanguageCatalog.Format("library.footer.tracks_all", visibleCount)
            : LanguageCatalog.Format("library.footer.tracks_filtered", visibleCount, currentViewTitle);
        LibraryFooterViewPillText.Text = currentViewTitle;
        LibraryFooterPillsPanel.Visibility = Visibility.Visible;
        // Chooses the selection wording by count: none for zero, single for one, and the multi
        // format for larger counts, e.g. 3 gives the multi text with 3.
        LibraryFooterSelectionPillText.Text = selectedCount switch
        {
            <= 0 => LanguageCatalog.Get("library.footer.selection.none"),
            1 => LanguageCatalog.Get("library.footer.selection.single"),
            _ => LanguageCatalog.Format("library.footer.selection.multi", selectedCount)
        };
        // Mentions manual review only when some exist. For example, 12 actionable and 2 manual use
        // queue_with_manual(12, 2), while 12 and 0 use the plain queue text with 12.
        LibraryFooterQueuePillText.Text = queueCount.ManualReviewTracks > 0
            ? LanguageCatalog.Format("library.footer.queue_with_manual", queueCount.ActionableTracks, queueCount.ManualReviewTracks)
            : LanguageCatalog.Format("library.footer.queue", queueCount.ActionableTracks);

        // With nothing selected, the only offered action is Select all, enabled only when the grid
        // has items; the second button is hidden.
        if (selectedCount == 0)
        {
            LibraryFooterHintText.Text = LanguageCatalog.Get("library.footer.hint.none");
            ConfigureLibraryFooterActionButton(LibraryFooterPrimaryButton, FooterActionSelectAll, LanguageCatalog.Get("button.select_all"), _libraryItems.Count > 0);
            ConfigureLibraryFooterActionButton(LibraryFooterSecondaryButton, null, string.Empty, false);
            return;
        }

        // For one selected row, Open location is enabled only if that row's file still exists on
        // disk, and Repair depends on whether the selection is repairable.
        if (selectedCount == 1)
        {
            LibraryFooterHintText.Text = LanguageCatalog.Get("library.footer.hint.single");
            var selectedIssue = IssueDetailsGrid?.SelectedItem as IssueRow;
            var canOpenLocation = selectedIssue is not null && File.Exists(selectedIssue.FilePath);
            ConfigureLibraryFooterActionButton(LibraryFooterPrimaryButton, FooterActionOpenLocation, LanguageCatalog.Get("button.open_location"), canOpenLocation);
            ConfigureLibraryFooterActionButton(LibraryFooterSecondaryButton, FooterActionRepairSelection, LanguageCatalog.Get("library.button.repair_selected"), HasRepairableSelection());
            return;
        }

        // For several selected rows, Repair takes the primary slot and Clear selection is always
        // enabled.
        LibraryFooterHintText.Text = LanguageCatalog.Format("library.footer.hint.multi", selectedCount);
        ConfigureLibraryFooterActionButton(LibraryFooterPrimaryButton, FooterActionRepairSelection, LanguageCatalog.Get("library.button.repair_selected"), HasRepairableSelection());
        ConfigureLibraryFooterActionButton(LibraryFooterSecondaryButton, FooterActionClearSelection, LanguageCatalog.Get("button.clear_selection"), true);
    }

    /// <summary>
    /// A lighter refresh for selection changes that takes the count from the caller. It updates
    /// only the selection pill, the hint and the two buttons, leaving the primary text, the view
    /// pill and the queue pill as they are. Repair availability here comes from
    /// HasLikelyRepairableSelection(selectedCount) rather than HasRepairableSelection.
    /// </summary>
    private void UpdateLibraryFooterSelectionState(int selectedCount)
    {
        if (LibraryFooterPrimaryText is null)
        {
            return;
        }

        LibraryFooterSelectionPillText.Text = selectedCount switch
        {
            <= 0 => LanguageCatalog.Get("library.footer.selection.none"),
            1 => LanguageCatalog.Get("library.footer.selection.single"),
            _ => LanguageCatalog.Format("library.footer.selection.multi", selectedCount)
        };

        if (selectedCount == 0)
        {
            LibraryFooterHintText.Text = LanguageCatalog.Get("library.footer.hint.none");
            ConfigureLibraryFooterActionButton(LibraryFooterPrimaryButton, FooterActionSelectAll, LanguageCatalog.Get("button.select_all"), _libraryItems.Count > 0);
            ConfigureLibraryFooterActionButton(LibraryFooterSecondaryButton, null, string.Empty, false);
            return;
        }

        if (selectedCount == 1)
        {
            LibraryFooterHintText.Text = LanguageCatalog.Get("library.footer.hint.single");
            var selectedIssue = IssueDetailsGrid?.SelectedItem as IssueRow;
            var canOpenLocation = selectedIssue is not null && File.Exists(selectedIssue.FilePath);
            ConfigureLibraryFooterActionButton(LibraryFooterPrimaryButton, FooterActionOpenLocation, LanguageCatalog.Get("button.open_location"), canOpenLocation);
            ConfigureLibraryFooterActionButton(LibraryFooterSecondaryButton, FooterActionRepairSelection, LanguageCatalog.Get("library.button.repair_selected"), HasLikelyRepairableSelection(selectedCount));
            return;
        }

        LibraryFooterHintText.Text = LanguageCatalog.Format("library.footer.hint.multi", selectedCount);
        ConfigureLibraryFooterActionButton(
            LibraryFooterPrimaryButton,
            FooterActionRepairSelection,
            LanguageCatalog.Get("library.button.repair_selected"),
            HasLikelyRepairableSelection(selectedCount));
        ConfigureLibraryFooterActionButton(
            LibraryFooterSecondaryButton,
            FooterActionClearSelection,
            LanguageCatalog.Get("button.clear_selection"),
            true);
    }

    /// <summary>
    /// A blank or null action collapses and disables the button and clears its Tag and Content,
    /// ignoring the text and isEnabled arguments. Otherwise the action string is stored in Tag so
    /// the button records which action it stands for.
    /// </summary>
    private static void ConfigureLibraryFooterActionButton(Button button, string? action, string text, bool isEnabled)
    {
        if (string.IsNullOrWhiteSpace(action))
        {
            button.Tag = null;
            button.Content = string.Empty;
            button.IsEnabled = false;
            button.Visibility = Visibility.Collapsed;
            return;
        }

        button.Tag = action;
        button.Content = text;
        button.IsEnabled = isEnabled;
        button.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Returns the zero text when there are no source records. Otherwise it formats totals,
    /// actionable and manual counts, adding the duplicate group count only when it is positive. For
    /// example, 200, 30, 5 with 3 groups uses actions_with_duplicates(200, 30, 5, 3).
    /// </summary>
    private string BuildLibrarySummaryText(int? visibleItems = null)
    {
        if (GetCurrentLibrarySourceRecords().Count == 0)
        {
            return LanguageCatalog.Get("library.summary.zero");
        }

        var counts = GetLibraryRepairStatistics();
        if (_duplicateReviewGroupCount <= 0)
        {
            return LanguageCatalog.Format(
                "library.summary.actions",
                counts.TotalTracks,
                counts.ActionableTracks,
                counts.ManualReviewTracks);
        }

        return LanguageCatalog.Format(
            "library.summary.actions_with_duplicates",
            counts.TotalTracks,
            counts.ActionableTracks,
            counts.ManualReviewTracks,
            _duplicateReviewGroupCount);
    }
    
    /// <summary>
    /// Sets the hint and meta lines together. Unlike UpdateQuickFixQueueHint, this method never
    /// touches the three chips.
    /// </summary>
    private void UpdateQuickFixQueueDisplay()
    {
        if (_scanResult is null)
        {
            QuickFixQueueHintText.Text = LanguageCatalog.Get("queue.hint.empty");
            QuickFixQueueMetaText.Text = LanguageCatalog.Get("queue.meta.zero");
            LibraryQueueSummaryProgressLabelText.Text = LanguageCatalog.Get("queue.progress.waiting");
            SetLibraryQueueCollapsedMetaText(LanguageCatalog.Get("queue.card.collapsed.meta"));
            UpdateLibraryQueueSummaryStats(null);
        }
        else
        {
            var counts = GetLibraryRepairStatistics();
            QuickFixQueueHintText.Text = LanguageCatalog.Format("queue.hint.scanned", counts.TotalTracks);
            QuickFixQueueMetaText.Text = BuildQueueSummaryMetaText(counts);
            UpdateLibraryQueueSummaryScore(counts);
            UpdateLibraryQueueSummaryStats(counts);
        }

        // With no scan result, the card's own meta line is also set to the zero text and the
        // collapsed meta is set again.
        if (_scanResult is null)
        {
            LibraryQueueSummaryMetaText.Text = LanguageCatalog.Get("queue.meta.zero");
            SetLibraryQueueCollapsedMetaText(LanguageCatalog.Get("queue.card.collapsed.meta"));
        }
    }

    /// <summary>
    /// Keeps the unwrapped text in a field so each refresh formats from the source. Refreshing
    /// twice therefore never wraps the auto-collapsed format around text that is already wrapped.
    /// </summary>
    private void SetLibraryQueueCollapsedMetaText(string text)
    {
        _libraryQueueCollapsedMetaSourceText = text;
        RefreshLibraryQueueCollapsedCopy();
    }

    /// <summary>
    /// The title key depends on the auto-collapsed flag. The meta is wrapped in the auto-collapsed
    /// format only when that flag is set and the text is not blank. The same title, meta and expand
    /// label are then copied to both the card and the inline variants.
    /// </summary>
    private void RefreshLibraryQueueCollapsedCopy()
    {
        var titleKey = _libraryQueueSummaryAutoCollapsed
            ? "queue.card.auto_collapsed.title"
            : "queue.card.collapsed.title";
        var metaText = _libraryQueueCollapsedMetaSourceText;
        if (_libraryQueueSummaryAutoCollapsed && !string.IsNullOrWhiteSpace(metaText))
        {
            metaText = LanguageCatalog.Format("queue.card.auto_collapsed.meta", metaText);
        }

        LibraryQueueCollapsedTitleText.Text = LanguageCatalog.Get(titleKey);
        LibraryQueueCollapsedMetaText.Text = metaText;
        LibraryInlineQueueCollapsedTitleText.Text = LibraryQueueCollapsedTitleText.Text;
        LibraryInlineQueueCollapsedMetaText.Text = metaText;
        LibraryQueueCollapsedActionText.Text = LanguageCatalog.Get("queue.card.expand");
        LibraryInlineQueueCollapsedActionText.Text = LibraryQueueCollapsedActionText.Text;
    }

    private void UpdateLibraryQueueSummaryStats(LibraryRepairStatisticsSnapshot? counts)
    {
        // An explicit snapshot wins. If none is given, fresh statistics are fetched only when a
        // scan exists; otherwise every count falls back to zero below.
        var effectiveCounts = counts ?? (_scanResult is null ? null : GetLibraryRepairStatistics());
        var total = effectiveCounts?.TotalTracks ?? 0;
        var repairs = effectiveCounts?.RepairTracks ?? 0;
        var cleanup = effectiveCounts?.CleanupTracks ?? 0;

        // Each label has three states: a count when work remains, a complete text when tracks
        // exist but none need this action, and a zero or disabled text before any tracks. For
        // example, total 50, repairs 0 and cleanup 7 show repairs as complete and cleanup as 7.
        LibraryQueueSummaryRepairsPillText.Text = repairs > 0
            ? LanguageCatalog.Format("queue.card.repairs", repairs)
            : total > 0
                ? LanguageCatalog.Get("queue.card.action.repairs_complete")
                : LanguageCatalog.Format("queue.card.repairs", 0);
        LibraryQueueSummaryCleanupPillText.Text = cleanup > 0
            ? LanguageCatalog.Format("queue.card.cleanup", cleanup)
            : total > 0
                ? LanguageCatalog.Get("queue.card.action.cleanup_complete")
                : LanguageCatalog.Format("queue.card.cleanup", 0);
        // The null-forgiving operator is reached only when repairs > 0, and repairs defaults to 0
        // whenever effectiveCounts is null.
        LibraryQueueSummaryRepairsDetailText.Text = repairs > 0
            ? BuildRepairBreakdownText(effectiveCounts!, repairs)
            : total > 0
                ? LanguageCatalog.Get("queue.card.repairs_complete")
                : LanguageCatalog.Get("queue.card.detail.repairs");
        LibraryQueueSummaryCleanupDetailText.Text = cleanup > 0
            ? BuildCleanupBreakdownText(effectiveCounts!, cleanup)
            : total > 0
                ? LanguageCatalog.Get("queue.card.cleanup_complete")
                : LanguageCatalog.Get("queue.card.detail.cleanup");

        // A button is clickable only while its count is positive, so the complete and empty states
        // both disable it.
        LibraryQueueSummaryRepairsButton.IsEnabled = repairs > 0;
        LibraryQueueSummaryCleanupButton.IsEnabled = cleanup > 0;
        LibraryQueueSummaryRepairsActionText.Text = repairs > 0
            ? LanguageCatalog.Get("queue.card.action.repairs")
            : total > 0
                ? LanguageCatalog.Get("queue.card.action.repairs_complete")
                : LanguageCatalog.Get("queue.card.action.repairs_disabled");
        LibraryQueueSummaryCleanupActionText.Text = cleanup > 0
            ? LanguageCatalog.Get("queue.card.action.cleanup")
            : total > 0
                ? LanguageCatalog.Get("queue.card.action.cleanup_complete")
                : LanguageCatalog.Get("queue.card.action.cleanup_disabled");
        LibraryQueueSummaryRepairsButton.ToolTip = LanguageCatalog.Get(repairs > 0 ? "queue.card.tooltip.repairs" : "queue.card.tooltip.repairs_disabled");
        LibraryQueueSummaryCleanupButton.ToolTip = LanguageCatalog.Get(cleanup > 0 ? "queue.card.tooltip.cleanup" : "queue.card.tooltip.cleanup_disabled");

        // The first argument is true only in the "tracks exist but nothing left" state. The six
        // colours form this card's palette and are passed on unchanged to
        // UpdateQueueActionCardStyle.
        UpdateQueueActionCardStyle(
            total > 0 && repairs == 0,
            LibraryQueueSummaryRepairsCardBorder,
            LibraryQueueSummaryRepairsLabelText,
            LibraryQueueSummaryRepairsPillText,
            LibraryQueueSummaryRepairsDetailText,
            LibraryQueueSummaryRepairsActionText,
            LibraryQueueSummaryRepairsIconBorder,
            LibraryQueueSummaryRepairsArrowText,
            Color.FromRgb(255, 252, 248),
            Color.FromRgb(226, 213, 195),
            Color.FromRgb(128, 91, 47),
            Color.FromRgb(141, 82, 20),
            Color.FromRgb(119, 99, 76),
            Color.FromRgb(244, 234, 219));
        UpdateQueueActionCardStyle(
            total > 0 && cleanup == 0,
            LibraryQueueSummaryCleanupCardBorder,
            LibraryQueueSummaryCleanupLabelText,
            LibraryQueueSummaryCleanupPillText,
            LibraryQueueSummaryCleanupDetailText,
            LibraryQueueSummaryCleanupActionText,
            LibraryQueueSummaryCleanupIconBorder,
            LibraryQueueSummaryCleanupArrowText,
            Color.FromRgb(250, 252, 254),
            Color.FromRgb(216, 228, 240),
            Color.FromRgb(86, 112, 142),
            Color.FromRgb(35, 94, 160),
            Color.FromRgb(96, 119, 143),
            Color.FromRgb(233, 241, 251));
    }

    /// <summary>
    /// The header carries the remaining repair count. Below it, up to four repair types appear in
    /// this fixed order, each shown only when its actionable count is positive.
    /// </summary>
    private string BuildRepairBreakdownText(LibraryRepairStatisticsSnapshot counts, int repairs)
    {
        return BuildPrioritizedBreakdownText(
            LanguageCatalog.Format("queue.card.repairs_remaining", repairs),
            counts,
            maxVisibleItems: 4,
            [
                new BreakdownItem(RepairActionType.FixId3Info, "queue.card.breakdown.song_info"),
                new BreakdownItem(RepairActionType.FixLyrics, "queue.card.breakdown.lyrics"),
                new BreakdownItem(RepairActionType.UpgradeCoverArt, "queue.card.breakdown.cover"),
                new BreakdownItem(RepairActionType.NormalizeVolume, "queue.card.breakdown.volume")
            ]);
    }

    /// <summary>
    /// Unlike repairs, the filename and folder lines come from CountTracksWithIssueCategory rather
    /// than the snapshot. Each line is added only when its count is positive.
    /// </summary>
    private string BuildCleanupBreakdownText(LibraryRepairStatisticsSnapshot counts, int cleanup)
    {
        var lines = new List<string>
        {
            LanguageCatalog.Format("queue.card.cleanup_remaining", cleanup)
        };

        var filenameReview = CountTracksWithIssueCategory(IssueCategory.FilenameIssues);
        var folderReview = CountTracksWithIssueCategory(IssueCategory.DirectoryIssues);
        if (filenameReview > 0)
        {
            lines.Add(LanguageCatalog.Format("queue.card.breakdown.filename", filenameReview));
        }

        if (folderReview > 0)
        {
            lines.Add(LanguageCatalog.Format("queue.card.breakdown.folder", folderReview));
        }

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Keeps items in the given order, drops those whose count is zero or absent from the
    /// dictionary, and keeps at most max(1, maxVisibleItems) of them. For example, four non-zero
    /// items with a maximum of 2 give two lines plus a "more" line saying 2.
    /// </summary>
    private string BuildPrioritizedBreakdownText(
        string header,
        LibraryRepairStatisticsSnapshot counts,
        int maxVisibleItems,
        IReadOnlyList<BreakdownItem> items)
    {
        var visible = items
            .Select(item => new
            {
                item.TextKey,
                Count = counts.ActionableTrackCounts.TryGetValue(item.ActionType, out var count) ? count : 0
            })
            .Where(item => item.Count > 0)
            .Take(Math.Max(1, maxVisibleItems))
            .ToList();

        // When no item has work, only the header is returned, without any breakdown or "more"
        // line.
        if (visible.Count == 0)
        {
            return header;
        }

        var lines = new List<string> { header };
        lines.AddRange(visible.Select(item => LanguageCatalog.Format(item.TextKey, item.Count)));

        var visibleCount = visible.Count;
        // Counts every non-zero item again so the number cut off by Take can be reported.
        var totalVisibleActions = items.Count(item =>
            counts.ActionableTrackCounts.TryGetValue(item.ActionType, out var count) && count > 0);
        var remaining = totalVisibleActions - visibleCount;
        if (remaining > 0)
        {
            lines.Add(LanguageCatalog.Format("queue.card.breakdown.more", remaining));
        }

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Fills the summary card's headline, meta and progress label, and the collapsed meta. The
    /// completion percent is computed from the total and from actionable plus manual tracks; for
    /// example, 200 tracks with 30 actionable and 10 manual call GetCompletionPercent(200, 40). The
    /// review-only state then switches the border and the headline colour.
    /// </summary>
    private void UpdateLibraryQueueSummaryScore(LibraryRepairStatisticsSnapshot counts)
    {
        var reviewOnlyState = IsReviewOnlyQueueState(counts);

        LibraryQueueSummaryHintText.Text = BuildLibraryQueueSummaryHeadlineText(counts);
        LibraryQueueSummaryMetaText.Text = LanguageCatalog.Format("queue.hint.scanned", counts.TotalTracks);
        // The progress label shows waiting when the snapshot has zero tracks and the read-only
        // scan note otherwise.
        LibraryQueueSummaryProgressLabelText.Text = counts.TotalTracks == 0
            ? LanguageCatalog.Get("queue.progress.waiting")
            : LanguageCatalog.Get("queue.meta.scan_readonly_note");
        SetLibraryQueueCollapsedMetaText(BuildQueueCollapsedMetaText(counts, GetCompletionPercent(counts.TotalTracks, counts.ActionableTracks + counts.ManualReviewTracks)));

        // New brushes are created on every call from fixed colour values, so repeated refreshes
        // always restore the same look.
        var summaryTitleBrush = new SolidColorBrush(Color.FromRgb(102, 120, 140));
        var summaryHintBrush = new SolidColorBrush(Color.FromRgb(33, 52, 71));
        var summaryMetaBrush = new SolidColorBrush(Color.FromRgb(110, 127, 144));

        var summaryCardBackground = new SolidColorBrush(Color.FromRgb(251, 252, 254));
        var summaryCardBorder = new SolidColorBrush(Color.FromRgb(214, 222, 232));
        var reviewCardBorder = new SolidColorBrush(Color.FromRgb(226, 213, 195));

        LibraryQueueSummaryCard.Background = summaryCardBackground;
        LibraryQueueSummaryCard.BorderBrush = reviewOnlyState ? reviewCardBorder : summaryCardBorder;
        LibraryQueueSummaryCard.BorderThickness = new Thickness(1);
        LibraryQueueSummaryTitleText.Foreground = summaryTitleBrush;
        LibraryQueueSummaryHintText.Foreground = reviewOnlyState
            ? new SolidColorBrush(Color.FromRgb(120, 78, 27))
            : summaryHintBrush;
        LibraryQueueSummaryMetaText.Foreground = summaryMetaBrush;
        LibraryQueueSummaryProgressLabelText.Foreground = summaryMetaBrush;
        // The chips are refreshed last, after the card's text and styling are in place.
        UpdateQueueSummaryChips();
    }
}
