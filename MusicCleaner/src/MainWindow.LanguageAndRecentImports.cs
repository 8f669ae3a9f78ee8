/*
 * Handles the main window's language switching, import selection bookkeeping, recent-imports list,
 * shell launches, CSV export and the entry point for configurable quick repair. New imports flow
 * through AppendImportedSources, which merges paths into the shared selection fields and then
 * calls ApplySelectionUi. ApplySelectionUi rebuilds the summary, status and hint text from
 * HasSelection and BuildSelectedSourceSummaryText. Folders that are imported also pass through
 * RememberImport, which rebuilds the recent list from the store and refreshes the list box. Quick
 * repair builds plan rows and duplicate groups from the chosen records, then either stops, opens
 * duplicate review, runs automatically or asks through a dialog.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using MusicCleaner.Core.Models;
using MusicCleaner.Core.Services;
using MusicCleaner.Localization;
using Microsoft.Win32;

namespace MusicCleaner;

public partial class MainWindow : Window
{
    /// <summary>
    /// A selection counts as present when any of the three collections is non-empty, or when the
    /// auto-scan flag is set even if no files are held.
    /// </summary>
    private bool HasSelection() => _selectedFiles.Count > 0 || _selectedFolderSources.Count > 0 || _selectedDirectFileSources.Count > 0 || _selectionBuiltFromAutoScan;
    /// <summary>
    /// The culture is set first so that every later LanguageCatalog lookup in this method resolves
    /// in the newly chosen language; typography is applied before static text is rebuilt.
    /// </summary>
    private void ApplyLanguageSelection(string culture)
    {
        LanguageCatalog.SetCulture(culture, remember: true);
        UiTypographyCatalog.Apply(Application.Current.Resources, LanguageCatalog.CurrentCulture);
        ApplyLocalizedStaticText();
        // Sets the page heading again from the step's newly translated label.
        ShowStep(_activeStep);
        UpdateLicenseUi();
        UpdateScanUi();
        UpdateSelectedTrackPanel();

        // The language name is looked up after the switch, so the confirmation banner names the
        // language in that language.
        ShowStatusBanner(
            LanguageCatalog.Get("language.changed.title"),
            LanguageCatalog.Format("language.changed.detail", GetLanguageDisplayName(LanguageCatalog.CurrentCulture)),
            "#EAF1FD",
            "#B8CAE6");
    }
    private static string GetLanguageDisplayName(string culture)
    {
        // Any culture starting with "zh" in any case, such as "zh-CN" or "ZH-tw", gets the Chinese
        // label; every other culture gets the English label.
        return culture.StartsWith("zh", StringComparison.OrdinalIgnoreCase)
            ? LanguageCatalog.Get("menu.language.chinese")
            : LanguageCatalog.Get("menu.language.english");
    }
    private bool HasLibraryTrackSelection()
    {
        // Returns false rather than throwing when the grid field is null.
        return IssueDetailsGrid is not null && IssueDetailsGrid.SelectedItems.Count > 0;
    }
    /// <summary>
    /// Only payloads carrying a file drop get the active brush and a Copy effect; anything else
    /// shows the invalid hint and refuses the drop with None.
    /// </summary>
    private void UpdateDropZoneVisual(DragEventArgs e)
    {
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            DropZone.Background = _dropZoneActiveBrush;
            DropZoneHintText.Text = LanguageCatalog.Get("import.dropzone.release");
            e.Effects = DragDropEffects.Copy;
        }
        else
        {
            DropZone.Background = _dropZoneHoverBrush;
            DropZoneHintText.Text = LanguageCatalog.Get("import.dropzone.invalid");
            e.Effects = DragDropEffects.None;
        }

        // Marking the event handled stops it from routing further, so the effect set here is not
        // replaced by another handler on the route.
        e.Handled = true;
    }
    /// <summary>
    /// A directory is checked before a file, so a path that exists as a folder is always imported
    /// as a folder; a path that is neither is ignored without any message.
    /// </summary>
    private async void RecentImportsList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (RecentImportsList.SelectedItem is not string selectedPath)
        {
            return;
        }

        if (Directory.Exists(selectedPath))
        {
            // Any startup library restore is cancelled before either import begins, tagged with
            // the reason "recent_import".
            CancelStartupLibraryRestore("recent_import");
            await ImportFolderAsync(selectedPath);
            return;
        }

        if (File.Exists(selectedPath))
        {
            CancelStartupLibraryRestore("recent_import");
            // The single file is passed as both an imported file and a direct source with no
            // folders, and only the files returned as newly added are scanned.
            await RunScanForImportedFilesAsync(AppendImportedSources([], [selectedPath], [selectedPath]), "FileImport");
        }
    }
    /// <summary>
    /// Check order decides the wording: a restored last library wins over an auto-scan, and both
    /// need at least one file; with no files the empty text is shown, otherwise the folder,
    /// direct-source and file counts.
    /// </summary>
    private string BuildSelectedSourceSummaryText()
    {
        if (_selectionRestoredFromLastLibrary && _selectedFiles.Count > 0)
        {
            return LanguageCatalog.Format("selection.summary.last_library", _selectedFiles.Count);
        }

        if (_selectionBuiltFromAutoScan && _selectedFiles.Count > 0)
        {
            // The source summary is capped at three groups for display.
            var source = ImportPathUtilities.BuildSourceSummary(_selectedFiles, maxGroups: 3);
            return LanguageCatalog.Format("selection.summary.auto_scan_with_sources", _selectedFiles.Count, source.DisplayText);
        }

        if (_selectedFiles.Count == 0)
        {
            return LanguageCatalog.Get("selection.summary.empty");
        }

        return LanguageCatalog.Format("selection.summary.current", _selectedFolderSources.Count, _selectedDirectFileSources.Count, _selectedFiles.Count);
    }
    /// <summary>
    /// Each incoming list is cleaned of blank paths and deduplicated by normalized key, ignoring
    /// case, keeping the first spelling seen in each group.
    /// </summary>
    private List<string> AppendImportedSources(IEnumerable<string> folders, IEnumerable<string> files, IEnumerable<string> directFileSources)
    {
        var existingFileKeys = new HashSet<string>(
            _selectedFiles.Select(ImportPathUtilities.NormalizePathKey),
            StringComparer.OrdinalIgnoreCase);
        var incomingFolders = folders
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .GroupBy(ImportPathUtilities.NormalizePathKey, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToList();
        var incomingFiles = files
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .GroupBy(ImportPathUtilities.NormalizePathKey, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToList();
        var incomingDirectFileSources = directFileSources
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .GroupBy(ImportPathUtilities.NormalizePathKey, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToList();

        // HashSet.Add returns false for a key already present, so this filter drops files already
        // selected and records each new key as it goes; if an existing file and an incoming one
        // normalize to keys that differ only in case, the incoming one is dropped.
        var appendedFilesForCurrentPreview = incomingFiles
            .Where(path => existingFileKeys.Add(ImportPathUtilities.NormalizePathKey(path)))
            .ToList();

        // Folders are added to the folder sources without a check here against entries already
        // held, and each one is also recorded as a recent import; direct file sources are not
        // recorded.
        foreach (var folder in incomingFolders)
        {
            _selectedFolderSources.Add(folder);
            RememberImport(folder);
        }

        foreach (var directFile in incomingDirectFileSources)
        {
            _selectedDirectFileSources.Add(directFile);
        }

        // Appending clears the single selected path and both origin flags, so the summary switches
        // to the current-counts wording.
        _selectedPath = null;
        _selectionBuiltFromAutoScan = false;
        _selectionRestoredFromLastLibrary = false;
        // The file list is replaced with a new list holding the existing files first and the new
        // ones after them.
        _selectedFiles = _selectedFiles.Concat(appendedFilesForCurrentPreview).ToList();

        ApplySelectionUi(
            LanguageCatalog.Get("selection.banner.appended.title"),
            LanguageCatalog.Format("selection.banner.appended.detail", _selectedFolderSources.Count, _selectedDirectFileSources.Count, _selectedFiles.Count));

        // The returned list holds only files that were not selected before this call; callers scan
        // just these.
        return appendedFilesForCurrentPreview;
    }
    private void ApplyWindowControlAccessibilityText()
    {
        SetAccessibleButtonText(MainMenuButton, "window.control.menu");
        SetAccessibleButtonText(MinimizeButton, "window.control.minimize");
        SetAccessibleButtonText(CloseWindowButton, "window.control.close");
        UpdateWindowControlButtons();
    }
    /// <summary>
    /// The same localized text serves as the visible tooltip and the name reported to screen
    /// readers through UI Automation.
    /// </summary>
    private static void SetAccessibleButtonText(Button button, string languageKey)
    {
        var text = LanguageCatalog.Get(languageKey);
        button.ToolTip = text;
        AutomationProperties.SetName(button, text);
    }
    /// <summary>
    /// The summary, status pill and drop hint all depend on HasSelection, so the selection fields
    /// must be updated before this is called; the sidebar and action state are refreshed last.
    /// </summary>
    private void ApplySelectionUi(string bannerTitle, string bannerDetail)
    {
        SelectedSourceText.Text = BuildSelectedSourceSummaryText();
        StatusPillText.Text = HasSelection()
            ? LanguageCatalog.Format("selection.status.ready", _selectedFiles.Count)
            : LanguageCatalog.Get("general.ready");

        ShowStatusBanner(bannerTitle, bannerDetail, "#EAF1FD", "#B8CAE6");

        DropZoneHintText.Text = HasSelection()
            ? LanguageCatalog.Format("selection.hint.ready", _selectedFiles.Count)
            : LanguageCatalog.Get("import.dropzone.hint");

        UpdateSidebarLibrarySummary();
        RefreshActionState();
    }
    /// <summary>
    /// Resets every selection field and the stored last-library session, then clears the scan
    /// preview and repair display before recomputing metrics, repair availability and the call to
    /// action from the now empty state.
    /// </summary>
    private void ClearImportSelectionButton_Click(object sender, RoutedEventArgs e)
    {
        _selectedPath = null;
        _selectedFiles = [];
        _selectedFolderSources.Clear();
        _selectedDirectFileSources.Clear();
        _selectionBuiltFromAutoScan = false;
        _selectionRestoredFromLastLibrary = false;
        _lastLibrarySessionStore.Clear();
        ResetScanPreviewState(clearRepairDisplayState: true);
        RebuildScanMetrics();
        UpdateRepairAvailability();
        UpdateQuickRepairCallToAction();
        SelectedSourceText.Text = BuildSelectedSourceSummaryText();
        DropZoneHintText.Text = LanguageCatalog.Get("import.dropzone.hint");
        StatusPillText.Text = LanguageCatalog.Get("general.ready");
        ShowStatusBanner(
            LanguageCatalog.Get("selection.banner.cleared.title"),
            LanguageCatalog.Get("selection.banner.cleared.detail"),
            "#EAF1FD",
            "#B8CAE6");
        UpdateSidebarLibrarySummary();
        RefreshActionState();
    }
    /// <summary>
    /// Blank or whitespace paths are ignored; the store computes the new list from the current
    /// entries and the new path.
    /// </summary>
    private void RememberImport(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        // A copy is taken before Clear because the store needs the old entries and the shared list
        // is emptied on the next line.
        var existing = _recentImports.ToList();
        _recentImports.Clear();
        _recentImports.AddRange(_recentImportsStore.Remember(existing, path));
        RefreshRecentImportsView();
    }

    private void LoadRecentImports()
    {
        _recentImports.Clear();
        _recentImports.AddRange(_recentImportsStore.Load());
        RefreshRecentImportsView();
    }
    private void RefreshRecentImportsView()
    {
        // Setting ItemsSource to null and then to a fresh copy forces the list box to re-read its
        // items; the list collapses entirely when there are no recent imports.
        RecentImportsList.ItemsSource = null;
        RecentImportsList.ItemsSource = _recentImports.ToList();
        RecentImportsList.Visibility = _recentImports.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }
    /// <summary>
    /// Blank URLs are ignored; any exception from the launch service is caught and shown as a
    /// warning with its message instead of propagating.
    /// </summary>
    private void OpenExternalUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return;
        }

        try
        {
            _shellLaunchService.OpenExternalUrl(url);
        }
        catch (Exception ex)
        {
            AppMessageBox.Show(
                this,
                LanguageCatalog.Format("dialog.browser_open_failed.body", ex.Message),
                LanguageCatalog.Get("dialog.browser_open_failed.title"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }
    private void OpenFileLocation(string? filePath)
    {
        // A blank or missing file shows an informational message and no launch is attempted.
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            AppMessageBox.Show(
                this,
                LanguageCatalog.Get("dialog.file_location_missing.body"),
                LanguageCatalog.Get("dialog.file_location.title"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        try
        {
            _shellLaunchService.OpenFileLocation(filePath);
        }
        catch (Exception ex)
        {
            AppMessageBox.Show(
                this,
                LanguageCatalog.Format("dialog.file_location_open_failed.body", ex.Message),
                LanguageCatalog.Get("dialog.file_location_open_failed.title"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }
    private void ExportLastResultsButton_Click(object sender, RoutedEventArgs e)
    {
        // With no results from the last action the user is told so; cancelling the save dialog
        // returns without any message.
        if (_lastActionRows.Count == 0)
        {
            AppMessageBox.Show(
                this,
                LanguageCatalog.Get("dialog.export.none.body"),
                LanguageCatalog.Get("dialog.export.none.title"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // The suggested file name carries the local date and time to the second.
        var saveFileDialog = new SaveFileDialog
        {
            Title = LanguageCatalog.Get("dialog.export.save_title"),
            FileName = $"music-cleaner-results-{DateTime.Now:yyyyMMdd-HHmmss}.csv",
            Filter = LanguageCatalog.Get("dialog.export.filter"),
        };

        if (saveFileDialog.ShowDialog() != true)
        {
            return;
        }

        var builder = new StringBuilder();
        // The header row comes from the language catalog, so it follows the current UI language;
        // every field is quoted through Csv.
        builder.AppendLine(LanguageCatalog.Get("export.csv.header"));
        foreach (var row in _lastActionRows)
        {
            builder.AppendLine($"{Csv(row.FileName)},{Csv(row.Status)},{Csv(row.Summary)},{Csv(row.Details)}");
        }

        // Write errors here are shown to the user and the export stops.
        try
        {
            // Encoding.UTF8 writes a byte-order mark at the start of the file.
            File.WriteAllText(saveFileDialog.FileName, builder.ToString(), Encoding.UTF8);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            AppMessageBox.Show(
                this,
                ex.Message,
                LanguageCatalog.Get("dialog.export.save_title"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        AppMessageBox.Show(
            this,
            LanguageCatalog.Get("dialog.export.success.body"),
            LanguageCatalog.Get("dialog.export.success.title"),
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }
    private void OpenLogsButton_Click(object sender, RoutedEventArgs e)
    {
        OpenLogsFolder("results_sidebar");
    }
    /// <summary>
    /// The log directory is created first so the folder exists before it is logged and opened;
    /// source records which control asked for it.
    /// </summary>
    private void OpenLogsFolder(string source)
    {
        try
        {
            Directory.CreateDirectory(DiagnosticsLog.LogDirectoryPath);
            DiagnosticsLog.Info("logs_folder.opened", new
            {
                source,
                path = DiagnosticsLog.LogDirectoryPath,
            });
            _shellLaunchService.OpenFolder(DiagnosticsLog.LogDirectoryPath);
        }
        catch (Exception ex)
        {
            AppMessageBox.Show(
                this,
                LanguageCatalog.Format("dialog.logs_open_failed.body", ex.Message),
                LanguageCatalog.Get("dialog.logs_open_failed.title"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }
    /// <summary>
    /// Appends one CSV row per action row to the activity log, writing the header only when the
    /// file does not exist yet; all rows from one call share a single timestamp.
    /// </summary>
    private void AppendActivityLog(string actionName, IReadOnlyList<ActionRow> rows)
    {
        try
        {
            Directory.CreateDirectory(ActivityLogDirectory);
            var builder = new StringBuilder();
            if (!File.Exists(ActivityLogFilePath))
            {
                builder.AppendLine(LanguageCatalog.Get("activity.csv.header"));
            }

            var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            foreach (var row in rows)
            {
                builder.AppendLine($"{Csv(timestamp)},{Csv(actionName)},{Csv(row.FileName)},{Csv(row.Status)},{Csv(row.Summary)},{Csv(row.Details)}");
            }

            // Any exception from directory creation or the write is caught and discarded, so a
            // logging failure never reaches the caller.
            File.AppendAllText(ActivityLogFilePath, builder.ToString(), Encoding.UTF8);
        }
        catch
        {
        }
    }
    /// <summary>
    /// Wraps the value in double quotes and doubles any quote inside it, so say "hi" becomes "say
    /// ""hi""", keeping commas and quotes inside one field.
    /// </summary>
    private static string Csv(string value) => $"\"{value.Replace("\"", "\"\"")}\"";
    /// <summary>
    /// Chooses how a quick repair runs: stop with a message, go straight to duplicate review, run a
    /// single action automatically, or ask the user through a dialog.
    /// </summary>
    private async Task RunConfigurableQuickRepairAsync(
        IReadOnlyList<MusicFileRecord>? targetRecords = null,
        string? scopeLabel = null,
        bool allowSelectionAutoConfirm = false)
    {
        var operationId = DiagnosticsLog.CreateOperationId();
        scopeLabel ??= LanguageCatalog.Get("quick_repair.scope.library");
        // Explicit target records take precedence over the files of the last scan; with neither,
        // or with an empty set, the user is told a scan is needed.
        var sourceRecords = targetRecords ?? _scanResult?.Files;
        if (sourceRecords is null || sourceRecords.Count == 0)
        {
            AppMessageBox.Show(
                this,
                LanguageCatalog.Get("dialog.scan_required.body"),
                LanguageCatalog.Get("dialog.scan_required.title"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        var planRows = BuildQuickRepairPlanRows(sourceRecords);
        var duplicateGroups = GetDuplicateReviewGroups(sourceRecords);
        DiagnosticsLog.Info("configurable_quick_repair.requested", new
        {
            scopeLabel,
            recordCount = sourceRecords.Count,
            duplicateGroupCount = duplicateGroups.Count,
            planRows = planRows.Select(row => new
            {
                action = row.ActionType.ToString(),
                count = row.Count,
                selected = row.IsSelected,
            }).ToArray(),
            sampleFiles = DiagnosticsLog.SummarizePaths(sourceRecords.Select(record => record.FilePath)),
        }, operationId: operationId);

        if (planRows.Count == 0 && duplicateGroups.Count == 0)
        {
            DiagnosticsLog.Warning("configurable_quick_repair.no_plan", new
            {
                scopeLabel,
                recordCount = sourceRecords.Count,
            }, operationId: operationId);
            AppMessageBox.Show(
                this,
                LanguageCatalog.Get("dialog.quick_repair.no_common_issues.body"),
                LanguageCatalog.Get("dialog.nothing_to_fix.title"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // With duplicates but no plan rows the dialog is skipped and duplicate review opens
        // directly.
        if (planRows.Count == 0 && duplicateGroups.Count > 0)
        {
            await RunDuplicateReviewAsync(duplicateGroups);
            return;
        }

        // Auto-confirm needs the caller's permission, explicit target records, no duplicate groups
        // and exactly one plan row, so autoActions holds that row's single action.
        if (allowSelectionAutoConfirm &&
            targetRecords is not null &&
            duplicateGroups.Count == 0 &&
            planRows.Count == 1)
        {
            var autoActions = planRows.Select(row => row.ActionType).Distinct().ToArray();
            DiagnosticsLog.Info("configurable_quick_repair.auto_confirmed", new
            {
                scopeLabel,
                selectedActions = autoActions.Select(action => action.ToString()).ToArray(),
            }, operationId: operationId);
            await RunQuickRepairAsync(
                sourceRecords,
                scopeLabel,
                autoActions,
                true,
                "quick-repair-selection-auto");
            return;
        }

        // Title and summary use the library wording when no target records were given and the
        // selection wording otherwise.
        var dialog = new QuickRepairDialog(
            targetRecords is null
                ? LanguageCatalog.Get("quick_repair.dialog.title.library")
                : LanguageCatalog.Get("quick_repair.dialog.title.selection"),
            targetRecords is null
                ? LanguageCatalog.Get("quick_repair.dialog.summary.library")
                : LanguageCatalog.Get("quick_repair.dialog.summary.selection"),
            planRows,
            duplicateGroups.Count)
        {
            Owner = this,
        };

        // When the dialog is not confirmed, duplicate review still runs if the dialog asked for
        // it, and the cancellation is logged with whatever actions the dialog held.
        if (dialog.ShowDialog() != true)
        {
            if (dialog.OpenDuplicateReviewRequested)
            {
                await RunDuplicateReviewAsync(duplicateGroups);
            }

            DiagnosticsLog.Info("configurable_quick_repair.cancelled", new
            {
                scopeLabel,
                selectedActions = dialog.SelectedActions.Select(action => action.ToString()).ToArray(),
            }, operationId: operationId);
            return;
        }

        DiagnosticsLog.Info("configurable_quick_repair.confirmed", new
        {
            scopeLabel,
            selectedActions = dialog.SelectedActions.Select(action => action.ToString()).ToArray(),
        }, operationId: operationId);

        // The fourth argument is true only for a selection scope, and the tag tells library and
        // selection runs apart in the repair.
        await RunQuickRepairAsync(
            sourceRecords,
            scopeLabel,
            dialog.SelectedActions,
            targetRecords is not null,
            targetRecords is null ? "quick-repair-library-configurable" : "quick-repair-selection-configurable");
    }
}
