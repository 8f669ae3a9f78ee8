/*
 * Runs the main window's drop zone, its empty library panel and the library grid's column header
 * menu. Dropped paths are split into folders and files. Folders are walked for supported audio
 * files with throttled progress reports, the combined list is deduplicated and appended to the
 * import sources, and a scan starts when a selection exists. Column visibility and order are read
 * from the scan workflow settings store on restore, and the toggle, show-all and reset actions
 * write changes back through SaveIssueDetailsColumnVisibility. A shared key string links each
 * header menu item to its grid column through GetIssueDetailsColumnByKey.
 */
using Microsoft.VisualBasic.FileIO;
using Microsoft.Win32;
using MusicCleaner.Core.Models;
using MusicCleaner.Core.Services;
using MusicCleaner.Infrastructure.Scanning;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using MusicCleaner.Localization;

namespace MusicCleaner;

public partial class MainWindow
{
    /// <summary>
    /// Walks each folder in turn and collects paths that pass IsSupportedAudioFile, reporting
    /// progress in the "Discover" phase. TotalFiles stays 0 because the total is not known while
    /// discovering. The result is deduplicated by normalized path, so a file reached through two
    /// overlapping dropped folders appears once.
    /// </summary>
    private static List<string> DiscoverImportedFolderFiles(
        IReadOnlyList<string> folderPaths,
        IProgress<ScanProgressInfo> progress,
        CancellationToken cancellationToken)
    {
        // Shared with the enumeration callback below, which reads results.Count for its progress
        // text and updates the counter and timestamp across all folders.
        var results = new List<string>();
        var visitedFolderCount = 0;
        var lastProgressAt = DateTime.UtcNow;

        for (var folderIndex = 0; folderIndex < folderPaths.Count; folderIndex++)
        {
            // Checked once per folder so a cancel between folders stops before the next
            // enumeration starts; the callback checks again during a walk.
            cancellationToken.ThrowIfCancellationRequested();

            var folderPath = folderPaths[folderIndex];
            var folderLabel = GetImportFolderDisplayName(folderPath);
            // One report is sent up front for every folder, before any throttling, so the label
            // switches as soon as a new folder begins.
            progress.Report(new ScanProgressInfo
            {
                Phase = "Discover",
                Message = LanguageCatalog.Format("scan.auto.progress.searching_drive", folderLabel),
                ProcessedFiles = results.Count,
                TotalFiles = 0,
                CurrentItem = LanguageCatalog.Format("scan.auto.progress.drives_checked", folderIndex + 1, folderPaths.Count)
            });

            // The callback counts its own invocations in visitedFolderCount and can throw on
            // cancellation, which ends the enumeration and propagates out of this method.
            foreach (var filePath in ImportPathUtilities.EnumerateFilesSafely(
                         folderPath,
                         _ =>
                         {
                             cancellationToken.ThrowIfCancellationRequested();
                             visitedFolderCount++;

                             // Throttle: a report is skipped only when less than 350 ms have
                             // passed since the last one and the count is not a multiple of
                             // LargeLibrarySelectionThreshold. For example, a call 100 ms after
                             // the previous report is dropped unless the count lands on that
                             // multiple.
                             if (DateTime.UtcNow - lastProgressAt < TimeSpan.FromMilliseconds(350) &&
                                 visitedFolderCount % LargeLibrarySelectionThreshold != 0)
                             {
                                 return;
                             }

                             // The timestamp is reset only when a report is actually sent, so the
                             // 350 ms window is measured from the last visible update.
                             lastProgressAt = DateTime.UtcNow;
                             progress.Report(new ScanProgressInfo
                             {
                                 Phase = "Discover",
                                 Message = LanguageCatalog.Format("scan.auto.progress.searching_drive_detail", folderLabel, visitedFolderCount, results.Count),
                                 ProcessedFiles = results.Count,
                                 TotalFiles = 0,
                                 CurrentItem = LanguageCatalog.Format("scan.auto.progress.drives_checked", folderIndex + 1, folderPaths.Count)
                             });
                         },
                         cancellationToken))
            {
                // Filtering happens here and not in the enumeration, so unsupported files are
                // still walked but never collected.
                if (ImportPathUtilities.IsSupportedAudioFile(filePath))
                {
                    results.Add(filePath);
                }
            }
        }

        return ImportPathUtilities.DistinctByNormalizedPath(results);
    }

