/*
 * Handles the library grid in the main window: it resolves selected rows to scan records, loads
 * cover art in the background, rebuilds records from row text, formats issue counts, and lets the
 * user drag rows into a new order. A drag moves through shared fields. Mouse down stores the
 * candidate paths in _libraryDraggedPaths and the press point in _libraryDragStartPoint. Mouse
 * move past the system drag threshold starts DoDragDrop with a string[] payload, DragOver and
 * DragLeave set or clear the per-row marker flags, and Drop calls MoveLibraryRows, which reorders
 * _libraryItems, renumbers them and writes the visible order back into the source record list.
 * Cover loads run on pool threads, are limited by _coverLoadGate, are de-duplicated through
 * _coverLoadsInFlight, and apply their results on the dispatcher. RefreshActionState derives which
 * panels are visible and which buttons are enabled from the current step, scan result, selection
 * and last action.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.FileIO;
using MusicCleaner.Core.Models;
using MusicCleaner.Core.Services;
using MusicCleaner.Core.Workflow;
using MusicCleaner.Localization;
using DataObject = System.Windows.DataObject;
using DragDropEffects = System.Windows.DragDropEffects;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using Path = System.IO.Path;
using Point = System.Windows.Point;

namespace MusicCleaner;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns the scan records behind the selected rows, matching paths case-insensitively and
    /// trying up to three passes until the count equals the number of distinct selected paths; it
    /// is empty when there is no scan result or no row is selected.
    /// </summary>
    private IReadOnlyList<MusicFileRecord> GetSelectedLibraryRecords()
    {
        if (_scanResult is null)
        {
            return Array.Empty<MusicFileRecord>();
        }

        var selectedRows = IssueDetailsGrid.SelectedItems.OfType<IssueRow>().ToList();
        if (selectedRows.Count == 0)
        {
            return Array.Empty<MusicFileRecord>();
        }

        // The distinct selected paths set the expected count, so rows "A.mp3" and "a.MP3" count as
        // one path.
        var selectedPaths = selectedRows.Select(row => row.FilePath).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The first pass uses each row's own SourceRecord; if those records' paths map one-to-one
        // onto the selected paths, they are returned as they are.
        var records = selectedRows
            .Select(row => row.SourceRecord)
            .DistinctBy(record => record.FilePath, StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (records.Count == selectedPaths.Count)
        {
            return records;
        }

        // The second pass looks paths up in the scan file list through BuildFirstRecordMap and
        // walks the grid's items rather than the selection, so the result follows the grid's
        // display order.
        var recordsByPath = LibraryRecordPathHelper.BuildFirstRecordMap(_scanResult.Files);
        var visibleRecords = IssueDetailsGrid.Items.OfType<IssueRow>()
            .Where(row => selectedPaths.Contains(row.FilePath))
            .Select(row => recordsByPath.TryGetValue(row.FilePath, out var record) ? record : null)
            .Where(record => record is not null)
            .DistinctBy(record => record!.FilePath, StringComparer.OrdinalIgnoreCase)
            .Cast<MusicFileRecord>()
            .ToList();
        if (visibleRecords.Count == selectedPaths.Count)
        {
            return visibleRecords;
        }

        // The last pass appends any selected path still unmatched, taken from the scan list in
        // scan order and skipping paths already present; a path with no scan record yields
        // nothing, so the result can be shorter than the selection.
        foreach (var record in _scanResult.Files)
        {
            if (!selectedPaths.Contains(record.FilePath))
            {
                continue;
            }

            if (!visibleRecords.Any(existing => string.Equals(existing.FilePath, record.FilePath, StringComparison.OrdinalIgnoreCase)))
            {
                visibleRecords.Add(record);
            }
        }

        return visibleRecords;
    }

    private ImageSource GetCoverImage(MusicFileRecord file)
    {
        return LibraryCoverArtService.LoadCoverImage(file, _coverImageCache, SharedPlaceholderCover);
    }

    private ImageSource BuildRepairResultCoverImage(RepairExecutionItemResult item)
    {
        // The repaired target path is preferred when it is not blank, otherwise the original path;
        // a minimal record carrying only path and file name is enough for the loader, and the
        // placeholder is used when both are blank.
        var coverPath = string.IsNullOrWhiteSpace(item.TargetFilePath) ? item.FilePath : item.TargetFilePath;
        if (!string.IsNullOrWhiteSpace(coverPath))
        {
            return LibraryCoverArtService.LoadCoverImage(new MusicFileRecord
            {
                FilePath = coverPath,
                FileName = Path.GetFileName(coverPath)
            }, _coverImageCache, SharedPlaceholderCover);
        }

        return SharedPlaceholderCover;
    }

    /// <summary>
    /// Does nothing for paths not among the current library records or whose record has no cover
    /// art; a cached image is put on the row at once without starting a task.
    /// </summary>
    private void QueueCoverImageLoad(string filePath)
    {
        var file = GetCurrentLibrarySourceRecords()
            .FirstOrDefault(file => string.Equals(file.FilePath, filePath, StringComparison.OrdinalIgnoreCase));
        if (file is null || !file.HasCoverArt)
        {
            return;
        }

        if (_coverImageCache.TryGetValue(filePath, out var cached))
        {
            if (_libraryRowsByPath.TryGetValue(filePath, out var cachedRow))
            {
                cachedRow.CoverImage = cached;
            }

            return;
        }

        // The in-flight set is both the lock and the registry: Add returns false when a load for
        // this path is already pending, so repeated requests for one path start a single task.
        lock (_coverLoadsInFlight)
        {
            if (!_coverLoadsInFlight.Add(filePath))
            {
                return;
            }
        }

        // Fire-and-forget task: the semaphore limits how many covers load at once, the image is
        // built off the UI thread, and the row and the detail cover are updated on the dispatcher.
        _ = Task.Run(async () =>
        {
            await _coverLoadGate.WaitAsync();
            try
            {
                var cover = GetCoverImage(file);
                await Dispatcher.InvokeAsync(() =>
                {
                    lock (_coverLoadsInFlight)
                    {
                        _coverLoadsInFlight.Remove(filePath);
                    }

                    if (_libraryRowsByPath.TryGetValue(filePath, out var row))
                    {
                        row.CoverImage = cover;
                    }

                    // The detail pane cover changes only if this path is still the selected row
                    // when the load finishes.
                    if (IssueDetailsGrid.SelectedItem is IssueRow selected &&
                        string.Equals(selected.FilePath, filePath, StringComparison.OrdinalIgnoreCase))
                    {
                        SelectedTrackCoverImage.Source = cover;
                    }
                });
            }
            finally
            {
                // The path is also removed here so that a failure in loading or dispatching does
                // not leave it blocked forever, and the semaphore slot is returned in every case;
                // a second Remove on a set is harmless.
                lock (_coverLoadsInFlight)
                {
                    _coverLoadsInFlight.Remove(filePath);
                }

                _coverLoadGate.Release();
            }
        });
    }

    private static ImageSource BuildPlaceholderCover()
    {
        return LibraryCoverArtService.BuildPlaceholderCover();
    }

    /// <summary>
    /// Rebuilds a record from the row's displayed fields when no source record is at hand. Issues
    /// are recovered by splitting the badge text on '/', trimming each part, and matching it
    /// against the localized labels of the current language.
    /// </summary>
    private static MusicFileRecord BuildFallbackRecord(IssueRow row)
    {
        var record = new MusicFileRecord
        {
            FilePath = row.FilePath,
            FileName = row.FileName,
            Title = row.Title,
            Artist = row.Artist,
            Album = row.Album
        };

        // Example: with matching labels, "Lyrics / Cover" gives MissingLyrics and MissingCoverArt,
        // each carrying the row's IssueMessage; unknown parts are skipped, and a repeated part
        // adds a repeated issue.
        var tokens = row.ProblemBadgeText.Split('/', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        foreach (var token in tokens)
        {
            IssueCategory? category =
                token == LanguageCatalog.Get("issue.info") ? IssueCategory.MissingSongInfo :
                token == LanguageCatalog.Get("issue.lyrics") ? IssueCategory.MissingLyrics :
                token == LanguageCatalog.Get("issue.cover") ? IssueCategory.MissingCoverArt :
                token == LanguageCatalog.Get("issue.cover_low") ? IssueCategory.LowQualityCoverArt :
                token == LanguageCatalog.Get("issue.filename") ? IssueCategory.FilenameIssues :
                token == LanguageCatalog.Get("issue.folder") ? IssueCategory.DirectoryIssues :
                token == LanguageCatalog.Get("issue.volume") ? IssueCategory.VolumeNotUnified :
                null;

            if (category is null)
            {
                continue;
            }

            record.Issues.Add(new MusicFileIssue
            {
                Category = category.Value,
                Message = row.IssueMessage
            });
        }

        return record;
    }

    /// <summary>
    /// The noun is passed as a format argument to the localized template; it is not translated
    /// here.
    /// </summary>
    private string GetCountText(IssueCategory category, string noun = "songs")
    {
        return LanguageCatalog.Format("track.count", GetIssueCount(category), noun);
    }

    private int GetIssueCount(IssueCategory category)
    {
        // Yields 0 when there is no scan result or no summary exists for the category.
        return _scanResult?.Summaries.FirstOrDefault(summary => summary.Category == category)?.Count ?? 0;
    }

    private string BuildResultsSummary()
    {
        if (_scanResult is null)
        {
            return LanguageCatalog.Get("results.summary.empty");
        }

        // Missing and low-quality covers are reported as one figure, so 3 missing plus 2
        // low-quality shows 5.
        return LanguageCatalog.Format(
            "results.summary.main",
            GetIssueCount(IssueCategory.MissingSongInfo),
            GetIssueCount(IssueCategory.MissingLyrics),
            GetIssueCount(IssueCategory.MissingCoverArt) + GetIssueCount(IssueCategory.LowQualityCoverArt),
            GetIssueCount(IssueCategory.FilenameIssues),
            GetIssueCount(IssueCategory.DirectoryIssues),
            GetIssueCount(IssueCategory.VolumeNotUnified));
    }
    /// <summary>
    /// Decides whether this press may begin a drag. An open context menu, the suppression flag, a
    /// press on a button or scrollbar, a press outside a data row, or Ctrl/Shift held each drop any
    /// pending drag and clear the markers; Ctrl/Shift presses are left to the grid's own
    /// multi-select.
    /// </summary>
    private void IssueDetailsGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (_issueDetailsContextMenuOpen || _suppressLibraryDragUntilMouseUp)
        {
            _libraryDraggedPaths = null;
            ClearLibraryDragVisuals();
            return;
        }

        if (FindAncestor<ButtonBase>(e.OriginalSource as DependencyObject) is not null ||
            FindAncestor<ScrollBar>(e.OriginalSource as DependencyObject) is not null)
        {
            _libraryDraggedPaths = null;
            ClearLibraryDragVisuals();
            return;
        }

        // The start point is recorded before the row check, but mouse move reads it only while
        // paths are pending.
        _libraryDragStartPoint = e.GetPosition(IssueDetailsGrid);

        var row = FindAncestor<DataGridRow>(e.OriginalSource as DependencyObject);
        if (row?.Item is not IssueRow)
        {
            _libraryDraggedPaths = null;
            ClearLibraryDragVisuals();
            return;
        }

        if ((Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) != ModifierKeys.None)
        {
            _libraryDraggedPaths = null;
            ClearLibraryDragVisuals();
            return;
        }

        // Pressing an unselected row replaces the selection with that row, so the drag carries it
        // alone; pressing a row that is already selected keeps a multi-row selection, so the group
        // can be dragged together.
        if (!row.IsSelected)
        {
            IssueDetailsGrid.SelectedItems.Clear();
            row.IsSelected = true;
            IssueDetailsGrid.SelectedItem = row.Item;
        }

        // Snapshot of the selected paths, distinct ignoring case; it marks a drag as pending until
        // the pointer moves far enough.
        _libraryDraggedPaths = IssueDetailsGrid.SelectedItems
            .OfType<IssueRow>()
            .Select(item => item.FilePath)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Always clears the suppression flag; a release before the pointer moved past the threshold
    /// was a plain click, so the pending drag is dropped.
    /// </summary>
    private void IssueDetailsGrid_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        _suppressLibraryDragUntilMouseUp = false;
        if (_libraryDraggedPaths is null || _libraryDraggedPaths.Count == 0)
        {
            return;
        }

        _libraryDraggedPaths = null;
        ClearLibraryDragVisuals();
    }

    /// <summary>
    /// A drag starts only when the left button is held, paths are pending, and the pointer has
    /// moved at least the system minimum on either axis. If the minimum is 4 px, a move of (3,3)
    /// stays a click and (5,0) starts the drag.
    /// </summary>
    private void IssueDetailsGrid_PreviewMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (_issueDetailsContextMenuOpen ||
            _suppressLibraryDragUntilMouseUp ||
            e.LeftButton != MouseButtonState.Pressed ||
            _libraryDraggedPaths is null ||
            _libraryDraggedPaths.Count == 0)
        {
            return;
        }

        var currentPosition = e.GetPosition(IssueDetailsGrid);
        if (Math.Abs(currentPosition.X - _libraryDragStartPoint.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(currentPosition.Y - _libraryDragStartPoint.Y) < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }

        // The paths are copied into an array so the payload does not depend on the field cleared
        // below. DoDragDrop blocks until drop or cancel, and the finally block resets the pending
        // paths, markers and popup whether the drag dropped, was cancelled or threw.
        var payload = _libraryDraggedPaths.ToArray();
        try
        {
            SetLibraryDragSourceVisuals(payload);
            ShowLibraryDragPopup(payload);
            DragDrop.DoDragDrop(
                IssueDetailsGrid,
                new DataObject(typeof(string[]), payload),
                DragDropEffects.Move);
        }
        catch (Exception ex)
        {
            // The failure is logged with the payload and a localized warning is shown; the
            // exception does not propagate out of the handler.
            DiagnosticsLog.Error("library_row_drag.failed", ex, new { payload });
            AppMessageBox.Show(
                this,
                LanguageCatalog.Get("library.reorder.error.body"),
                LanguageCatalog.Get("library.reorder.error.title"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
        finally
        {
            _libraryDraggedPaths = null;
            ClearLibraryDragVisuals();
            HideLibraryDragPopup();
        }
    }

    /// <summary>
    /// While the badge popup is open it follows the cursor and a hand cursor replaces the default
    /// drag cursors; otherwise the default cursors stay.
    /// </summary>
    private void IssueDetailsGrid_GiveFeedback(object sender, GiveFeedbackEventArgs e)
    {
        if (LibraryDragPopup.IsOpen)
        {
            UpdateLibraryDragPopupPosition();
            Mouse.SetCursor(Cursors.Hand);
            e.UseDefaultCursors = false;
            e.Handled = true;
            return;
        }

        e.UseDefaultCursors = true;
    }

    /// <summary>
    /// Keeps the badge under the cursor and closes it on Escape, drop or cancel; e.Action is not
    /// changed, so the drag itself ends by the default rules.
    /// </summary>
    private void IssueDetailsGrid_QueryContinueDrag(object sender, QueryContinueDragEventArgs e)
    {
        if (LibraryDragPopup.IsOpen)
        {
            UpdateLibraryDragPopupPosition();
        }

        if (e.EscapePressed ||
            e.Action == DragAction.Drop ||
            e.Action == DragAction.Cancel)
        {
            HideLibraryDragPopup();
        }
    }

    /// <summary>
    /// Only string[] payloads get the Move effect, so other drags show as not allowed here. The
    /// position is taken relative to the row under the pointer, or to the grid when there is none,
    /// so it can be tested against half the row height.
    /// </summary>
    private void IssueDetailsGrid_DragOver(object sender, System.Windows.DragEventArgs e)
    {
        e.Effects = e.Data.GetDataPresent(typeof(string[])) ? DragDropEffects.Move : DragDropEffects.None;

        if (e.Data.GetDataPresent(typeof(string[])))
        {
            var row = FindAncestor<DataGridRow>(e.OriginalSource as DependencyObject);
            var dropPosition = e.GetPosition((IInputElement?)row ?? IssueDetailsGrid);
            UpdateLibraryDropTargetVisual(row, dropPosition);
        }
        else
        {
            ClearLibraryDropTargetVisuals();
        }

        e.Handled = true;
    }

    /// <summary>
    /// Only the drop markers are cleared; the drag-source marks stay until the drag ends.
    /// </summary>
    private void IssueDetailsGrid_DragLeave(object sender, System.Windows.DragEventArgs e)
    {
        ClearLibraryDropTargetVisuals();
    }

    /// <summary>
    /// Ignores drops without a non-empty string[] payload. A drop on blank grid space gives no
    /// target row, and it still reaches MoveLibraryRows with a null target.
    /// </summary>
    private void IssueDetailsGrid_Drop(object sender, System.Windows.DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(typeof(string[])))
        {
            return;
        }

        var payload = e.Data.GetData(typeof(string[])) as string[];
        if (payload is null || payload.Length == 0)
        {
            return;
        }

        var targetRow = FindAncestor<DataGridRow>(e.OriginalSource as DependencyObject);
        try
        {
            MoveLibraryRows(
                payload,
                targetRow,
                e.GetPosition((IInputElement?)targetRow ?? IssueDetailsGrid));
        }
        catch (Exception ex)
        {
            // The target path is logged alongside the payload; afterwards the pending paths and
            // all markers are cleared whether the move succeeded or not.
            DiagnosticsLog.Error(
                "library_row_drop.failed",
                ex,
                new { payload, target = (targetRow?.Item as IssueRow)?.FilePath });
            AppMessageBox.Show(
                this,
                LanguageCatalog.Get("library.reorder.error.body"),
                LanguageCatalog.Get("library.reorder.error.title"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }

        _libraryDraggedPaths = null;
        ClearLibraryDragVisuals();
    }

    private void MoveLibraryRows(IReadOnlyList<string> draggedPaths, DataGridRow? targetRow, Point dropPosition)
    {
        // Inserts after the target when the pointer is below half the row height: for a 30 px row,
        // Y = 20 > 15 means after. With no target row the target path is null and after is false.
        // A null result leaves the list and selection unchanged.
        var result = LibraryItemOrderHelper.Reorder(
            _libraryItems,
            draggedPaths,
            static item => item.FilePath,
            (targetRow?.Item as IssueRow)?.FilePath,
            targetRow is not null && dropPosition.Y > targetRow.ActualHeight / 2);

        if (result is null)
        {
            return;
        }

        // Selected paths are captured before the collection is cleared, because removing the items
        // loses the grid selection; the same paths are selected again afterwards.
        var selectedPaths = IssueDetailsGrid.SelectedItems
            .OfType<IssueRow>()
            .Select(item => item.FilePath)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        _libraryItems.Clear();
        foreach (var item in result.OrderedItems)
        {
            _libraryItems.Add(item);
        }

        // Renumbering and persisting follow the rebuild so the row numbers and the source record
        // order match the new visible order.
        RenumberLibraryItems();
        PersistVisibleLibraryOrder();
        IssueDetailsGrid.SelectedItems.Clear();

        foreach (var item in _libraryItems.Where(item => selectedPaths.Contains(item.FilePath)))
        {
            IssueDetailsGrid.SelectedItems.Add(item);
        }

        // Scrolls to the first moved item so the dropped rows stay in view.
        var firstMovedItem = result.MovedItems.FirstOrDefault();
        if (firstMovedItem is not null)
        {
            IssueDetailsGrid.ScrollIntoView(firstMovedItem);
        }

        ClearLibraryDragVisuals();
    }

    /// <summary>
    /// Marks each row whose path is in the payload, ignoring case; blank paths are left out and can
    /// never match.
    /// </summary>
    private void SetLibraryDragSourceVisuals(IReadOnlyList<string> draggedPaths)
    {
        var draggedSet = draggedPaths
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var item in _libraryItems)
        {
            item.IsDragSource = draggedSet.Contains(item.FilePath);
        }
    }

    /// <summary>
    /// Every row's markers are cleared first so only one row is shown as the target; the
    /// before/after choice uses the same half-height rule as MoveLibraryRows, so the marker matches
    /// where the rows will land.
    /// </summary>
    private void UpdateLibraryDropTargetVisual(DataGridRow? targetRow, Point dropPosition)
    {
        foreach (var item in _libraryItems)
        {
            item.IsDropTarget = false;
            item.IsDropTargetAfter = false;
        }

        var targetItem = targetRow?.Item as IssueRow;
        if (targetItem is null)
        {
            return;
        }

        targetItem.IsDropTarget = true;
        targetItem.IsDropTargetAfter = dropPosition.Y > targetRow!.ActualHeight / 2;
    }

    private void ClearLibraryDropTargetVisuals()
    {
        foreach (var item in _libraryItems)
        {
            item.IsDropTarget = false;
            item.IsDropTargetAfter = false;
        }
    }

    private void ShowLibraryDragPopup(IReadOnlyList<string> draggedPaths)
    {
        if (draggedPaths.Count == 0)
        {
            return;
        }

        // The single-track badge shows the title only when exactly one path is dragged and it
        // matches a row; otherwise the count format is used, which for one unmatched path shows 1.
        var firstRow = draggedPaths.Count == 1
            ? _libraryItems.FirstOrDefault(row => string.Equals(row.FilePath, draggedPaths[0], StringComparison.OrdinalIgnoreCase))
            : null;

        LibraryDragPopupTitleText.Text = firstRow is not null
            ? LanguageCatalog.Format("library.drag.badge.single", firstRow.Title)
            : LanguageCatalog.Format("library.drag.badge.multi", draggedPaths.Count);
        LibraryDragPopupHintText.Text = LanguageCatalog.Get("library.drag.badge.hint");
        LibraryDragPopup.IsOpen = true;
        UpdateLibraryDragPopupPosition();
    }

    private void UpdateLibraryDragPopupPosition()
    {
        if (!LibraryDragPopup.IsOpen)
        {
            return;
        }

        // The popup sits 18 px right and 20 px below the cursor, converted from window coordinates
        // to screen coordinates.
        var local = Mouse.GetPosition(this);
        var screen = PointToScreen(local);
        LibraryDragPopup.HorizontalOffset = screen.X + 18;
        LibraryDragPopup.VerticalOffset = screen.Y + 20;
    }

    private void HideLibraryDragPopup()
    {
        if (!LibraryDragPopup.IsOpen)
        {
            return;
        }

        LibraryDragPopup.IsOpen = false;
    }

    private void ClearLibraryDragVisuals()
    {
        foreach (var item in _libraryItems)
        {
            item.IsDragSource = false;
            item.IsDropTarget = false;
            item.IsDropTargetAfter = false;
        }
    }

    /// <summary>
    /// The source list is the scan's files, or the preview records when there is no scan result,
    /// and an empty list is left alone. Duplicate paths are removed in place first and logged with
    /// the removed count.
    /// </summary>
    private void PersistVisibleLibraryOrder()
    {
        var records = _scanResult?.Files ?? _scanPreviewRecords;
        if (records.Count == 0)
        {
            return;
        }

        var removedDuplicates = LibraryRecordPathHelper.NormalizeUniqueFilePaths(records);
        if (removedDuplicates > 0)
        {
            DiagnosticsLog.Warning(
                "library_records.duplicate_paths_removed",
                new
                {
                    source = "persist_visible_library_order",
                    removed = removedDuplicates,
                    total = records.Count
                });
        }

        // The records are sorted to follow the visible row order and written back into the same
        // list instance through Clear and AddRange.
        var ordered = LibraryItemOrderHelper.ReorderSourceRecordsByVisibleOrder(
            _libraryItems,
            records,
            static row => row.FilePath,
            static record => record.FilePath);

        records.Clear();
        records.AddRange(ordered);
    }

    /// <summary>
    /// Panel visibility depends on the active step, and the Fix and Results panels also require a
    /// scan result; the import panel shows only on the Scan step before any result. Refresh needs a
    /// result and a selection, Clear needs either one, undo follows _lastActionCanUndo, and history
    /// and export need rows from the last action.
    /// </summary>
    private void RefreshActionState()
    {
        var hasScanResult = _scanResult is not null;
        ImportStepPanel.Visibility = _activeStep == AppStep.Scan && !hasScanResult ? Visibility.Visible : Visibility.Collapsed;
        ScanStepPanel.Visibility = _activeStep == AppStep.Scan ? Visibility.Visible : Visibility.Collapsed;
        FixStepPanel.Visibility = hasScanResult && _activeStep == AppStep.Fix ? Visibility.Visible : Visibility.Collapsed;
        ResultsStepPanel.Visibility = hasScanResult && _activeStep == AppStep.Results ? Visibility.Visible : Visibility.Collapsed;
        FixStepButton.IsEnabled = true;
        ScanStepButton.IsEnabled = true;
        ResultsStepButton.IsEnabled = true;
        LibraryHistoryButton.IsEnabled = _lastActionRows.Count > 0;
        LibraryChooseFolderButton.IsEnabled = true;
        LibraryChooseFilesButton.IsEnabled = true;
        LibraryScanPcButton.IsEnabled = true;
        LibraryRefreshButton.IsEnabled = hasScanResult && HasSelection();
        LibraryClearImportButton.IsEnabled = HasSelection() || _scanResult is not null;
        ClearImportSelectionButton.IsEnabled = HasSelection() || _scanResult is not null;
        CompactClearImportButton.IsEnabled = HasSelection() || _scanResult is not null;
        CompactRefreshLibraryButton.IsEnabled = hasScanResult && HasSelection();
        ApplyRecommendedFixesButton.IsEnabled = hasScanResult;
        FindDuplicateSongsButton.IsEnabled = hasScanResult;
        UndoLastChangeButton.IsEnabled = _lastActionCanUndo;
        ExportLastResultsButton.IsEnabled = _lastActionRows.Count > 0;
        ResultsFindDuplicateSongsButton.IsEnabled = hasScanResult;
        OpenLogsButton.IsEnabled = true;
    }
}
