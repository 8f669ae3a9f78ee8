using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using MusicCleaner.Core.Models;
using MusicCleaner.Core.Parsing;
using MusicCleaner.Core.Workflow;
using MusicCleaner.Infrastructure.Tags;
using MusicCleaner.Localization;

namespace MusicCleaner;

public partial class MainWindow : Window
{
    /// <summary>
    /// A switch for local preview builds that skip the trial. It stays false, so every licence and
    /// trial check is in force; nothing sets it.
    /// </summary>
    private const bool LocalPreviewBuildBypassesTrial = false;

    /// <summary>
    /// The shared empty action set returned for tracks with no recorded repair state.
    /// </summary>
    private static readonly IReadOnlySet<RepairActionType> EmptyRepairActionSet = new HashSet<RepairActionType>();

    /// <summary>
    /// One placeholder image shared by every row until its own cover has loaded.
    /// </summary>
    private static readonly ImageSource SharedPlaceholderCover = BuildPlaceholderCover();

    /// <summary>
    /// The column keys the header menu can show or hide, in the menu's order. The unnamed row-number
    /// column is not among them and always stays visible.
    /// </summary>
    private static readonly IReadOnlyList<string> ToggleableLibraryColumnKeys =
    [
        "TrackColumn", "ArtistColumn", "AlbumColumn", "DurationColumn", "ProblemsColumn",
        "AlbumArtistColumn", "GenreColumn", "YearColumn", "TrackNumberColumn", "DiscNumberColumn",
        "BitrateColumn", "FileSizeColumn", "LyricsColumn", "CoverColumn", "ModifiedColumn",
        "FileNameColumn", "FolderColumn", "StatusColumn", "DetailsColumn"
    ];

    private static string DisplayVersion => AppVersion.DisplayVersion;

