/*
 * Runs the main window's library track grid. Batch tag edits and find/replace run on a worker task
 * through BatchFileEditRunner. The edited paths and the earlier selection then go to
 * RefreshEditedLibraryRecordsAsync, and a banner, plus a dialog listing at most eight failures,
 * reports the outcome. Grid events (issue cards, a debounced search box, selection changes, the
 * context menu, the mouse wheel, the select-all command) update shared window fields such as
 * _activeIssueFilter, _librarySearchText and the selection flags before the side panel is
 * refreshed. SetLibraryItems rebuilds the row collection and its path index, reapplies pinned
 * positions and reselects rows by path.
 */
using Microsoft.VisualBasic;
using System.Diagnostics;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using MusicCleaner.Core.Models;
using MusicCleaner.Localization;

namespace MusicCleaner;

public partial class MainWindow : Window
{
    /// <summary>
    /// Validates the metadata before it sets any busy state, so invalid input touches no file. The
    /// writes then run on a worker task so the UI thread stays free. Failures and successes come
    /// back together in one result.
    /// </summary>
    private async Task ApplyBatchId3EditsAsync(
        IReadOnlyList<MusicFileRecord> records,
        BatchId3Metadata metadata)
    {
        // Validate yields a localization key or null. A non-null key is looked up as the warning
        // text itself.
        var metadataValidationError = metadata.Validate();
        if (metadataValidationError is not null)
        {
            AppMessageBox.Show(
                this,
                LanguageCatalog.Get(metadataValidationError),
                LanguageCatalog.Get("dialog.nothing_to_fix.title"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // The busy state is set just before the try, and the finally block clears it again even
        // when the refresh or a dialog throws.
        SetBusyState(
            isBusy: true,
            busyText: LanguageCatalog.Format("batch_id3.busy", records.Count),
            showProgressPanel: false,
            showCancelButton: true);

        try
        {
            // The selection is read on the UI thread before the worker starts, so the refresh gets
            // the selection as it was when the edit began.
            var originalSelectionPaths = GetSelectedLibraryRowPaths();
            var selectionRestoreContext = CaptureLibrarySelectionRestoreContext();
            var result = await Task.Run(() =>
                BatchFileEditRunner.Run(
                    records,
                    (record, index) =>
                    {
                        // The lambda always returns true, so every file whose write does not throw
                        // is reported as updated. The record's index in the batch is passed
                        // through to the service.
                        BatchId3EditService.ApplyToFile(record.FilePath, metadata, index);
                        return true;
                    },
                    (record, ex) => LanguageCatalog.Format("batch_id3.result.failure_item", record.FileName, ex.Message)));

            // Only the paths the runner reports as updated are refreshed. Failed files keep their
            // current rows.
            await RefreshEditedLibraryRecordsAsync(result.UpdatedPaths, originalSelectionPaths, selectionRestoreContext);
            ShowStep(MusicCleaner.Core.Workflow.AppStep.Scan);

            if (result.Failures.Count == 0)
            {
                ShowStatusBanner(
                    LanguageCatalog.Get("batch_id3.result.banner_title"),
                    LanguageCatalog.Format("batch_id3.result.banner_detail", result.SuccessCount),
                    "#EEF8F0",
                    "#C7DEC9");
            }
            else
            {
                ShowStatusBanner(
                    LanguageCatalog.Get("batch_id3.result.partial_banner_title"),
                    LanguageCatalog.Format("batch_id3.result.partial_banner_detail", result.SuccessCount, result.Failures.Count),
                    "#FFF6E8",
                    "#E7D2AA");
                // At most eight failure lines are listed, while the counts stay exact. With 20
                // failures the text shows 20 but joins only the first eight messages, one per
                // line.
                AppMessageBox.Show(
                    this,
                    LanguageCatalog.Format(
                        "batch_id3.result.partial_dialog",
                        result.SuccessCount,
                        result.Failures.Count,
                        string.Join(System.Environment.NewLine, result.Failures.Take(8))),
                    LanguageCatalog.Get("batch_id3.result.partial_dialog_title"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }
        finally
        {
            SetBusyState(isBusy: false);
        }
    }

    /// <summary>
    /// Follows the same flow as the batch tag edit without a validation step. Here the bool
    /// returned by FindReplaceTextService.ApplyToFile is the per-file result given to the runner,
    /// not a constant true.
    /// </summary>
    private async Task ApplyFindReplaceAsync(
        IReadOnlyList<MusicFileRecord> records,
        FindReplaceTextRequest request)
    {
        SetBusyState(
            isBusy: true,
            busyText: LanguageCatalog.Format("find_replace.busy.apply", records.Count),
            showProgressPanel: false,
            showCancelButton: true);

        try
        {
            var originalSelectionPaths = GetSelectedLibraryRowPaths();
            var selectionRestoreContext = CaptureLibrarySelectionRestoreContext();
            var result = await Task.Run(() =>
                BatchFileEditRunner.Run(
                    records,
                    (record, _) => FindReplaceTextService.ApplyToFile(record.FilePath, request),
                    (record, ex) => LanguageCatalog.Format("find_replace.result.failure_item", record.FileName, ex.Message)));

            await RefreshEditedLibraryRecordsAsync(result.UpdatedPaths, originalSelectionPaths, selectionRestoreContext);
            ShowStep(MusicCleaner.Core.Workflow.AppStep.Scan);

            if (result.Failures.Count == 0)
            {
                ShowStatusBanner(
                    LanguageCatalog.Get("find_replace.result.banner_title"),
                    LanguageCatalog.Format("find_replace.result.banner_detail", result.SuccessCount),
                    "#EEF8F0",
                    "#C7DEC9");
            }
            else
            {
                ShowStatusBanner(
                    LanguageCatalog.Get("find_replace.result.partial_banner_title"),
                    LanguageCatalog.Format("find_replace.result.partial_banner_detail", result.SuccessCount, result.Failures.Count),
                    "#FFF6E8",
                    "#E7D2AA");
                // As with the tag edit, the dialog lists no more than eight failure messages
                // alongside the full counts.
                AppMessageBox.Show(
                    this,
                    LanguageCatalog.Format(
                        "find_replace.result.partial_dialog",
                        result.SuccessCount,
                        result.Failures.Count,
                        string.Join(System.Environment.NewLine, result.Failures.Take(8))),
                    LanguageCatalog.Get("find_replace.result.partial_dialog_title"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }
        finally
        {
            SetBusyState(isBusy: false);
        }
    }

    /// <summary>
    /// The card's Tag must be a string that parses as an IssueCategory. A missing scan result, a
    /// non-button sender, a non-string tag or an unknown name makes the click do nothing.
    /// </summary>
    private void IssueCard_Click(object sender, RoutedEventArgs e)
    {
        if (_scanResult is null || sender is not Button { Tag: string rawCategory })
        {
            return;
        }

        if (!Enum.TryParse<IssueCategory>(rawCategory, out var category))
        {
            return;
        }

        // The filter field is assigned before ApplyLibraryView and UpdateIssueFilterButtons run,
        // and both are called after it.
        _activeIssueFilter = category;
        ApplyLibraryView(LibraryPresentationFormatter.GetCategoryTitle(category), showTitle: true);
        UpdateIssueFilterButtons();
    }

    private void AllTracksButton_Click(object sender, RoutedEventArgs e)
    {
        if (_scanResult is null)
        {
            return;
        }

        // A null filter means all tracks. The section title is passed but shown with showTitle
        // false.
        _activeIssueFilter = null;
        ApplyLibraryView(LanguageCatalog.Get("library.section.tracks"), showTitle: false);
        UpdateIssueFilterButtons();
    }

    /// <summary>
    /// The box's placeholder and clear-button state updates even before any scan. The view refresh
    /// is queued only once a scan result exists.
    /// </summary>
    private void LibrarySearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        ApplyLibrarySearchBoxState();
        if (_scanResult is null)
        {
            return;
        }

        QueueLibrarySearchRefresh();
    }

    /// <summary>
    /// Stopping and then starting the DispatcherTimer restarts its interval. A burst of keystrokes
    /// therefore leads to one tick, after typing pauses.
    /// </summary>
    private void QueueLibrarySearchRefresh()
    {
        _librarySearchDebounceTimer.Stop();
        _librarySearchDebounceTimer.Start();
    }

    private void LibrarySearchClearButton_Click(object sender, RoutedEventArgs e)
    {
        // Clearing the text raises TextChanged, which updates the box state and queues the
        // refresh. Focus then goes back to the box.
        LibrarySearchBox.Clear();
        LibrarySearchBox.Focus();
    }

    private void LibrarySearchBox_FocusChanged(object sender, RoutedEventArgs e)
    {
        ApplyLibrarySearchBoxState();
    }

    private void ApplyLibrarySearchBoxState()
    {
        // The helper decides from the raw text and the keyboard focus whether the placeholder
        // shows. The clear button shows only when the resulting search text has non-whitespace
        // characters.
        var state = LibraryImportSelectionHelper.BuildSearchBoxState(
            LibrarySearchBox.Text,
            LibrarySearchBox.IsKeyboardFocused);

        _librarySearchText = state.SearchText;
        LibrarySearchPlaceholderText.Visibility = state.ShowPlaceholder
            ? Visibility.Visible
            : Visibility.Collapsed;
        LibrarySearchClearButton.Visibility = string.IsNullOrWhiteSpace(state.SearchText)
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    private void IssueDetailsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // During a bulk selection, each row change raises this event. The refresh is queued
        // instead, so it runs once after the bulk change ends.
        if (_isBulkUpdatingLibrarySelection)
        {
            QueueLibrarySelectionRefresh();
            return;
        }

        RefreshLibrarySelectionUi();
    }

    private void RefreshLibrarySelectionUi()
    {
        UpdateSelectedTrackPanel();
        UpdateLibraryFooterSelectionState(IssueDetailsGrid?.SelectedItems.Count ?? 0);
        EnsureSelectedTrackPanelVisible();
        EnforceIssueDetailsGridLayout();
    }

    /// <summary>
    /// The flag lets only one background-priority callback wait at a time. Selecting 500 rows in
    /// bulk therefore leads to a single panel refresh.
    /// </summary>
    private void QueueLibrarySelectionRefresh()
    {
        if (_librarySelectionRefreshQueued)
        {
            return;
        }

        _librarySelectionRefreshQueued = true;
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // The flag is cleared before the refresh runs, so a selection change during the
            // refresh can queue one more.
            _librarySelectionRefreshQueued = false;
            RefreshLibrarySelectionUi();
        }), DispatcherPriority.Background);
    }

    private void IssueDetailsGrid_Loaded(object sender, RoutedEventArgs e)
    {
        // Saved column visibility is restored first, then the scrollbar layout is applied to the
        // loaded template.
        RestoreIssueDetailsColumnVisibility();
        EnforceIssueDetailsGridLayout();
    }

    private void IssueDetailsGrid_ColumnReordered(object sender, DataGridColumnEventArgs e)
    {
        // Reorders raised while columns are being restored are ignored, so the restore does not
        // write back the state it is applying.
        if (_isRestoringIssueDetailsColumns)
        {
            return;
        }

        SaveIssueDetailsColumnVisibility();
    }

    private void IssueDetailsGrid_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        EnforceIssueDetailsGridLayout();
    }

    private void IssueDetailsGridRow_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not DataGridRow row)
        {
            return;
        }

        // Right-clicking a row that is not selected makes it the only selection before the menu
        // opens. Right-clicking a row that is already selected keeps the whole multi-selection, so
        // the menu acts on all of it.
        if (!row.IsSelected)
        {
            IssueDetailsGrid.SelectedItems.Clear();
            row.IsSelected = true;
            IssueDetailsGrid.SelectedItem = row.Item;
        }
    }

    private void IssueDetailsContextMenu_Opened(object sender, RoutedEventArgs e)
    {
        // The stopwatch times the menu-state update, and the logged entry carries the elapsed
        // milliseconds.
        var stopwatch = Stopwatch.StartNew();
        // Both flags are set before the sender check, so they change even when the sender is not a
        // ContextMenu.
        _issueDetailsContextMenuOpen = true;
        _suppressLibraryDragUntilMouseUp = false;
        if (sender is not System.Windows.Controls.ContextMenu)
        {
            return;
        }

        UpdateIssueDetailsContextMenuState();
        DiagnosticsLog.Info(
            "library_context_menu.opened",
            new { SelectionCount = IssueDetailsGrid.SelectedItems.Count, stopwatch.ElapsedMilliseconds });
    }

    private void IssueDetailsContextMenu_Closed(object sender, RoutedEventArgs e)
    {
        _issueDetailsContextMenuOpen = false;
        // After the menu closes, library drags stay suppressed until the mouse button is released.
        // Any drag paths and drag visuals are cleared.
        _suppressLibraryDragUntilMouseUp = true;
        _libraryDraggedPaths = null;
        ClearLibraryDragVisuals();
        DiagnosticsLog.Info(
            "library_context_menu.closed",
            new { IssueDetailsGrid.SelectedItems.Count });
    }

    private void LibrarySelectAllButton_Click(object sender, RoutedEventArgs e)
    {
        SelectAllVisibleTracks();
    }

    private void LibraryClearSelectionButton_Click(object sender, RoutedEventArgs e)
    {
        IssueDetailsGrid.UnselectAll();
        IssueDetailsGrid.Focus();
    }

    /// <summary>
    /// An async void event handler. The repair itself runs through the same path as the
    /// quick-repair button.
    /// </summary>
    private async void LibraryRepairSelectionButton_Click(object sender, RoutedEventArgs e)
    {
        await RunRepairForCurrentSelectionAsync();
    }

    private void LibraryTracksPanel_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Wheel input over a scrollbar keeps its default handling.
        if (FindAncestor<ScrollBar>(e.OriginalSource as DependencyObject) is not null)
        {
            return;
        }

        var scrollViewer = FindDescendant<ScrollViewer>(IssueDetailsGrid);
        if (scrollViewer is not null)
        {
            // Otherwise the grid's inner ScrollViewer is scrolled by the wheel delta. The event is
            // marked handled even when no ScrollViewer is found, so the wheel never falls through
            // to an outer scroller.
            TryScrollViewer(scrollViewer, e.Delta, true);
            e.Handled = true;
            return;
        }

        e.Handled = true;
    }

    /// <summary>
    /// Horizontal scrolling is turned off at three levels: the grid's attached property, its inner
    /// ScrollViewer, and each horizontal ScrollBar in the visual tree. Vertical scrolling stays on
    /// Auto. This runs on load, on resize and on every selection refresh.
    /// </summary>
    private void EnforceIssueDetailsGridLayout()
    {
        if (IssueDetailsGrid is null)
        {
            return;
        }

        IssueDetailsGrid.SetValue(
            ScrollViewer.HorizontalScrollBarVisibilityProperty,
            ScrollBarVisibility.Hidden);

        var scrollViewer = FindDescendant<ScrollViewer>(IssueDetailsGrid);
        if (scrollViewer is not null)
        {
            scrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            scrollViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden;
            scrollViewer.SetValue(
                ScrollViewer.VerticalScrollBarVisibilityProperty,
                ScrollBarVisibility.Auto);
            scrollViewer.SetValue(
                ScrollViewer.HorizontalScrollBarVisibilityProperty,
                ScrollBarVisibility.Hidden);
        }

        foreach (var scrollBar in FindDescendants<ScrollBar>(IssueDetailsGrid))
        {
            if (scrollBar.Orientation != Orientation.Horizontal)
            {
                continue;
            }

            // Collapsing the bar, setting its height to zero and disabling hit testing keep a
            // horizontal bar from taking space or taking clicks.
            scrollBar.Visibility = Visibility.Collapsed;
            scrollBar.Height = 0;
            scrollBar.IsHitTestVisible = false;
        }
    }

    private void SelectAllCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
        // Select-all stays available in text and password inputs. Elsewhere it is available only
        // while the library has rows.
        e.CanExecute = Keyboard.FocusedElement is TextBoxBase or System.Windows.Controls.PasswordBox
            || _libraryItems.Count > 0;
        e.Handled = true;
    }