    /// <summary>
    /// Produces a short label for progress text from a folder path. Trailing separators are trimmed
    /// first so "C:\Music\" yields "Music" rather than an empty name. For a drive root such as
    /// "C:\", trimming leaves "C:", whose file name is empty, so the full original path is
    /// returned.
    /// </summary>
    private static string GetImportFolderDisplayName(string folderPath)
    {
        var trimmed = folderPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var name = Path.GetFileName(trimmed);
        return string.IsNullOrWhiteSpace(name) ? folderPath : name;
    }

    /// <summary>
    /// Requests cancellation of the running scan if one exists. The three overlay and inline
    /// buttons are disabled first so a second click cannot cancel again while the scan winds down;
    /// the status pill shows the cancelling text until the scan code reacts.
    /// </summary>
    private async void CancelScanButton_Click(object sender, RoutedEventArgs e)
    {
        if (_scanCancellation is null)
        {
            return;
        }

        StatusPillText.Text = LanguageCatalog.Get("scan.progress.cancelling");
        InlineCancelScanButton.IsEnabled = false;
        BusyOverlayCancelButton.IsEnabled = false;
        BusyOverlayBackgroundButton.IsEnabled = false;
        _scanCancellation.Cancel();
        await Task.CompletedTask;
    }

    /// <summary>
    /// Lets the user hide the busy overlay and keep working while the scan continues. Both flags
    /// are set before ApplyBusyInteractivity(true) is called, and a banner explains that the work
    /// goes on in the background.
    /// </summary>
    private void BusyOverlayBackgroundButton_Click(object sender, RoutedEventArgs e)
    {
        _busyOverlayDismissed = true;
        _busyAllowsInteraction = true;
        BusyOverlay.Visibility = Visibility.Collapsed;
        ApplyBusyInteractivity(true);
        ShowStatusBanner(
            LanguageCatalog.Get("scan.background.title"),
            LanguageCatalog.Get("scan.background.detail"),
            "#EDF3FA",
            "#B8CAE6");
    }

    private void DropZone_DragEnter(object sender, DragEventArgs e)
    {
        UpdateDropZoneVisual(e);
    }

    private void DropZone_DragOver(object sender, DragEventArgs e)
    {
        UpdateDropZoneVisual(e);
    }

    /// <summary>
    /// Restores the idle brush; the hint text is kept when something is already selected and
    /// otherwise goes back to the drop zone title.
    /// </summary>
    private void DropZone_DragLeave(object sender, DragEventArgs e)
    {
        DropZone.Background = _dropZoneBrush;
        DropZoneHintText.Text = HasSelection() ? DropZoneHintText.Text : LanguageCatalog.Get("import.dropzone.title");
    }

    /// <summary>
    /// The finally block resets the drop zone brush even when the import throws or returns early,
    /// so the drag highlight never sticks.
    /// </summary>
    private async void DropZone_Drop(object sender, DragEventArgs e)
    {
        try
        {
            await ImportDroppedMusicAsync(e);
        }
        finally
        {
            DropZone.Background = _dropZoneBrush;
        }
    }