    /// <summary>
    /// Recently imported folders and files, one path a line, beside the other stores under
    /// LocalApplicationData.
    /// </summary>
    private static string RecentImportsFilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "MusicCleaner",
        "recent-imports.txt");

    /// <summary>
    /// The activity CSV sits in the log folder, so "open logs" shows it next to the diagnostics.
    /// </summary>
    private static string ActivityLogDirectory => DiagnosticsLog.LogDirectoryPath;

    private static string ActivityLogFilePath => Path.Combine(ActivityLogDirectory, "activity.csv");

    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        UpdateResponsiveLayout();
        try
        {
            _licenseSnapshot = await _licenseService.AwaitBackgroundRefreshAsync();
        }
        catch (Exception ex)
        {
            // The snapshot stays the unlicensed default, so a failed refresh grants nothing.
            DiagnosticsLog.Error("license.startup_refresh_failed", ex);
        }

        UpdateLicenseUi();
        await RestoreLastLibrarySessionAfterStartupAsync();
    }

    private void MainWindow_Closing(object? sender, CancelEventArgs e)
    {
        // Each running operation owns its own source; closing stops all of them.
        CancelStartupLibraryRestore("window_closing");
        _scanCancellation?.Cancel();
        _repairCancellation?.Cancel();
    }

    private void MainWindow_Closed(object? sender, EventArgs e)
    {
        _scanUiTimer.Stop();
        _cleanupUiTimer.Stop();
        _statusBannerTimer.Stop();
        _libraryQueueSummaryAutoCollapseTimer.Stop();
        _librarySearchDebounceTimer.Stop();
        _audioPreviewTimer.Stop();
        _repairStatusPulseTimer.Stop();
        StopSelectedTrackPreview(resetUi: false, clearSource: true);
    }

    /// <summary>
    /// No icon file ships with the app, so a blank 32 x 32 image stands in as the placeholder.
    /// </summary>
    private void SetWindowIcon()
    {
        const int size = 32;
        Icon = BitmapSource.Create(size, size, 96, 96, PixelFormats.Bgra32, null, new byte[size * size * 4], size * 4);
    }

    /// <summary>
    /// Starts at the preferred size where the work area allows it, never below the minimum, and
    /// centred in the work area.
    /// </summary>
    private void ApplyAdaptiveStartupBounds()
    {
        var workArea = SystemParameters.WorkArea;
        Width = Math.Max(MinimumStartupWidth, Math.Min(PreferredStartupWidth, workArea.Width - StartupWorkAreaHorizontalPadding));
        Height = Math.Max(MinimumStartupHeight, Math.Min(PreferredStartupHeight, workArea.Height - StartupWorkAreaVerticalPadding));
        WindowStartupLocation = WindowStartupLocation.Manual;
        Left = workArea.Left + Math.Max(0, (workArea.Width - Width) / 2);
        Top = workArea.Top + Math.Max(0, (workArea.Height - Height) / 2);
    }

    private void UpdateWindowControlButtons()
    {
        var isMaximized = WindowState == WindowState.Maximized;
        MaximizeIcon.Visibility = isMaximized ? Visibility.Collapsed : Visibility.Visible;
        RestoreIcon.Visibility = isMaximized ? Visibility.Visible : Visibility.Collapsed;
        SetAccessibleButtonText(MaxRestoreButton, isMaximized ? "window.control.restore" : "window.control.maximize");
    }

    /// <summary>
    /// The click that closes the main menu must not also press the import button under it.
    /// </summary>
    private bool ShouldIgnoreImportClickAfterMainMenuDismissal()
    {
        return DateTime.UtcNow < _ignoreImportClicksUntilUtc;
    }

    /// <summary>
    /// Loads what the settings window saved and fills the preset lists it offers.
    /// </summary>
    private void InitializeRenameTemplate()
    {
        _renameTemplate = _scanWorkflowSettingsStore.LoadRenameTemplate() ?? _renameTemplate;
        _folderOrganizationSettings = _scanWorkflowSettingsStore.LoadFolderOrganizationSettings() ?? _folderOrganizationSettings;
        _importCheckSettings = _scanWorkflowSettingsStore.LoadImportCheckSettings() ?? _importCheckSettings;
        _coverArtWriteMode = _scanWorkflowSettingsStore.LoadCoverArtWriteMode() ?? TagWriteCompatibility.CurrentCoverArtWriteMode;
        TagWriteCompatibility.CurrentCoverArtWriteMode = _coverArtWriteMode;
        if (_scanWorkflowSettingsStore.LoadTrackNumberWidth() is { } trackNumberWidth)
        {
            FileNameHeuristics.CurrentTrackNumberWidth = trackNumberWidth;
        }

        // A preset is named by its own template, which reads the same in every language.
        _renameTemplatePresets.Clear();
        foreach (var template in new[] { FileNameHeuristics.DefaultFileNameTemplate, "{track} - {title}", "{track} {artist} - {title}", "{title}" })
        {
            _renameTemplatePresets.Add(new RenameTemplatePreset(template, template));
        }

        _folderTemplatePresets.Clear();
        foreach (var template in new[] { FileNameHeuristics.DefaultFolderTemplate, @"{albumartist}\{album}", @"{artist}\[{year} - ]{album}" })
        {
            _folderTemplatePresets.Add(new FolderTemplatePreset(template, template));
        }

        UpdateRenameTemplateSummary();
    }

    private void LibraryQueueSummaryAutoCollapseTimer_Tick(object? sender, EventArgs e)
    {
        _libraryQueueSummaryAutoCollapseTimer.Stop();
        // A card the user opened again stays open.
        if (_scanResult is null || _libraryQueueSummaryManuallyExpanded)
        {
            return;
        }

        _libraryQueueSummaryAutoCollapsed = true;
        RefreshLibraryQueueCollapsedCopy();
        UpdateLibraryQueueSummaryChrome();
    }

    private void LibrarySearchDebounceTimer_Tick(object? sender, EventArgs e)
    {
        _librarySearchDebounceTimer.Stop();
        RefreshCurrentLibraryView();
    }

    /// <summary>
    /// (Re)starts the countdown after which a freshly shown queue summary folds itself away,
    /// unless the user already dismissed or reopened it.
    /// </summary>
    private void StartLibraryQueueSummaryAutoCollapse()
    {
        _libraryQueueSummaryAutoCollapseTimer.Stop();
        if (_scanResult is null || _libraryQueueSummaryDismissed || _libraryQueueSummaryManuallyExpanded)
        {
            return;
        }

        _libraryQueueSummaryAutoCollapseTimer.Start();
    }

    /// <summary>
    /// Starts or ends a busy session. The busy text goes to the status pill and the overlay; the
    /// full-window overlay with its progress bar shows only when showProgressPanel is set; the
    /// import and scan buttons stay usable when enableScanButton is set; the cancel buttons work
    /// only when showCancelButton is set. Each new session brings a dismissed overlay back.
    /// </summary>
    private void SetBusyState(
        bool isBusy,
        string? busyText = null,
        bool enableScanButton = false,
        bool showProgressPanel = false,
        bool showCancelButton = false)
    {
        if (isBusy)
        {
            _busyOverlayDismissed = false;
        }

        _busyOverlayCanCancel = isBusy && showCancelButton;
        if (isBusy && !string.IsNullOrWhiteSpace(busyText))
        {
            UpdateBusyStatusText(busyText);
        }

        var showOverlay = isBusy && showProgressPanel && !_busyOverlayDismissed;
        if (showOverlay)
        {
            BusyOverlayTitleText.Text = LanguageCatalog.Get("busy.overlay.title");
            BusyOverlayMetaText.Text = LanguageCatalog.Get("busy.overlay.meta.wait");
            BusyOverlayProgressBar.IsIndeterminate = true;
            BusyOverlayProgressBar.Value = 0;
        }

        BusyOverlay.Visibility = showOverlay ? Visibility.Visible : Visibility.Collapsed;
        BusyOverlayCancelButton.Visibility = _busyOverlayCanCancel ? Visibility.Visible : Visibility.Collapsed;
        BusyOverlayCancelButton.IsEnabled = _busyOverlayCanCancel;
        BusyOverlayBackgroundButton.IsEnabled = showOverlay;
        InlineCancelScanButton.IsEnabled = _busyOverlayCanCancel;

        ApplyBusyInteractivity(!isBusy);
        if (isBusy && enableScanButton)
        {
            ImportStepPanel.IsEnabled = true;
            LibraryActionPanel.IsEnabled = true;
        }

        if (!isBusy)
        {
            RefreshActionState();
        }
    }

    /// <summary>
    /// Locks or unlocks the parts of the window that start work. The progress panels and their
    /// cancel buttons are outside these parts and stay usable.
    /// </summary>
    private void ApplyBusyInteractivity(bool allowInteraction)
    {
        _busyAllowsInteraction = allowInteraction;
        foreach (var element in new UIElement[]
                 {
                     ImportStepPanel, LibraryActionPanel, LibraryQueueSummaryCard, LibraryWorkspaceCard,
                     FixStepPanel, ResultsStepPanel, ScanStepButton, FixStepButton, ResultsStepButton, MainMenuButton
                 })
        {
            element.IsEnabled = allowInteraction;
        }
    }

    private void UpdateBusyStatusText(string text)
    {
        StatusPillText.Text = text;
        BusyOverlayDetailText.Text = text;
    }

    private void UpdateBusyOverlayProgress(string title, string detail, int processed, int total, string? currentFile = null)
    {
        BusyOverlayTitleText.Text = title;
        BusyOverlayDetailText.Text = detail;
        BusyOverlayProgressBar.IsIndeterminate = total <= 0;
        BusyOverlayProgressBar.Value = total > 0 ? Math.Clamp(processed * 100d / total, 0d, 100d) : 0d;
        var meta = total > 0
            ? LanguageCatalog.Format("scan.progress.tracks_progress", new object[] { processed, total })
            : LanguageCatalog.Get("busy.overlay.meta.wait");
        BusyOverlayMetaText.Text = string.IsNullOrWhiteSpace(currentFile)
            ? meta
            : meta + Environment.NewLine + currentFile;
    }

    private void UpdateBusyOverlayTrackSequenceProgress(string busyDetail, BatchFileEditProgress info)
    {
        UpdateBusyOverlayProgress(
            LanguageCatalog.Get("busy.overlay.title"),
            busyDetail,
            info.ProcessedCount,
            info.TotalCount,
            info.ActiveItems.Count > 0 ? Path.GetFileName(info.ActiveItems[0]) : null);
    }

    /// <summary>
    /// Shows a banner in the given colours. With an action it offers a button that runs the action
    /// or opens the target folder, and stays until used or replaced; without one it hides itself
    /// when the banner timer ticks.
    /// </summary>
    private void ShowStatusBanner(
        string title,
        string detail,
        string backgroundHex,
        string borderHex,
        string? actionText = null,
        string? actionTargetPath = null,
        Func<Task>? actionAsync = null)
    {
        _statusBannerTimer.Stop();
        StatusBannerTitleText.Text = title;
        StatusBannerDetailText.Text = detail;
        StatusBanner.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(backgroundHex));
        StatusBanner.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(borderHex));
        _statusBannerActionFolder = actionTargetPath;
        _statusBannerActionAsync = actionAsync;
        var hasAction = !string.IsNullOrWhiteSpace(actionText)
                        && (!string.IsNullOrWhiteSpace(actionTargetPath) || actionAsync is not null);
        StatusBannerActionButton.Content = actionText;
        StatusBannerActionButton.Visibility = hasAction ? Visibility.Visible : Visibility.Collapsed;
        StatusBanner.Visibility = Visibility.Visible;
        if (!hasAction)
        {
            _statusBannerTimer.Start();
        }
    }

    private async void StatusBannerActionButton_Click(object sender, RoutedEventArgs e)
    {
        var folder = _statusBannerActionFolder;
        var actionAsync = _statusBannerActionAsync;
        _statusBannerActionAsync = null;
        HideStatusBanner();
        if (actionAsync is not null)
        {
            await actionAsync();
            return;
        }

        if (string.IsNullOrWhiteSpace(folder))
        {
            return;
        }

        try
        {
            _shellLaunchService.OpenFolder(folder);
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

    /// <summary>
    /// Switches the content area to a step: Scan is the library (and import), Fix the quick-repair
    /// cards, Results the history of the last action.
    /// </summary>
    private void ShowStep(AppStep step)
    {
        _activeStep = step;
        foreach (var (button, label, buttonStep) in new[]
                 {
                     (ScanStepButton, SidebarLibraryStepText, AppStep.Scan),
                     (FixStepButton, SidebarQuickRepairStepText, AppStep.Fix),
                     (ResultsStepButton, SidebarHistoryStepText, AppStep.Results)
                 })
        {
            var isActive = buttonStep == step;
            button.Background = isActive ? _activeStepBrush : _inactiveStepBrush;
            if (isActive)
            {
                label.Foreground = Brushes.White;
                PageTitleText.Text = label.Text;
            }
            else
            {
                label.ClearValue(TextBlock.ForegroundProperty);
            }
        }

        RefreshActionState();
    }

    /// <summary>
    /// Rearranges the window for its current width: import options and manual import buttons
    /// stack, the sidebar narrows, the selected-track panel moves under the track list and the
    /// library toolbar gives way to the compact tools below their thresholds; the library
    /// workspace takes the height the window leaves.
    /// </summary>
    private void UpdateResponsiveLayout()
    {
        var width = ActualWidth > 0 ? ActualWidth : Width;
        var height = ActualHeight > 0 ? ActualHeight : Height;

        var stackImportOptions = width < StackedImportLayoutThreshold;
        ImportOptionsColumnRight.Width = stackImportOptions ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
        ImportOptionsRowBottom.Height = stackImportOptions ? GridLength.Auto : new GridLength(0);
        Grid.SetColumn(ManualImportCard, stackImportOptions ? 0 : 1);
        Grid.SetRow(ManualImportCard, stackImportOptions ? 1 : 0);

        var stackImportButtons = width < VerticalImportButtonsThreshold;
        ManualImportButtonsColumnRight.Width = stackImportButtons ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
        ManualImportButtonsRowBottom.Height = stackImportButtons ? GridLength.Auto : new GridLength(0);
        Grid.SetColumn(ImportSelectedFilesButton, stackImportButtons ? 0 : 1);
        Grid.SetRow(ImportSelectedFilesButton, stackImportButtons ? 1 : 0);

        SidebarColumn.Width = new GridLength(width < CompactSidebarThreshold ? 200 : 248);

        var stackLibrary = width < StackedLibraryLayoutThreshold;
        var showDetails = LibrarySelectedTrackPanel.Visibility == Visibility.Visible;
        LibraryWorkspaceColumnGap.Width = new GridLength(!stackLibrary && showDetails ? 16 : 0);
        LibraryWorkspaceColumnRight.Width = !stackLibrary && showDetails ? new GridLength(320) : new GridLength(0);
        LibraryWorkspaceRowDetails.Height = stackLibrary && showDetails ? GridLength.Auto : new GridLength(0);
        Grid.SetColumn(LibrarySelectedTrackPanel, stackLibrary ? 0 : 2);
        Grid.SetRow(LibrarySelectedTrackPanel, stackLibrary ? 2 : 0);
        Grid.SetRowSpan(LibrarySelectedTrackPanel, stackLibrary ? 1 : 2);

        var compactActions = width < StackedLibraryActionsThreshold;
        LibraryActionButtonsPanel.Visibility = compactActions ? Visibility.Collapsed : Visibility.Visible;
        LibraryCompactToolsPanel.Visibility = compactActions ? Visibility.Visible : Visibility.Collapsed;
        LibraryActionColumnRight.Width = compactActions ? new GridLength(0) : GridLength.Auto;
        LibraryActionRowBottom.Height = compactActions ? GridLength.Auto : new GridLength(0);
        Grid.SetColumn(LibraryActionButtonsShell, compactActions ? 0 : 1);
        Grid.SetRow(LibraryActionButtonsShell, compactActions ? 1 : 0);

        LibraryWorkspaceCard.MinHeight = Math.Max(
            LibraryWorkspaceMinHeight,
            height - LibraryWorkspaceWindowOffset - LibraryWorkspaceBottomPadding);
    }

    /// <summary>
    /// Runs the layout pass once after the current render; requests made before it runs fold into
    /// that one pass.
    /// </summary>
    private void RefreshResponsiveLayoutAfterCurrentRender()
    {
        if (_responsiveLayoutRefreshQueued)
        {
            return;
        }

        _responsiveLayoutRefreshQueued = true;
        Dispatcher.BeginInvoke(() =>
        {
            _responsiveLayoutRefreshQueued = false;
            UpdateResponsiveLayout();
        }, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Gets the library view ready for a new or refreshed scan and returns the section title to
    /// show. Without preserveLibraryView the queue card and the issue filter start over.
    /// </summary>
    private (string Title, bool ShowTitle) PrepareScanUiForLibraryView(bool preserveLibraryView)
    {
        // The filter labels are set by ApplyLocalizedStaticText, at start and on a language change.
        if (!preserveLibraryView)
        {
            _libraryQueueSummaryDismissed = false;
            _libraryQueueSummaryManuallyExpanded = false;
            _libraryQueueSummaryAutoCollapsed = false;
            _activeIssueFilter = null;
        }

        if (_scanResult is not null)
        {
            UpdateRepairAvailability();
            UpdateSidebarLibrarySummary();
            UpdateQuickRepairCallToAction();
            StartLibraryQueueSummaryAutoCollapse();
        }

        UpdateIssueFilterButtons();
        return _activeIssueFilter is { } filter
            ? (LibraryPresentationFormatter.GetCategoryTitle(filter), true)
            : (LanguageCatalog.Get("library.section.tracks"), false);
    }

    /// <summary>
    /// Tells apart an empty library (nothing imported yet) from a view that the filter or the
    /// search left empty.
    /// </summary>
    private void ConfigureLibraryEmptyState()
    {
        var hasTracks = _scanResult is { Files.Count: > 0 };
        LibraryEmptyStateIconText.Text = hasTracks ? "⌕" : "♪";
        LibraryEmptyStateTitleText.Text = hasTracks
            ? LanguageCatalog.Get("library.empty.no_matches.title")
            : LanguageCatalog.Get("import.dropzone.title");
        LibraryEmptyStateDetailText.Text = !hasTracks
            ? LanguageCatalog.Get("library.empty.detail.none")
            : string.IsNullOrWhiteSpace(_librarySearchText)
                ? LanguageCatalog.Get("library.empty.no_matches.filter")
                : LanguageCatalog.Format("library.empty.no_matches.search", _librarySearchText);
        LibraryEmptyStateDropHintText.Visibility = hasTracks ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Shows the full queue card, or in its place the collapsed button: the large one after the
    /// card folded itself away, the inline one after the user dismissed it. Reopening wins over
    /// both.
    /// </summary>
    private void UpdateLibraryQueueSummaryChrome()
    {
        var hasLibrary = _scanResult is not null;
        var dismissed = hasLibrary && _libraryQueueSummaryDismissed && !_libraryQueueSummaryManuallyExpanded;
        var autoCollapsed = hasLibrary && !dismissed && _libraryQueueSummaryAutoCollapsed && !_libraryQueueSummaryManuallyExpanded;
        LibraryQueueSummaryCard.Visibility = hasLibrary && !dismissed && !autoCollapsed ? Visibility.Visible : Visibility.Collapsed;
        LibraryQueueCollapsedButton.Visibility = autoCollapsed ? Visibility.Visible : Visibility.Collapsed;
        LibraryInlineQueueCollapsedButton.Visibility = dismissed ? Visibility.Visible : Visibility.Collapsed;
        RefreshLibraryQueueCollapsedCopy();
    }

    /// <summary>
    /// Applies the current filter and search to the rows again, without rescanning.
    /// </summary>
    private void RefreshCurrentLibraryView()
    {
        if (_scanResult is null)
        {
            return;
        }

        var (title, showTitle) = _activeIssueFilter is { } filter
            ? (LibraryPresentationFormatter.GetCategoryTitle(filter), true)
            : (LanguageCatalog.Get("library.section.tracks"), false);
        ApplyLibraryView(title, showTitle);
    }

    /// <summary>
    /// Brings counts, view and panels up to date after records left the scan result (duplicate
    /// deletion, removal, Recycle Bin).
    /// </summary>
    private void RefreshLibraryAfterDuplicateCleanup()
    {
        RebuildScanMetrics();
        RefreshCurrentLibraryView();
        UpdateRepairAvailability();
        UpdateSidebarLibrarySummary();
        UpdateQuickRepairCallToAction();
        RefreshActionState();
        UpdateSelectedTrackPanel();
    }

    private static T? FindAncestor<T>(DependencyObject? start) where T : DependencyObject
    {
        var current = start;
        while (current is not null)
        {
            if (current is T match)
            {
                return match;
            }

            // Text runs and other content elements are not in the visual tree; their logical
            // parent leads back into it.
            current = current is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(current)
                : LogicalTreeHelper.GetParent(current);
        }

        return null;
    }

    private static T? FindDescendant<T>(DependencyObject root) where T : DependencyObject
    {
        return FindDescendants<T>(root).FirstOrDefault();
    }

    /// <summary>
    /// Walks the visual tree below root breadth-first, so nearer matches come first.
    /// </summary>
    private static IEnumerable<T> FindDescendants<T>(DependencyObject root) where T : DependencyObject
    {
        var pending = new Queue<DependencyObject>();
        pending.Enqueue(root);
        while (pending.Count > 0)
        {
            var current = pending.Dequeue();
            for (var index = 0; index < VisualTreeHelper.GetChildrenCount(current); index++)
            {
                var child = VisualTreeHelper.GetChild(current, index);
                if (child is T match)
                {
                    yield return match;
                }

                pending.Enqueue(child);
            }
        }
    }

    /// <summary>
    /// Scrolls by a mouse-wheel delta, one system wheel step of lines per notch, vertically or
    /// horizontally. Returns false when the viewer is already at that end.
    /// </summary>
    private static bool TryScrollViewer(ScrollViewer viewer, int delta, bool vertical)
    {
        var canMove = vertical
            ? delta > 0 ? viewer.VerticalOffset > 0 : viewer.VerticalOffset < viewer.ScrollableHeight
            : delta > 0 ? viewer.HorizontalOffset > 0 : viewer.HorizontalOffset < viewer.ScrollableWidth;
        if (delta == 0 || !canMove)
        {
            return false;
        }

        var lines = Math.Max(1, SystemParameters.WheelScrollLines * Math.Abs(delta) / Mouse.MouseWheelDeltaForOneLine);
        for (var line = 0; line < lines; line++)
        {
            switch (vertical, delta > 0)
            {
                case (true, true):
                    viewer.LineUp();
                    break;
                case (true, false):
                    viewer.LineDown();
                    break;
                case (false, true):
                    viewer.LineLeft();
                    break;
                default:
                    viewer.LineRight();
                    break;
            }
        }

        return true;
    }

    /// <summary>
    /// An online action (song info, lyrics, cover) that already succeeded on this file today is not
    /// offered again until tomorrow; the store keeps each file's repair history.
    /// </summary>
    private bool HasManualOnlineCooldown(string filePath, RepairActionType action)
    {
        return HasOnlineCooldownToday(filePath, action);
    }

    private bool HasOnlineCooldownToday(string filePath, RepairActionType action)
    {
        return IsOnlineCooldownAction(action) && _localLibraryStore.HasSuccessfulRepairToday(filePath, action);
    }

    private IEnumerable<MusicFileRecord> ExcludeOnlineCooldownRecords(RepairActionType action, List<MusicFileRecord> records)
    {
        return IsOnlineCooldownAction(action)
            ? records.Where(record => !HasOnlineCooldownToday(record.FilePath, action))
            : records;
    }

    /// <summary>
    /// An action is held for manual review when the file's display state asks for review and
    /// lists the action (RememberRepairDisplayStates stores the unresolved actions there).
    /// </summary>
    private bool HasManualReviewRepairAction(string filePath, RepairActionType action)
    {
        return HasManualReviewState(filePath)
               && _repairDisplayStates[filePath].CompletedActions.Contains(action);
    }

    private bool HasCompletedRepairAction(string filePath, RepairActionType action)
    {
        return GetCompletedRepairActions(filePath).Contains(action);
    }

    /// <summary>
    /// The track's other fixes wait for song info, and the song-info repair already ran and needs
    /// the user: nothing can move on automatically.
    /// </summary>
    private bool HasBlockedSongInfoNextStepState(
        MusicFileRecord record,
        string filePath,
        IReadOnlyList<SelectedTrackIssueActionItem> actions)
    {
        return GetBlockedTrackRepairActionCount(record, filePath) > 0
               && !actions.Any(item => item.IsEnabled && item.ActionType is RepairActionType.FixId3Info or RepairActionType.RefreshSongInfo)
               && (HasManualReviewRepairAction(filePath, RepairActionType.FixId3Info)
                   || HasManualReviewRepairAction(filePath, RepairActionType.RefreshSongInfo));
    }

    private string BuildBlockedSongInfoNextStepMessage(string filePath, int blockedActionCount)
    {
        var reason = _repairDisplayStates.TryGetValue(filePath, out var state) && !string.IsNullOrWhiteSpace(state.IssueMessage)
            ? state.IssueMessage
            : LanguageCatalog.Get("selected.panel.unresolved.detail.id3");
        return string.Join(
            Environment.NewLine + Environment.NewLine,
            reason,
            LanguageCatalog.Get("selected.issue_action.blocked.song_info_first"),
            LanguageCatalog.Format("selected.panel.manual_review.detail", blockedActionCount));
    }

    /// <summary>
    /// Offers the purchase page or the licence key entry once the trial is used up; after an
    /// activation attempt the licence state is read again.
    /// </summary>
    private async Task ShowTrialExpiredDialogAndHandleAsync()
    {
        var dialog = new TrialExpiredDialog(_licenseSnapshot) { Owner = this };
        dialog.ShowDialog();
        switch (dialog.SelectedAction)
        {
            case TrialExpiredAction.Upgrade:
                OpenExternalUrl(string.IsNullOrWhiteSpace(_licenseSnapshot.PurchaseUrl) ? BuyNowUrl : _licenseSnapshot.PurchaseUrl);
                break;
            case TrialExpiredAction.EnterKey:
                await ShowActivationDialogAsync();
                break;
        }
    }

    private async Task ShowActivationDialogAsync()
    {
        var dialog = new ActivationDialog(_licenseSnapshot) { Owner = this };
        if (dialog.ShowDialog() != true || dialog.SelectedAction == ActivationDialogAction.None)
        {
            return;
        }

        try
        {
            var reply = dialog.SelectedAction == ActivationDialogAction.Deactivate
                ? await _licenseService.DeactivateAsync()
                : await _licenseService.ActivateAsync(dialog.Email, dialog.LicenseKey);
            _licenseSnapshot = await _licenseService.RefreshAsync();
            UpdateLicenseUi();
            if (!string.IsNullOrWhiteSpace(reply.Message))
            {
                AppMessageBox.Show(
                    this,
                    reply.Message,
                    LanguageCatalog.Get("activation.window_title"),
                    MessageBoxButton.OK,
                    reply.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);
            }
        }
        catch (Exception ex)
        {
            DiagnosticsLog.Error("license.activation_failed", ex);
            AppMessageBox.Show(
                this,
                ex.Message,
                LanguageCatalog.Get("activation.window_title"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }
}
