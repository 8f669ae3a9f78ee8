/*
 * Backs the library grid's context and shortcut actions: saving column visibility and order,
 * toggling an audio preview, opening the tag editor, copying and pasting ID3 metadata, batch tag
 * edits, track-number sequencing, find and replace, rename and organize previews, and compatible
 * exports. Copy and paste share `_copiedId3Metadata`, and preview toggling shares
 * `_selectedTrackPreviewPath` with the player and `_audioPreviewTimer`. Edit flows capture the
 * current selection before writing files and pass it to `RefreshEditedLibraryRecordsAsync`, and
 * then show the Scan step. Long batch operations turn the busy overlay on first and turn it off
 * again in a `finally` block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using MusicCleaner.Core.Parsing;
using MusicCleaner.Localization;

namespace MusicCleaner;

public partial class MainWindow
{
    /// <summary>
    /// Column visibility is fixed up before the flags are read, so the stored snapshot reflects the
    /// track column that may have just been forced visible.
    /// </summary>
    private void SaveIssueDetailsColumnVisibility()
    {
        EnsureAtLeastOneIssueDetailsColumnVisible();

        // A column that is null reads as hidden, because null never equals Visible; both Hidden
        // and Collapsed also store false.
        var settings = new LibraryColumnVisibilitySettings
        {
            ColumnOrder = GetIssueDetailsColumnOrder(),
            ShowTrack = TrackColumn?.Visibility == Visibility.Visible,
            ShowArtist = ArtistColumn?.Visibility == Visibility.Visible,
            ShowAlbum = AlbumColumn?.Visibility == Visibility.Visible,
            ShowDuration = DurationColumn?.Visibility == Visibility.Visible,
            ShowProblems = ProblemsColumn?.Visibility == Visibility.Visible,
            ShowAlbumArtist = AlbumArtistColumn?.Visibility == Visibility.Visible,
            ShowGenre = GenreColumn?.Visibility == Visibility.Visible,
            ShowYear = YearColumn?.Visibility == Visibility.Visible,
            ShowTrackNumber = TrackNumberColumn?.Visibility == Visibility.Visible,
            ShowDiscNumber = DiscNumberColumn?.Visibility == Visibility.Visible,
            ShowBitrate = BitrateColumn?.Visibility == Visibility.Visible,
            ShowFileSize = FileSizeColumn?.Visibility == Visibility.Visible,
            ShowLyrics = LyricsColumn?.Visibility == Visibility.Visible,
            ShowCover = CoverColumn?.Visibility == Visibility.Visible,
            ShowModified = ModifiedColumn?.Visibility == Visibility.Visible,
            ShowFileName = FileNameColumn?.Visibility == Visibility.Visible,
            ShowFolder = FolderColumn?.Visibility == Visibility.Visible,
            ShowStatus = StatusColumn?.Visibility == Visibility.Visible,
            ShowDetails = DetailsColumn?.Visibility == Visibility.Visible
        };

        _scanWorkflowSettingsStore.SaveLibraryColumnVisibility(settings);
    }

    /// <summary>
    /// Returns toggleable column keys sorted by on-screen DisplayIndex, so reordering by dragging
    /// is kept. Keys with no matching column are dropped. For example, keys Track, Artist and Album
    /// at display indices 2, 0 and 1 give Artist, Album, Track. Without a grid, every key is
    /// returned in its declared order.
    /// </summary>
    private List<string> GetIssueDetailsColumnOrder()
    {
        if (IssueDetailsGrid is null)
        {
            return ToggleableLibraryColumnKeys.ToList();
        }

        return ToggleableLibraryColumnKeys.Select(columnKey => new
            {
                ColumnKey = columnKey,
                Column = GetIssueDetailsColumnByKey(columnKey)
            })
            .Where(item => item.Column is not null)
            .OrderBy(item => item.Column!.DisplayIndex)
            .Select(item => item.ColumnKey)
            .ToList();
    }

    /// <summary>
    /// Only the track column is used as the fallback; if it is null, nothing changes and no column
    /// may be visible.
    /// </summary>
    private void EnsureAtLeastOneIssueDetailsColumnVisible()
    {
        if (GetVisibleIssueDetailsColumnCount() > 0)
        {
            return;
        }

        if (TrackColumn is not null)
        {
            TrackColumn.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Playback stops before the modal editor opens; the flags keep the preview UI and player
    /// source as they were.
    /// </summary>
    private async void EditSelectedTrackMenuItem_Click(object sender, RoutedEventArgs e)
    {
        StopSelectedTrackPreview(resetUi: false, clearSource: false);
        await OpenSelectedTrackEditorAsync();
    }

    /// <summary>
    /// The row comes from the clicked element's DataContext and is made the sole selection, so the
    /// preview target and the selection agree.
    /// </summary>
    private void PreviewTrackFromLibraryButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement element
            || element.DataContext is not IssueRow row)
        {
            return;
        }

        SelectSingleLibraryRow(row);
        var record = GetLibraryRecordForRow(row);
        if (record is not null)
        {
            ToggleTrackPreview(record);
        }
        // Marked handled even when no record is found, so the click does not continue up the
        // visual tree.
        e.Handled = true;
    }

    /// <summary>
    /// Acts as a three-way toggle keyed on the file path, compared without regard to case. With a
    /// new path, the old preview stops, the path is remembered, auto-play is requested and the file
    /// is opened; playback is left to whatever reacts to the open. With the same path while
    /// playing, playback stops and rewinds. With the same path while stopped, it restarts from
    /// zero. A missing file does nothing.
    /// </summary>
    private void ToggleTrackPreview(Core.Models.MusicFileRecord record)
    {
        if (!File.Exists(record.FilePath))
        {
            return;
        }

        if (!string.Equals(_selectedTrackPreviewPath, record.FilePath, StringComparison.OrdinalIgnoreCase))
        {
            StopSelectedTrackPreview(resetUi: false, clearSource: false);
            _selectedTrackPreviewPath = record.FilePath;
            _selectedTrackPreviewAutoPlayRequested = true;
            _selectedTrackPlayer.Open(new Uri(record.FilePath));
            return;
        }

        // A running preview timer together with a pausable player is treated as "currently
        // playing".
        if (_selectedTrackPlayer.CanPause && _audioPreviewTimer.IsEnabled)
        {
            StopSelectedTrackPreview(resetUi: false, clearSource: false);
            _selectedTrackPlayer.Position = TimeSpan.Zero;
            return;
        }

        _selectedTrackPlayer.Position = TimeSpan.Zero;
        _selectedTrackPlayer.Play();
        _audioPreviewTimer.Start();
        UpdateLibraryPreviewIndicators();
    }

    /// <summary>
    /// The editor gets every library path and starts at the selected track, so the user can step
    /// beyond the selection. Selection state is captured before the dialog so a refresh after
    /// saving can restore it. After saving, only the edited files are refreshed, and then the last
    /// edited one is selected.
    /// </summary>
    private async Task OpenSelectedTrackEditorAsync()
    {
        var record = GetSelectedLibraryRecord();
        if (record is null)
        {
            return;
        }

        var originalSelectionPaths = GetSelectedLibraryRowPaths();
        var selectionRestoreContext = CaptureLibrarySelectionRestoreContext();
        var paths = _libraryItems.Select(item => item.FilePath).ToList();
        // If the selected path is not in the library items, the index is -1 and is passed on as
        // is.
        var startIndex = paths.FindIndex(path => string.Equals(path, record.FilePath, StringComparison.OrdinalIgnoreCase));
        var window = new TagEditorWindow(paths, startIndex)
        {
            Owner = this
        };
        window.ShowDialog();

        if (window.HasSavedChanges)
        {
            await RefreshEditedLibraryRecordsAsync(window.EditedFilePaths, originalSelectionPaths, selectionRestoreContext);
            SelectLibraryRowByPath(window.LastEditedFilePath);
            ShowStep(Core.Workflow.AppStep.Scan);
        }
    }

    /// <summary>
    /// Takes the focused row, or else the first selected row, and looks up its record in the scan
    /// result by path, ignoring case.
    /// </summary>
    private void CopySelectedTrackId3MenuItem_Click(object sender, RoutedEventArgs e)
    {
        var selectedRow = IssueDetailsGrid.SelectedItem as IssueRow
            ?? IssueDetailsGrid.SelectedItems.OfType<IssueRow>().FirstOrDefault();
        var record = selectedRow is null || _scanResult is null
            ? null
            : _scanResult.Files.FirstOrDefault(file => string.Equals(file.FilePath, selectedRow.FilePath, StringComparison.OrdinalIgnoreCase));

        if (record is null)
        {
            AppMessageBox.Show(
                this,
                LanguageCatalog.Get("dialog.quick_repair.nothing_selected.body"),
                LanguageCatalog.Get("dialog.quick_repair.nothing_selected.title"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        try
        {
            // Assigned only if reading succeeds, so a failed copy leaves any earlier copied
            // metadata in place for pasting.
            _copiedId3Metadata = BatchId3Metadata.FromFile(record.FilePath);
            ShowStatusBanner(
                LanguageCatalog.Get("batch_id3.copy.banner_title"),
                LanguageCatalog.Format("batch_id3.copy.banner_detail", Path.GetFileName(record.FilePath)),
                "#EEF4FF",
                "#C8D8EE");
        }
        catch (Exception ex)
        {
            AppMessageBox.Show(
                this,
                LanguageCatalog.Format("batch_id3.copy.error.body", ex.Message),
                LanguageCatalog.Get("batch_id3.copy.error.title"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Pasting does not write directly. It opens the batch editor prefilled with the copied
    /// metadata and applies the user's confirmed version to every selected record.
    /// </summary>
    private async void PasteSelectedTrackId3MenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (_copiedId3Metadata is null)
        {
            AppMessageBox.Show(
                this,
                LanguageCatalog.Get("batch_id3.paste.empty.body"),
                LanguageCatalog.Get("batch_id3.paste.empty.title"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        var selectedRecords = GetSelectedLibraryRecords();
        if (selectedRecords.Count == 0)
        {
            AppMessageBox.Show(
                this,
                LanguageCatalog.Get("dialog.quick_repair.nothing_selected.body"),
                LanguageCatalog.Get("dialog.quick_repair.nothing_selected.title"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // Cancelling or closing the dialog leaves the files untouched.
        var window = new BatchTagEditWindow(_copiedId3Metadata)
        {
            Owner = this
        };
        if (window.ShowDialog() == true)
        {
            await ApplyBatchId3EditsAsync(selectedRecords, window.BuildMetadata());
        }
    }

    private async void BatchEditSelectedTrackId3MenuItem_Click(object sender, RoutedEventArgs e)
    {
        var selectedRecords = GetSelectedLibraryRecords();
        if (selectedRecords.Count == 0)
        {
            AppMessageBox.Show(
                this,
                LanguageCatalog.Get("dialog.quick_repair.nothing_selected.body"),
                LanguageCatalog.Get("dialog.quick_repair.nothing_selected.title"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // Passing null opens the batch editor empty, unlike paste, which prefills it.
        var window = new BatchTagEditWindow(null)
        {
            Owner = this
        };
        if (window.ShowDialog() == true)
        {
            await ApplyBatchId3EditsAsync(selectedRecords, window.BuildMetadata());
        }
    }

    /// <summary>
    /// The chosen number width is applied globally and saved as soon as the dialog is confirmed,
    /// before any file is edited. The metadata turns on only the track-number field in sequence
    /// mode. Each file's index from the runner is passed with the start number so files can be
    /// numbered by their position.
    /// </summary>
    private async void ApplyTrackSequenceMenuItem_Click(object sender, RoutedEventArgs e)
    {
        var selectedRecords = GetSelectedLibraryRecords();
        if (selectedRecords.Count == 0)
        {
            AppMessageBox.Show(
                this,
                LanguageCatalog.Get("dialog.quick_repair.nothing_selected.body"),
                LanguageCatalog.Get("dialog.quick_repair.nothing_selected.title"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        var sequenceWindow = new TrackSequenceWindow(FileNameHeuristics.CurrentTrackNumberWidth, selectedRecords)
        {
            Owner = this
        };
        if (sequenceWindow.ShowDialog() != true)
        {
            return;
        }

        FileNameHeuristics.CurrentTrackNumberWidth = sequenceWindow.NumberWidth;
        _scanWorkflowSettingsStore.SaveTrackNumberWidth(sequenceWindow.NumberWidth);

        var metadata = new BatchId3Metadata
        {
            ApplyTrackNumber = true,
            UseTrackNumberSequence = true,
            TrackNumberSequenceStart = sequenceWindow.StartNumber
        };
        var busyDetail = LanguageCatalog.Format("track_sequence.busy", selectedRecords.Count);
        // The overlay shows progress without a cancel button; the `finally` block below clears it
        // even if the run or refresh throws.
        SetBusyState(true, busyDetail, showCancelButton: false, showProgressPanel: true);
        try
        {
            // Captured before any file changes, so the later refresh can put the user's selection
            // back.
            var originalSelectionPaths = GetSelectedLibraryRowPaths();
            var selectionRestoreContext = CaptureLibrarySelectionRestoreContext();
            var progress = new Progress<BatchFileEditProgress>(info =>
                UpdateBusyOverlayTrackSequenceProgress(busyDetail, info));
            // Progress reports arrive through `Progress<T>`, which posts to the UI context it was
            // created on.
            var result = await BatchFileEditRunner.RunAsync(
                selectedRecords,
                (record, index) =>
                {
                    // Returning true counts the file as updated; an exception is turned into a
                    // failure line by the formatter below.
                    BatchId3EditService.ApplyToFile(record.FilePath, metadata, index);
                    return true;
                },
                (record, ex) => LanguageCatalog.Format("batch_id3.result.failure_item", record.FileName, ex.Message),
                progress);
            // Only paths that were actually written are refreshed, so files that failed keep their
            // current data.
            await RefreshEditedLibraryRecordsAsync(result.UpdatedPaths, originalSelectionPaths, selectionRestoreContext);
            ShowStep(Core.Workflow.AppStep.Scan);

            if (result.Failures.Count == 0)
            {
                ShowStatusBanner(
                    LanguageCatalog.Get("track_sequence.result.banner_title"),
                    LanguageCatalog.Format("track_sequence.result.banner_detail", result.SuccessCount)
                        + " "
                        + LanguageCatalog.Get("track_sequence.result.done_hint"),
                    "#EEF8F0",
                    "#C7DEC9");
            }
            else
            {
                ShowStatusBanner(
                    LanguageCatalog.Get("track_sequence.result.partial_banner_title"),
                    LanguageCatalog.Format("track_sequence.result.partial_banner_detail", result.SuccessCount, result.Failures.Count),
                    "#FFF6E8",
                    "#E7D2AA");
                // The dialog lists at most the first eight failures, while the counts cover them
                // all.
                AppMessageBox.Show(
                    this,
                    LanguageCatalog.Format(
                        "track_sequence.result.partial_dialog",
                        result.SuccessCount,
                        result.Failures.Count,
                        string.Join(Environment.NewLine, result.Failures.Take(8))),
                    LanguageCatalog.Get("track_sequence.result.partial_dialog_title"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }
        finally
        {
            SetBusyState(false, null);
        }
    }

    private async void FindReplaceSelectedTrackTextMenuItem_Click(object sender, RoutedEventArgs e)
    {
        var selectedRecords = GetSelectedLibraryRecords();
        if (selectedRecords.Count == 0)
        {
            AppMessageBox.Show(
                this,
                LanguageCatalog.Get("dialog.quick_repair.nothing_selected.body"),
                LanguageCatalog.Get("dialog.quick_repair.nothing_selected.title"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // The window receives only the count; the request it builds is previewed first and then
        // applied to the records.
        var window = new FindReplaceTextWindow(selectedRecords.Count)
        {
            Owner = this
        };
        if (window.ShowDialog() != true)
        {
            return;
        }

        await PreviewAndApplyFindReplaceAsync(selectedRecords, window.BuildRequest());
    }

    /// <summary>
    /// Unlike the edit actions, an empty selection returns silently with no message.
    /// </summary>
    private void PreviewSelectedRenameMenuItem_Click(object sender, RoutedEventArgs e)
    {
        var selectedRecords = GetSelectedLibraryRecords();
        if (selectedRecords.Count == 0)
        {
            return;
        }

        ShowPreview(Core.Models.RepairActionType.RenameFiles, selectedRecords);
    }

    /// <summary>
    /// An empty selection again returns silently before the organize preview.
    /// </summary>
    private void PreviewSelectedOrganizeMenuItem_Click(object sender, RoutedEventArgs e)
    {
        var selectedRecords = GetSelectedLibraryRecords();
        if (selectedRecords.Count == 0)
        {
            return;
        }

        ShowPreview(Core.Models.RepairActionType.OrganizeLibrary, selectedRecords);
    }

    private async void ExportCompatibleCopiesMenuItem_Click(object sender, RoutedEventArgs e)
    {
        var records = GetSelectedLibraryRecords();
        if (records.Count == 0)
        {
            AppMessageBox.Show(
                this,
                LanguageCatalog.Get("dialog.quick_repair.nothing_selected.body"),
                LanguageCatalog.Get("dialog.quick_repair.nothing_selected.title"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // The default target is a subfolder of the user's Music folder; the export window may
        // change it.
        var defaultOutputFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyMusic), "Tunarrange Exports");
        // A total is shown only when every record has a duration; one unknown makes it null
        // instead of a partial sum. For example, 3:00 and 4:30 give 7:30.
        TimeSpan? totalDuration = records.All(record => record.Duration is not null)
            ? TimeSpan.FromTicks(records.Sum(record => record.Duration!.Value.Ticks))
            : null;
        var exportWindow = new CompatibleExportWindow(records.Count, totalDuration, defaultOutputFolder)
        {
            Owner = this
        };

        // Both a cancelled dialog and a missing profile abort before the ffmpeg check, so that
        // check runs only for a confirmed export.
        if (exportWindow.ShowDialog() != true || exportWindow.SelectedProfile is null)
        {
            return;
        }

        if (!await _compatibleExportService.IsFfmpegAvailableAsync())
        {
            AppMessageBox.Show(
                this,
                LanguageCatalog.Get("compatible_export.ffmpeg_missing.body"),
                LanguageCatalog.Get("compatible_export.ffmpeg_missing.title"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        SetBusyState(
            true,
            LanguageCatalog.Format("compatible_export.busy", records.Count),
            showCancelButton: false,
            showProgressPanel: true);
        try
        {
            var request = new Infrastructure.Exports.CompatibleExportRequest(records, exportWindow.SelectedProfile, exportWindow.OutputFolder);
            var result = await _compatibleExportService.ExportAsync(request);
            // Full success offers an action to open the output folder.
            if (result.FailureCount == 0)
            {
                ShowStatusBanner(
                    LanguageCatalog.Get("compatible_export.result.success.title"),
                    LanguageCatalog.Format("compatible_export.result.success.detail", result.SuccessCount, exportWindow.OutputFolder),
                    "#EEF8F0",
                    "#C7DEC9",
                    LanguageCatalog.Get("compatible_export.open_folder"),
                    exportWindow.OutputFolder);
            }
            else
            {
                // In a partial result, the open-folder action is offered only when at least one
                // file was exported.
                ShowStatusBanner(
                    LanguageCatalog.Get("compatible_export.result.partial.title"),
                    LanguageCatalog.Format("compatible_export.result.partial.detail", result.SuccessCount, result.FailureCount),
                    "#FFF6E8",
                    "#E7D2AA",
                    result.SuccessCount > 0 ? LanguageCatalog.Get("compatible_export.open_folder") : null,
                    result.SuccessCount > 0 ? exportWindow.OutputFolder : null);
                // Each failure is shown by its message, or else its output path, or else its
                // source path, and at most eight are listed.
                var failures = result.Items.Where(item => !item.Success).Select(item => item.Message ?? item.OutputPath ?? item.SourcePath).Take(8);
                AppMessageBox.Show(
                    this,
                    LanguageCatalog.Format("compatible_export.result.partial.dialog", result.SuccessCount, result.FailureCount, string.Join(Environment.NewLine, failures)),
                    LanguageCatalog.Get("compatible_export.result.partial.dialog_title"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }
        finally
        {
            SetBusyState(false, null);
        }
    }
}