    /// <summary>
    /// Clicking the drop zone takes the same path as the import folder button.
    /// </summary>
    private void DropZone_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        ImportFolderButton_Click(sender, e);
    }

    /// <summary>
    /// Only file-drop data highlights the panel and shows the copy cursor; anything else shows the
    /// no-drop cursor. Marking the event handled keeps the effect chosen here from being overridden
    /// further along the route.
    /// </summary>
    private void LibraryEmptyState_DragOver(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
        {
            LibraryEmptyStatePanel.BorderBrush = new SolidColorBrush(Color.FromRgb(183, 202, 230));
            LibraryEmptyStatePanel.Background = new SolidColorBrush(Color.FromRgb(248, 251, 255));
            e.Effects = DragDropEffects.Copy;
        }
        else
        {
            e.Effects = DragDropEffects.None;
        }

        e.Handled = true;
    }

    private void LibraryEmptyState_DragLeave(object sender, DragEventArgs e)
    {
        ResetLibraryEmptyStateDropChrome();
    }

    /// <summary>
    /// As with the drop zone, the panel chrome is reset in finally whatever the import outcome.
    /// </summary>
    private async void LibraryEmptyState_Drop(object sender, DragEventArgs e)
    {
        try
        {
            await ImportDroppedMusicAsync(e);
        }
        finally
        {
            ResetLibraryEmptyStateDropChrome();
        }
    }

    /// <summary>
    /// Marking the event handled first stops it from bubbling to ancestor elements before the
    /// folder import opens.
    /// </summary>
    private void LibraryEmptyStateAddButton_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        ImportFolderButton_Click(sender, e);
    }

    /// <summary>
    /// Returns the empty-state panel to its idle white background and border after a drag leaves or
    /// a drop ends.
    /// </summary>
    private void ResetLibraryEmptyStateDropChrome()
    {
        LibraryEmptyStatePanel.Background = Brushes.White;
        LibraryEmptyStatePanel.BorderBrush = new SolidColorBrush(Color.FromRgb(221, 229, 238));
    }

    /// <summary>
    /// Shared by both drop targets. Any pending startup library restore is cancelled first, and the
    /// drop is then processed in order: read paths, split into folders and files, walk folders,
    /// merge, filter, append to sources and scan. A drop with no paths does nothing.
    /// </summary>
    private async Task ImportDroppedMusicAsync(DragEventArgs e)
    {
        CancelStartupLibraryRestore("drop_import");

        var paths = ImportPathUtilities.GetDroppedPaths(e);
        if (paths.Count == 0)
        {
            return;
        }

        DiagnosticsLog.Info("import.drop.received", new
        {
            PathCount = paths.Count
        });

        // Each list is deduplicated by NormalizePathKey, ignoring case, and the first spelling in
        // each group is kept. Paths that are neither an existing directory nor an existing file
        // are dropped silently here.
        var droppedFolders = paths.Where(Directory.Exists).GroupBy(ImportPathUtilities.NormalizePathKey, StringComparer.OrdinalIgnoreCase).Select(group => group.First()).ToList();
        var droppedFiles = paths.Where(File.Exists).GroupBy(ImportPathUtilities.NormalizePathKey, StringComparer.OrdinalIgnoreCase).Select(group => group.First()).ToList();

        // Folder discovery runs only when at least one folder was dropped. A null result is taken
        // as an aborted discovery and ends the import without touching the sources.
        var folderFiles = droppedFolders.Count > 0
            ? await DiscoverImportedFolderFilesAsync(droppedFolders)
            : new List<string>();

        if (folderFiles is null)
        {
            return;
        }

        // Dropped files are filtered by extension here, like folder files, and the merged list is
        // deduplicated again so a file dropped directly and also found inside a dropped folder
        // counts once.
        var discoveredFiles = ImportPathUtilities.DistinctByNormalizedPath(
            folderFiles.Concat(droppedFiles).Where(ImportPathUtilities.IsSupportedAudioFile));

        // When nothing supported remains, the user is told through the status pill and the hint
        // text, and no sources are appended.
        if (discoveredFiles.Count == 0)
        {
            DiagnosticsLog.Info("import.drop.no_supported_files", new
            {
                PathCount = paths.Count,
                FolderCount = droppedFolders.Count,
                FileCount = droppedFiles.Count
            });

            StatusPillText.Text = LanguageCatalog.Get("selection.no_supported_files");
            DropZoneHintText.Text = LanguageCatalog.Get("selection.no_supported_files_detail");
            return;
        }

        DiagnosticsLog.Info("import.drop.files_discovered", new
        {
            FolderCount = droppedFolders.Count,
            FileCount = droppedFiles.Count,
            DiscoveredFileCount = discoveredFiles.Count
        });

        // AppendImportedSources receives the folders, the discovered files and the directly
        // dropped files. Its return value, not discoveredFiles, is what is handed to the scan.
        var addedFiles = AppendImportedSources(droppedFolders, discoveredFiles, droppedFiles);

        e.Effects = DragDropEffects.Copy;
        e.Handled = true;

        // The scan runs only if a selection exists after appending. Its kind is "FolderImport"
        // when any folder was dropped and "FileImport" for files only.
        if (HasSelection())
        {
            await RunScanForImportedFilesAsync(
                addedFiles,
                droppedFolders.Count > 0 ? "FolderImport" : "FileImport");
        }
    }

    /// <summary>
    /// Applies the saved visibility flags to every grid column that exists, then the saved order,
    /// then a guard that keeps at least one column visible. _isRestoringIssueDetailsColumns is
    /// raised for the whole sequence and lowered in finally, even if a step throws. Visibility is
    /// set before the order and the guard runs last, so the guard sees the final state.
    /// </summary>
    private void RestoreIssueDetailsColumnVisibility()
    {
        var settings = _scanWorkflowSettingsStore.LoadLibraryColumnVisibility();
        _isRestoringIssueDetailsColumns = true;

        try
        {
            if (TrackColumn is not null)
            {
                TrackColumn.Visibility = settings.ShowTrack
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }

            if (ArtistColumn is not null)
            {
                ArtistColumn.Visibility = settings.ShowArtist
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }

            if (AlbumColumn is not null)
            {
                AlbumColumn.Visibility = settings.ShowAlbum
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }

            if (DurationColumn is not null)
            {
                DurationColumn.Visibility = settings.ShowDuration
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }

            if (ProblemsColumn is not null)
            {
                ProblemsColumn.Visibility = settings.ShowProblems
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }

            if (AlbumArtistColumn is not null)
            {
                AlbumArtistColumn.Visibility = settings.ShowAlbumArtist
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }

            if (GenreColumn is not null)
            {
                GenreColumn.Visibility = settings.ShowGenre
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }

            if (YearColumn is not null)
            {
                YearColumn.Visibility = settings.ShowYear
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }

            if (TrackNumberColumn is not null)
            {
                TrackNumberColumn.Visibility = settings.ShowTrackNumber
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }

            if (DiscNumberColumn is not null)
            {
                DiscNumberColumn.Visibility = settings.ShowDiscNumber
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }

            if (BitrateColumn is not null)
            {
                BitrateColumn.Visibility = settings.ShowBitrate
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }

            if (FileSizeColumn is not null)
            {
                FileSizeColumn.Visibility = settings.ShowFileSize
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }

            if (LyricsColumn is not null)
            {
                LyricsColumn.Visibility = settings.ShowLyrics
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }

            if (CoverColumn is not null)
            {
                CoverColumn.Visibility = settings.ShowCover
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }

            if (ModifiedColumn is not null)
            {
                ModifiedColumn.Visibility = settings.ShowModified
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }

            if (FileNameColumn is not null)
            {
                FileNameColumn.Visibility = settings.ShowFileName
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }

            if (FolderColumn is not null)
            {
                FolderColumn.Visibility = settings.ShowFolder
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }

            if (StatusColumn is not null)
            {
                StatusColumn.Visibility = settings.ShowStatus
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }

            if (DetailsColumn is not null)
            {
                DetailsColumn.Visibility = settings.ShowDetails
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }

            RestoreIssueDetailsColumnOrder(settings.ColumnOrder);
            EnsureAtLeastOneIssueDetailsColumnVisible();
        }
        finally
        {
            _isRestoringIssueDetailsColumns = false;
        }
    }

    /// <summary>
    /// The menu is cleared and rebuilt on each opening, so every checkmark mirrors the column's
    /// current visibility and the labels come from the current language.
    /// </summary>
    private void IssueDetailsHeaderContextMenu_Opened(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.ContextMenu contextMenu)
        {
            return;
        }

        contextMenu.Items.Clear();
        ApplyIssueDetailsHeaderContextMenuStyle(contextMenu);

        AddIssueDetailsHeaderToggleItem(contextMenu, "TrackColumn", "column.track");
        AddIssueDetailsHeaderToggleItem(contextMenu, "ArtistColumn", "column.artist");
        AddIssueDetailsHeaderToggleItem(contextMenu, "AlbumColumn", "column.album");
        AddIssueDetailsHeaderToggleItem(contextMenu, "DurationColumn", "column.duration");
        AddIssueDetailsHeaderToggleItem(contextMenu, "ProblemsColumn", "column.problems");
        AddIssueDetailsHeaderToggleItem(contextMenu, "AlbumArtistColumn", "column.album_artist");
        AddIssueDetailsHeaderToggleItem(contextMenu, "GenreColumn", "column.genre");
        AddIssueDetailsHeaderToggleItem(contextMenu, "YearColumn", "column.year");
        AddIssueDetailsHeaderToggleItem(contextMenu, "TrackNumberColumn", "column.track_number");
        AddIssueDetailsHeaderToggleItem(contextMenu, "DiscNumberColumn", "column.disc_number");
        AddIssueDetailsHeaderToggleItem(contextMenu, "BitrateColumn", "column.bitrate");
        AddIssueDetailsHeaderToggleItem(contextMenu, "FileSizeColumn", "column.file_size");
        AddIssueDetailsHeaderToggleItem(contextMenu, "LyricsColumn", "column.lyrics");
        AddIssueDetailsHeaderToggleItem(contextMenu, "CoverColumn", "column.cover");
        AddIssueDetailsHeaderToggleItem(contextMenu, "ModifiedColumn", "column.modified");
        AddIssueDetailsHeaderToggleItem(contextMenu, "FileNameColumn", "column.file_name");
        AddIssueDetailsHeaderToggleItem(contextMenu, "FolderColumn", "column.folder");
        AddIssueDetailsHeaderToggleItem(contextMenu, "StatusColumn", "column.status");
        AddIssueDetailsHeaderToggleItem(contextMenu, "DetailsColumn", "column.details");

        // Below the separator come two fixed actions, show all and reset, wired to their own
        // handlers.
        contextMenu.Items.Add(new System.Windows.Controls.Separator());

        var showAllItem = new System.Windows.Controls.MenuItem
        {
            Header = LanguageCatalog.Get("library.columns.show_all")
        };
        showAllItem.Click += IssueDetailsHeaderShowAllColumns_Click;
        contextMenu.Items.Add(showAllItem);

        var resetItem = new System.Windows.Controls.MenuItem
        {
            Header = LanguageCatalog.Get("library.columns.reset")
        };
        resetItem.Click += IssueDetailsHeaderResetColumns_Click;
        contextMenu.Items.Add(resetItem);
    }

    /// <summary>
    /// Copies the implicit ContextMenu, MenuItem and Separator styles found from the window into
    /// the menu so its generated items pick them up. The Contains checks matter because the menu is
    /// styled again on every opening, and adding a key that is already in a ResourceDictionary
    /// throws.
    /// </summary>
    private void ApplyIssueDetailsHeaderContextMenuStyle(System.Windows.Controls.ContextMenu contextMenu)
    {
        if (TryFindResource(typeof(System.Windows.Controls.ContextMenu)) is Style contextMenuStyle)
        {
            contextMenu.Style = contextMenuStyle;
        }

        if (TryFindResource(typeof(System.Windows.Controls.MenuItem)) is Style menuItemStyle &&
            !contextMenu.Resources.Contains(typeof(System.Windows.Controls.MenuItem)))
        {
            contextMenu.Resources.Add(typeof(System.Windows.Controls.MenuItem), menuItemStyle);
        }

        if (TryFindResource(typeof(System.Windows.Controls.Separator)) is Style separatorStyle &&
            !contextMenu.Resources.Contains(typeof(System.Windows.Controls.Separator)))
        {
            contextMenu.Resources.Add(typeof(System.Windows.Controls.Separator), separatorStyle);
        }
    }

    /// <summary>
    /// Adds a checkable item whose check state matches the column's visibility and whose Tag holds
    /// the column key for the click handler. A key that resolves to no column adds no item.
    /// </summary>
    private void AddIssueDetailsHeaderToggleItem(
        System.Windows.Controls.ContextMenu contextMenu,
        string columnKey,
        string labelKey)
    {
        var column = GetIssueDetailsColumnByKey(columnKey);
        if (column is null)
        {
            return;
        }

        var menuItem = new System.Windows.Controls.MenuItem
        {
            Header = LanguageCatalog.Get(labelKey),
            IsCheckable = true,
            IsChecked = column.Visibility == Visibility.Visible,
            Tag = columnKey
        };
        menuItem.Click += IssueDetailsHeaderToggleColumn_Click;
        contextMenu.Items.Add(menuItem);
    }

    /// <summary>
    /// IsCheckable has already flipped IsChecked when Click fires, so unchecked here means "hide".
    /// If only one counted column is visible, the check is put back and nothing changes. For
    /// example, with only the track column shown, unchecking it restores the check and the column
    /// stays.
    /// </summary>
    private void IssueDetailsHeaderToggleColumn_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.MenuItem menuItem || menuItem.Tag is not string columnKey)
        {
            return;
        }

        if (!menuItem.IsChecked && GetVisibleIssueDetailsColumnCount() <= 1)
        {
            menuItem.IsChecked = true;
            return;
        }

        var column = GetIssueDetailsColumnByKey(columnKey);
        if (column is null)
        {
            return;
        }

        // Every accepted toggle is saved right away, so the stored settings follow each change.
        column.Visibility = menuItem.IsChecked ? Visibility.Visible : Visibility.Collapsed;
        SaveIssueDetailsColumnVisibility();
    }

    /// <summary>
    /// Makes every column named in ToggleableLibraryColumnKeys visible, skipping keys that resolve
    /// to nothing, then saves once.
    /// </summary>
    private void IssueDetailsHeaderShowAllColumns_Click(object sender, RoutedEventArgs e)
    {
        foreach (var columnKey in ToggleableLibraryColumnKeys)
        {
            var column = GetIssueDetailsColumnByKey(columnKey);
            if (column is not null)
            {
                column.Visibility = Visibility.Visible;
            }
        }

        SaveIssueDetailsColumnVisibility();
    }

    private void IssueDetailsHeaderResetColumns_Click(object sender, RoutedEventArgs e)
    {
        ResetIssueDetailsColumnVisibility();
    }

    /// <summary>
    /// Resets to the default layout: track, artist, album, duration and problems become visible at
    /// display indexes 1 to 5, and the rest are collapsed. Index 0 is not assigned here. The
    /// collapsed columns keep their current display index, and the result is saved.
    /// </summary>
    private void ResetIssueDetailsColumnVisibility()
    {
        if (TrackColumn is not null)
        {
            TrackColumn.Visibility = Visibility.Visible;
            TrackColumn.DisplayIndex = 1;
        }

        if (ArtistColumn is not null)
        {
            ArtistColumn.Visibility = Visibility.Visible;
            ArtistColumn.DisplayIndex = 2;
        }

        if (AlbumColumn is not null)
        {
            AlbumColumn.Visibility = Visibility.Visible;
            AlbumColumn.DisplayIndex = 3;
        }

        if (DurationColumn is not null)
        {
            DurationColumn.Visibility = Visibility.Visible;
            DurationColumn.DisplayIndex = 4;
        }

        if (ProblemsColumn is not null)
        {
            ProblemsColumn.Visibility = Visibility.Visible;
            ProblemsColumn.DisplayIndex = 5;
        }

        if (AlbumArtistColumn is not null)
        {
            AlbumArtistColumn.Visibility = Visibility.Collapsed;
        }

        if (GenreColumn is not null)
        {
            GenreColumn.Visibility = Visibility.Collapsed;
        }

        if (YearColumn is not null)
        {
            YearColumn.Visibility = Visibility.Collapsed;
        }

        if (TrackNumberColumn is not null)
        {
            TrackNumberColumn.Visibility = Visibility.Collapsed;
        }

        if (DiscNumberColumn is not null)
        {
            DiscNumberColumn.Visibility = Visibility.Collapsed;
        }

        if (BitrateColumn is not null)
        {
            BitrateColumn.Visibility = Visibility.Collapsed;
        }

        if (FileSizeColumn is not null)
        {
            FileSizeColumn.Visibility = Visibility.Collapsed;
        }

        if (LyricsColumn is not null)
        {
            LyricsColumn.Visibility = Visibility.Collapsed;
        }

        if (CoverColumn is not null)
        {
            CoverColumn.Visibility = Visibility.Collapsed;
        }

        if (ModifiedColumn is not null)
        {
            ModifiedColumn.Visibility = Visibility.Collapsed;
        }

        if (FileNameColumn is not null)
        {
            FileNameColumn.Visibility = Visibility.Collapsed;
        }

        if (FolderColumn is not null)
        {
            FolderColumn.Visibility = Visibility.Collapsed;
        }

        if (StatusColumn is not null)
        {
            StatusColumn.Visibility = Visibility.Collapsed;
        }

        if (DetailsColumn is not null)
        {
            DetailsColumn.Visibility = Visibility.Collapsed;
        }

        SaveIssueDetailsColumnVisibility();
    }

    /// <summary>
    /// Reorders columns from the saved key list, starting at display index 1. Unknown keys and
    /// repeated keys are skipped. Each index is clamped to the last valid DisplayIndex, because an
    /// out-of-range value throws. For example, ["ArtistColumn", "Bogus", "ArtistColumn",
    /// "TrackColumn"] gives artist 1 and track 2, and the rest follow from 3.
    /// </summary>
    private void RestoreIssueDetailsColumnOrder(IReadOnlyList<string>? columnOrder)
    {
        if (IssueDetailsGrid is null || columnOrder is null || columnOrder.Count == 0)
        {
            return;
        }

        var nextDisplayIndex = 1;
        var restoredKeys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var columnKey in columnOrder)
        {
            var column = GetIssueDetailsColumnByKey(columnKey);
            if (column is null || !restoredKeys.Add(columnKey))
            {
                continue;
            }

            column.DisplayIndex = Math.Min(nextDisplayIndex, IssueDetailsGrid.Columns.Count - 1);
            nextDisplayIndex++;
        }

        // Toggleable columns that are absent from the saved list, such as ones the stored order
        // does not name, are placed after the restored ones in ToggleableLibraryColumnKeys order,
        // so every column receives a deliberate position.
        foreach (var columnKey in ToggleableLibraryColumnKeys)
        {
            if (!restoredKeys.Contains(columnKey))
            {
                var column = GetIssueDetailsColumnByKey(columnKey);
                if (column is null)
                {
                    continue;
                }

                column.DisplayIndex = Math.Min(nextDisplayIndex, IssueDetailsGrid.Columns.Count - 1);
                nextDisplayIndex++;
            }
        }
    }

    /// <summary>
    /// Counts only columns named in ToggleableLibraryColumnKeys. Columns outside that list do not
    /// count toward the minimum that the toggle handler enforces.
    /// </summary>
    private int GetVisibleIssueDetailsColumnCount()
    {
        return ToggleableLibraryColumnKeys
            .Select(GetIssueDetailsColumnByKey)
            .Count(column => column is not null && column.Visibility == Visibility.Visible);
    }

    /// <summary>
    /// Maps a key string to its grid column field. The keys must match the strings stored in menu
    /// Tags and in the saved settings exactly, with case. Unknown keys and columns that do not
    /// exist both return null, and every caller skips them.
    /// </summary>
    private System.Windows.Controls.DataGridColumn? GetIssueDetailsColumnByKey(string columnKey)
    {
        return columnKey switch
        {
            "TrackColumn" => TrackColumn,
            "ArtistColumn" => ArtistColumn,
            "AlbumColumn" => AlbumColumn,
            "DurationColumn" => DurationColumn,
            "ProblemsColumn" => ProblemsColumn,
            "AlbumArtistColumn" => AlbumArtistColumn,
            "GenreColumn" => GenreColumn,
            "YearColumn" => YearColumn,
            "TrackNumberColumn" => TrackNumberColumn,
            "DiscNumberColumn" => DiscNumberColumn,
            "BitrateColumn" => BitrateColumn,
            "FileSizeColumn" => FileSizeColumn,
            "LyricsColumn" => LyricsColumn,
            "CoverColumn" => CoverColumn,
            "ModifiedColumn" => ModifiedColumn,
            "FileNameColumn" => FileNameColumn,
            "FolderColumn" => FolderColumn,
            "StatusColumn" => StatusColumn,
            "DetailsColumn" => DetailsColumn,
            _ => null
        };
    }
}