    private void SelectAllCommand_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        // The focused element decides the target. Text and password boxes select their text, and
        // the library grid goes through SelectAllVisibleTracks for bulk-flag handling. Any other
        // DataGrid uses its own SelectAll.
        switch (Keyboard.FocusedElement)
        {
            case TextBoxBase textBox:
                textBox.SelectAll();
                e.Handled = true;
                break;
            case System.Windows.Controls.PasswordBox passwordBox:
                passwordBox.SelectAll();
                e.Handled = true;
                break;
            case DataGrid grid when ReferenceEquals(grid, IssueDetailsGrid):
                SelectAllVisibleTracks();
                e.Handled = true;
                break;
            case DataGrid grid:
                grid.SelectAll();
                e.Handled = true;
                break;
        }

        // When focus is on something else, the library rows are selected as a fallback if any
        // exist.
        if (!e.Handled && _libraryItems.Count > 0)
        {
            SelectAllVisibleTracks();
            e.Handled = true;
        }
    }

    private async void IssueDetailsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // A double-click with no selected record is ignored. Otherwise the editor opens for the
        // selection.
        if (GetSelectedLibraryRecord() is null)
        {
            return;
        }

        await OpenSelectedTrackEditorAsync();
    }

    private async void SelectedTrackQuickRepairButton_Click(object sender, RoutedEventArgs e)
    {
        ShowRepairInlineStatus(LanguageCatalog.Get("quick_repair.progress.running"));
        await RunRepairForCurrentSelectionAsync();
    }

    private async void SelectedTrackIssueRepairButton_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag must carry the RepairActionType. The action applies only to the single
        // selected record, passed as a one-item list.
        if (sender is not FrameworkElement element
            || element.Tag is not RepairActionType actionType
            || GetSelectedLibraryRecord() is not MusicFileRecord record)
        {
            return;
        }

        ShowRepairInlineStatus(
            LanguageCatalog.Format(
                "cleanup.progress.running_action",
                RepairActionPresentation.GetQuickRepairActionLabel(actionType).ToLowerInvariant()));
        await ApplyRepairAsync(actionType, [record]);
    }

    private void SelectAllVisibleTracks()
    {
        if (_libraryItems.Count == 0)
        {
            return;
        }

        // The grid takes focus first so the select-all acts on it. The bulk flag is reset in
        // finally, so an exception cannot leave later selection events stuck in queued mode.
        IssueDetailsGrid.Focus();
        _isBulkUpdatingLibrarySelection = true;
        try
        {
            IssueDetailsGrid.SelectAll();
        }
        finally
        {
            _isBulkUpdatingLibrarySelection = false;
        }

        // One queued refresh replaces the per-row refreshes suppressed during SelectAll.
        QueueLibrarySelectionRefresh();
    }

    private void SelectSingleLibraryRow(IssueRow row)
    {
        // Clears any multi-selection, selects only this row, scrolls it into view and focuses the
        // grid.
        IssueDetailsGrid.SelectedItems.Clear();
        IssueDetailsGrid.SelectedItem = row;
        IssueDetailsGrid.ScrollIntoView(row);
        IssueDetailsGrid.Focus();
    }

    private async Task RunRepairForCurrentSelectionAsync()
    {
        // An empty selection returns before anything is logged. The log entry records the count,
        // the active filter and a path summary built with a limit argument of 5.
        var records = GetSelectedLibraryRecords();
        if (records.Count == 0)
        {
            return;
        }

        DiagnosticsLog.Info(
            "selection.quick_repair_requested",
            new
            {
                Source = "library-selection",
                Count = records.Count,
                Preset = _activeIssueFilter?.ToString(),
                Paths = DiagnosticsLog.SummarizePaths(records.Select(record => record.FilePath), 5)
            });
        await RunConfigurableQuickRepairAsync(records, LanguageCatalog.Get("quick_repair.scope.selected_tracks"), false);
    }

    private void UpdateRenameTemplateSummary()
    {
        // Returns when the summary text block does not exist yet.
        if (RenameTemplateSummaryText is null)
        {
            return;
        }

        RenameTemplateSummaryText.Text = LanguageCatalog.Format("rename.template.current.summary", _renameTemplate);
    }

    /// <summary>
    /// Drops all scan-derived state: the filter, the rows, the path index, the pinned positions,
    /// the caches and the issue count. It then shows the empty-state panel in place of the grid.
    /// Passing false keeps the per-track repair display states.
    /// </summary>
    private void ResetScanPreviewState(bool clearRepairDisplayState = true)
    {
        _libraryQueueSummaryAutoCollapseTimer.Stop();
        _libraryQueueSummaryDismissed = false;
        _libraryQueueSummaryManuallyExpanded = false;
        _libraryQueueSummaryAutoCollapsed = false;
        _scanResult = null;
        _activeIssueFilter = null;
        _scanPreviewRecords.Clear();
        _libraryRowsByPath.Clear();
        _libraryItems.Clear();
        _libraryPinnedPositions.Clear();
        // Only the repair display states depend on the flag. Candidate counts and cover caches are
        // always cleared.
        if (clearRepairDisplayState)
        {
            _repairDisplayStates.Clear();
        }

        _repairCandidateCounts.Clear();
        _coverImageCache.Clear();
        _coverLoadsInFlight.Clear();
        _libraryRepairStatisticsCache = null;
        _duplicateReviewGroupsCache = null;
        _libraryPreviewIndicatorsActive = false;
        _scanIssueCount = 0;
        UpdateSidebarLibrarySummary();
        UpdateLibrarySummaryDisplay(0);
        UpdateSelectedTrackPanel();
        IssueDetailsGrid.Visibility = Visibility.Collapsed;
        LibraryEmptyStatePanel.Visibility = Visibility.Visible;
        ConfigureLibraryEmptyState();
        UpdateLibraryQueueSummaryChrome();
        RefreshResponsiveLayoutAfterCurrentRender();
    }

    /// <summary>
    /// Picks an action in priority order. First comes the primary action of a single record, then
    /// the active filter's action if it has candidates, then the first action in the fixed list
    /// that has candidates. With two records, no mapped filter action, no volume candidates and one
    /// tag candidate, the result is FixId3Info.
    /// </summary>
    private RepairActionType GetRecommendedPreviewAction(IReadOnlyList<MusicFileRecord> records)
    {
        if (records.Count == 1 && GetPrimaryRepairAction(records[0], _activeIssueFilter) is { } primaryAction)
        {
            return primaryAction;
        }

        if (_activeIssueFilter is { } activeCategory
            && TryGetRepairActionForCategory(activeCategory, out var actionForFilter)
            && GetRepairCandidateCount(actionForFilter, records) > 0)
        {
            return actionForFilter;
        }

        foreach (var action in new[]
                 {
                     RepairActionType.NormalizeVolume,
                     RepairActionType.FixId3Info,
                     RepairActionType.UpgradeCoverArt,
                     RepairActionType.RenameFiles,
                     RepairActionType.OrganizeLibrary
                 })
        {
            if (GetRepairCandidateCount(action, records) > 0)
            {
                return action;
            }
        }

        // With no candidates for any action, NormalizeVolume is returned as the default.
        return RepairActionType.NormalizeVolume;
    }

    private void SetLibraryItems(IReadOnlyList<IssueRow> items, string title, bool showTitle)
    {
        // Selected paths are collected case-insensitively before the rows are rebuilt. This lets
        // selection carry over to new row objects for the same files.
        var selectedPaths = IssueDetailsGrid.SelectedItems
            .OfType<IssueRow>()
            .Select(item => item.FilePath)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        LibraryPanelTitleText.Text = title;
        LibraryPanelTitleText.Visibility = Visibility.Collapsed;
        LibrarySectionTitleText.Text = string.Empty;
        LibrarySectionTitleText.Visibility = Visibility.Collapsed;

        _libraryRowsByPath.Clear();
        _libraryItems.Clear();
        var coverLoadsQueued = 0;
        // The path index keeps the last row seen for each path. Cover images are queued only for
        // the first MaxInitialLibraryCoverLoads rows in the incoming order.
        foreach (var item in items)
        {
            _libraryRowsByPath[item.FilePath] = item;
            _libraryItems.Add(item);
            if (coverLoadsQueued < MaxInitialLibraryCoverLoads)
            {
                QueueCoverImageLoad(item.FilePath);
                coverLoadsQueued++;
            }
        }

        // Pinned positions are applied before rows are reselected and renumbered, so both follow
        // the final order.
        ApplyPinnedLibraryPositions();
        UpdateLibraryPreviewIndicators();

        // The selection is rebuilt from the saved paths. Rows whose paths are no longer present
        // simply drop out.
        IssueDetailsGrid.SelectedItems.Clear();
        foreach (var row in _libraryItems.Where(item => selectedPaths.Contains(item.FilePath)))
        {
            IssueDetailsGrid.SelectedItems.Add(row);
        }

        // With no rows, the current item is also cleared, and the empty-state panel is configured
        // in place of the grid.
        if (items.Count == 0)
        {
            IssueDetailsGrid.SelectedItem = null;
        }

        IssueDetailsGrid.Visibility = items.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        LibraryEmptyStatePanel.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        if (items.Count == 0)
        {
            ConfigureLibraryEmptyState();
        }
        // Numbering runs after the pinned moves, so the numbers match the rows as displayed.
        RenumberLibraryItems();
        UpdateSelectedTrackPanel();
    }

    /// <summary>
    /// Moves each pinned path's row to its stored index, in ascending order of target index. Paths
    /// not in the current rows are skipped.
    /// </summary>
    private void ApplyPinnedLibraryPositions()
    {
        if (_libraryPinnedPositions.Count == 0 || _libraryItems.Count == 0)
        {
            return;
        }

        // The pinned entries are copied into a list before the loop, so the dictionary is not read
        // while rows move.
        foreach (var entry in _libraryPinnedPositions
                     .Select(pair => new { pair.Key, pair.Value })
                     .OrderBy(entry => entry.Value)
                     .ToList())
        {
            if (!_libraryRowsByPath.TryGetValue(entry.Key, out var row))
            {
                continue;
            }

            var currentIndex = _libraryItems.IndexOf(row);
            if (currentIndex < 0)
            {
                continue;
            }

            // Targets are clamped into range. With 10 rows, a pin at 25 moves the row to index 9,
            // and a negative pin moves it to 0.
            var targetIndex = Math.Clamp(entry.Value, 0, Math.Max(_libraryItems.Count - 1, 0));
            if (currentIndex != targetIndex)
            {
                _libraryItems.Move(currentIndex, targetIndex);
            }
        }
    }
}
