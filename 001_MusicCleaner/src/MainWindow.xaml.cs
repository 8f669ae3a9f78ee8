using System.Windows;
using System.Windows.Controls;
using System.Windows.Shell;
using System.Windows.Threading;
using System.Windows.Interop;
using MusicCleaner.Core.Models;
using MusicCleaner.Core.Workflow;
using MusicCleaner.Infrastructure.Scanning;
using MusicCleaner.Localization;

namespace MusicCleaner;

public partial class MainWindow : Window
{
    /// <summary>
    /// Guards the column-restore pass of the issue details grid. Column events raised while it is
    /// set come from the restore itself, not from the user.
    /// </summary>
    private bool _isRestoringIssueDetailsColumns;
    /// <summary>
    /// These footer action keys are plain strings, so each value must stay unique and match exactly
    /// wherever it is compared.
    /// </summary>
    private const string FooterActionSelectAll = "select-all";
    private const string FooterActionClearSelection = "clear-selection";
    private const string FooterActionOpenLocation = "open-location";
    private const string FooterActionRepairSelection = "repair-selection";
    /// <summary>
    /// Fixed external destinations opened from the main menu. Changing them changes where those
    /// menu items lead.
    /// </summary>
    private const string UserManualUrl = "https://www.softwarevendor.example/music-cleaner-user-manual/";
    private const string BuyNowUrl = "https://www.softwarevendor.example/buy-music-cleaner/";
    /// <summary>
    /// Set while an import started from the main menu is running, so that the same command is not
    /// started again on top of it.
    /// </summary>
    private bool _mainMenuImportCommandInProgress;

    /// <summary>
    /// Layout thresholds are widths in WPF device-independent units, where one unit is 1/96 inch.
    /// At 96 DPI, 1500 units is 1500 physical pixels. At 150% scaling, it is 2250 pixels.
    /// </summary>
    private const double StackedImportLayoutThreshold = 1500;
    private const double VerticalImportButtonsThreshold = 1200;
    private const double CompactSidebarThreshold = 1180;
    private const double StackedLibraryLayoutThreshold = 1180;
    private const double StackedLibraryActionsThreshold = 1040;
    /// <summary>
    /// The library workspace never drops below this height, whatever the window offset leaves.
    /// </summary>
    private const double LibraryWorkspaceMinHeight = 260;
    private const double LibraryWorkspaceWindowOffset = 290;
    private const double LibraryWorkspaceBottomPadding = 12;
    /// <summary>
    /// The preferred startup size is 1460 x 940 units. The minimum startup size of 960 x 620 is its
    /// lower bound, so the preferred values must stay at or above the minimums.
    /// </summary>
    private const double PreferredStartupWidth = 1460;
    private const double PreferredStartupHeight = 940;
    private const double MinimumStartupWidth = 960;
    private const double MinimumStartupHeight = 620;
    /// <summary>
    /// Startup paddings are subtracted from the work area. For example, a 1920 x 1080 work area
    /// less 96 and 160 leaves 1824 x 920, which is below the preferred 940 height.
    /// </summary>
    private const double StartupWorkAreaHorizontalPadding = 96;
    private const double StartupWorkAreaVerticalPadding = 160;
    /// <summary>
    /// Caps how many cover images are loaded when the library view is first filled.
    /// </summary>
    private const int MaxInitialLibraryCoverLoads = 60;
    private const int LibraryViewBatchSize = 50;
    private const int StartupRestoreLibraryBatchSize = 50;
    /// <summary>
    /// Startup restore loads no covers up front. This is separate from the normal cap of 60, so the
    /// two paths can be tuned independently.
    /// </summary>
    private const int StartupRestoreInitialCoverLoads = 0;
    /// <summary>
    /// Selection size from which the library switches to its large-selection handling. It is kept
    /// apart from the batch sizes above.
    /// </summary>
    private const int LargeLibrarySelectionThreshold = 200;

    private readonly MusicLibraryScanner _scanner;
    private readonly CleanupProgressDispatchService _cleanupProgressDispatchService;
    private readonly LibraryRecordRefreshService _libraryRecordRefreshService;
    private readonly LibrarySelectionRestoreService _librarySelectionRestoreService;
    private readonly RecentImportsStore _recentImportsStore;
    private readonly ShellLaunchService _shellLaunchService;
    /// <summary>
    /// These three flags track the queue summary card separately. Dismissed, manually expanded and
    /// auto-collapsed are independent states, not one enum, so more than one can be set at once.
    /// </summary>
    private bool _libraryQueueSummaryDismissed;
    private bool _libraryQueueSummaryManuallyExpanded;
    private bool _libraryQueueSummaryAutoCollapsed;
    private bool _selectionBuiltFromAutoScan;
    private bool _selectionRestoredFromLastLibrary;
    private string? _selectedPath;
    private ScanResult? _scanResult;
    private IssueCategory? _activeIssueFilter;
    private DateTimeOffset? _lastActionCompletedAt;
    private bool _lastActionCanUndo;
    private LastActionKind _lastActionKind;
    /// <summary>
    /// Each long-running operation owns its own cancellation source. Cancelling a scan therefore
    /// does not touch a running repair, and the reverse also holds.
    /// </summary>
    private CancellationTokenSource? _scanCancellation;
    private CancellationTokenSource? _repairCancellation;
    private readonly DispatcherTimer _scanUiTimer;
    private readonly DispatcherTimer _cleanupUiTimer;
    private readonly DispatcherTimer _statusBannerTimer;
    private readonly DispatcherTimer _libraryQueueSummaryAutoCollapseTimer;
    private readonly DispatcherTimer _librarySearchDebounceTimer;
    private readonly DispatcherTimer _audioPreviewTimer;
    private readonly DispatcherTimer _repairStatusPulseTimer;
    /// <summary>
    /// Mouse-down position for a library drag. Movement is measured from this point to decide when
    /// a drag actually begins.
    /// </summary>
    private Point _libraryDragStartPoint;
    private bool _busyAllowsInteraction;
    private List<string>? _libraryDraggedPaths;
    private int _scanProgressProcessed;
    private int _scanProgressTotal;
    private bool _busyOverlayDismissed;
    private bool _busyOverlayCanCancel;
    /// <summary>
    /// The "Queued" flags coalesce repeated requests into a single deferred refresh. While one is
    /// set, further requests add no extra work.
    /// </summary>
    private bool _responsiveLayoutRefreshQueued;
    private bool _isBulkUpdatingLibrarySelection;
    private bool _librarySelectionRefreshQueued;
    private bool _selectedTrackPanelVisibilityQueued;
    private bool _libraryPreviewIndicatorsActive;
    private bool _startupRestoreSuppressedByUserAction;
    /// <summary>
    /// Separate cancellation for restoring the last library at startup, so a user action can stop
    /// the restore without affecting scans or repairs.
    /// </summary>
    private CancellationTokenSource? _startupRestoreCancellation;
    /// <summary>
    /// Holds only the latest scan progress. Older reports that arrive before the UI catches up are
    /// overwritten rather than queued.
    /// </summary>
    private ScanProgressInfo? _pendingScanProgress;
    private bool _scanProgressDispatchQueued;
    private string? _statusBannerActionFolder;
    private Func<Task>? _statusBannerActionAsync;
    /// <summary>
    /// Suppresses the cue discovery banner for a single occasion only, as the name's "Once"
    /// implies; it is expected to be cleared after use.
    /// </summary>
    private bool _suppressCueDiscoveryBannerOnce;
    private int _cleanupProgressProcessed;
    private int _cleanupProgressTotal;
    private int _scanIssueCount;
    private int _duplicateReviewGroupCount;
    /// <summary>
    /// Caches for repair statistics and duplicate groups. They must be invalidated whenever the
    /// scan result changes, or the UI will show stale counts.
    /// </summary>
    private LibraryRepairStatisticsSnapshot? _libraryRepairStatisticsCache;
    private IReadOnlyList<DuplicateMatchGroup>? _duplicateReviewGroupsCache;
    private bool _issueDetailsContextMenuOpen;
    private bool _suppressLibraryDragUntilMouseUp;
    private bool _selectedTrackPreviewAutoPlayRequested;
    private string? _selectedTrackPreviewPath;
    private BatchId3Metadata? _copiedId3Metadata;
    private CoverArtWriteMode _coverArtWriteMode;
    private bool _repairUiInProgress;
    private int _repairStatusPulseFrame;

    internal TextBlock WindowBrandText;
    internal TextBlock WindowVersionText;
    internal Border WindowLicenseStatusBadgeBorder;
    internal Border WindowLicenseProMark;
    internal TextBlock WindowLicenseStatusText;
    internal Button MainMenuButton;
    internal ContextMenu MainMenu;
    internal MenuItem MenuFileItem;
    internal MenuItem MenuImportFolderItem;
    internal MenuItem MenuImportFilesItem;
    internal MenuItem MenuScanComputerItem;
    internal MenuItem MenuHomeItem;
    internal MenuItem MenuBuyNowItem;
    internal MenuItem MenuUserManualItem;
    internal MenuItem MenuProductPageItem;
    internal MenuItem MenuSupportItem;
    internal MenuItem MenuEnterLicenseKeyItem;
    internal MenuItem MenuSettingsItem;
    internal MenuItem MenuOpenLogsItem;
    internal MenuItem MenuAboutItem;
    internal Button MinimizeButton;
    internal Button MaxRestoreButton;
    internal System.Windows.Shapes.Rectangle MaximizeIcon;
    internal Grid RestoreIcon;
    internal Button CloseWindowButton;
    internal ColumnDefinition SidebarColumn;
    internal TextBlock SidebarCurrentLibraryLabelText;
    internal TextBlock SidebarSourceText;
    internal TextBlock SidebarTracksLabelText;
    internal TextBlock SidebarTrackCountText;
    internal TextBlock SidebarProblemsLabelText;
    internal TextBlock SidebarIssueCountText;
    internal Button ScanStepButton;
    internal TextBlock SidebarLibraryStepText;
    internal Button FixStepButton;
    internal TextBlock SidebarQuickRepairStepText;
    internal Button ResultsStepButton;
    internal TextBlock SidebarHistoryStepText;
    internal TextBlock SidebarLicenseHeadingText;
    internal TextBlock SidebarLicenseStatusText;
    internal Border TrialCountdownPanel;
    internal TextBlock TrialCountdownLabelText;
    internal TextBlock TrialRemainingNumberText;
    internal TextBlock TrialRemainingUnitText;
    internal ProgressBar TrialCountdownProgressBar;
    internal TextBlock TrialCountdownMetaText;
    internal TextBlock SidebarLicenseDetailText;
    internal Button ActivateLicenseButton;
    internal Button UpgradeButton;
    internal ScrollViewer MainContentScrollViewer;
    internal TextBlock StepBadgeText;
    internal TextBlock PageTitleText;
    internal TextBlock PageSubtitleText;
    internal TextBlock StatusPillText;
    internal Grid ImportStepPanel;
    internal Grid ImportOptionsGrid;
    internal ColumnDefinition ImportOptionsColumnLeft;
    internal ColumnDefinition ImportOptionsColumnRight;
    internal RowDefinition ImportOptionsRowTop;
    internal RowDefinition ImportOptionsRowBottom;
    internal TextBlock ImportSourcesTitleText;
    internal TextBlock ImportSourcesDetailText;
    internal Button ChooseFolderButton;
    internal Button ChooseFilesButton;
    internal Button AutoScanButton;
    internal Button ClearImportSelectionButton;
    internal Border AutoScanCard;
    internal TextBlock SourceBrowserTitleText;
    internal Border ManualImportCard;
    internal TextBlock SelectedSourceLabelText;
    internal TextBlock SelectedSourceText;
    internal TextBlock ImportActionsTitleText;
    internal Button ImportMusicFolderButton;
    internal Button ImportSelectedFilesButton;
    internal Button ImportSearchPcButton;
    internal Grid ManualImportButtonsGrid;
    internal ColumnDefinition ManualImportButtonsColumnLeft;
    internal ColumnDefinition ManualImportButtonsColumnRight;
    internal RowDefinition ManualImportButtonsRowTop;
    internal RowDefinition ManualImportButtonsRowBottom;
    internal TextBlock ImportWorkspaceTitleText;
    internal TextBlock ImportWorkspaceDetailText;
    internal Border DropZone;
    internal TextBlock DropZoneTitleText;
    internal TextBlock DropZoneHintText;
    internal TextBlock RecentImportsTitleText;
    internal TextBlock RecentImportsHintText;
    internal ListBox RecentImportsList;
    internal Grid ScanStepPanel;
    internal Border LibraryActionPanel;
    internal Grid LibraryActionGrid;
    internal RowDefinition LibraryActionRowTop;
    internal RowDefinition LibraryActionRowBottom;
    internal ColumnDefinition LibraryActionColumnLeft;
    internal ColumnDefinition LibraryActionColumnRight;
    internal TextBlock LibraryActionTitleText;
    internal TextBlock QuickRepairHintText;
    internal Border LibraryActionButtonsShell;
    internal WrapPanel LibraryActionButtonsPanel;
    internal Button LibraryChooseFolderButton;
    internal Button LibraryChooseFilesButton;
    internal Button LibraryScanPcButton;
    internal Button LibraryRefreshButton;
    internal Button LibraryClearImportButton;
    internal Button LibraryHistoryButton;
    internal WrapPanel LibraryCompactToolsPanel;
    internal Button CompactChooseFolderButton;
    internal Button CompactChooseFilesButton;
    internal Button CompactScanPcButton;
    internal Button CompactRefreshLibraryButton;
    internal Button CompactClearImportButton;
    internal Button CompactQuickFixButton;
    internal Button CompactHistoryButton;
    internal Border LibraryImportCallout;
    internal TextBlock LibraryImportHintText;
    internal Button LibraryQueueCollapsedButton;
    internal TextBlock LibraryQueueCollapsedTitleText;
    internal TextBlock LibraryQueueCollapsedMetaText;
    internal TextBlock LibraryQueueCollapsedActionText;
    internal Border LibraryQueueSummaryCard;
    internal TextBlock LibraryQueueSummaryTitleText;
    internal TextBlock LibraryQueueSummaryHintText;
    internal WrapPanel LibraryQueueSummaryStatusStrip;
    internal Border LibraryQueueSummaryPrimaryChipBorder;
    internal TextBlock LibraryQueueSummaryPrimaryChipText;
    internal Border LibraryQueueSummarySecondaryChipBorder;
    internal TextBlock LibraryQueueSummarySecondaryChipText;
    internal Border LibraryQueueSummaryDuplicateChipBorder;
    internal TextBlock LibraryQueueSummaryDuplicateChipText;
    internal TextBlock LibraryQueueSummaryMetaText;
    internal Button DismissLibraryQueueSummaryButton;
    internal TextBlock LibraryQueueSummaryProgressLabelText;
    internal Button LibraryQueueSummaryRepairsButton;
    internal Border LibraryQueueSummaryRepairsCardBorder;
    internal TextBlock LibraryQueueSummaryRepairsLabelText;
    internal TextBlock LibraryQueueSummaryRepairsPillText;
    internal TextBlock LibraryQueueSummaryRepairsDetailText;
    internal TextBlock LibraryQueueSummaryRepairsActionText;
    internal Border LibraryQueueSummaryRepairsIconBorder;
    internal TextBlock LibraryQueueSummaryRepairsArrowText;
    internal Button LibraryQueueSummaryCleanupButton;
    internal Border LibraryQueueSummaryCleanupCardBorder;
    internal TextBlock LibraryQueueSummaryCleanupLabelText;
    internal TextBlock LibraryQueueSummaryCleanupPillText;
    internal TextBlock LibraryQueueSummaryCleanupDetailText;
    internal TextBlock LibraryQueueSummaryCleanupActionText;
    internal Border LibraryQueueSummaryCleanupIconBorder;
    internal TextBlock LibraryQueueSummaryCleanupArrowText;
    internal Button LibraryDuplicateReviewButton;
    internal Border LibraryDuplicateReviewCardBorder;
    internal TextBlock LibraryDuplicateReviewTitleText;
    internal TextBlock LibraryDuplicateReviewCountText;
    internal TextBlock LibraryDuplicateReviewHintText;
    internal TextBlock LibraryDuplicateReviewActionText;
    internal Border LibraryDuplicateReviewIconBorder;
    internal TextBlock LibraryDuplicateReviewArrowText;
    internal Border ScanProgressPanel;
    internal TextBlock ScanProgressTitleText;
    internal TextBlock ScanProgressStatusText;
    internal TextBlock ScanProgressElapsedLabelText;
    internal TextBlock ScanProgressElapsedText;
    internal TextBlock ScanProgressEtaLabelText;
    internal TextBlock ScanProgressEtaText;
    internal Button InlineCancelScanButton;
    internal ProgressBar ScanProgressBar;
    internal TextBlock ScanProgressMetaText;
    internal Border LibraryWorkspaceCard;
    internal Grid LibraryWorkspaceGrid;
    internal RowDefinition LibraryWorkspaceRowTop;
    internal RowDefinition LibraryWorkspaceRowBottom;
    internal RowDefinition LibraryWorkspaceRowDetails;
    internal ColumnDefinition LibraryWorkspaceColumnLeft;
    internal ColumnDefinition LibraryWorkspaceColumnGap;
    internal ColumnDefinition LibraryWorkspaceColumnRight;
    internal TextBlock LibraryToolbarSummaryText;
    internal TextBlock LibrarySummaryText;
    internal Grid LibraryTracksPanel;
    internal TextBlock LibraryPanelTitleText;
    internal TextBlock LibrarySelectionSummaryText;
    internal TextBlock LibrarySectionTitleText;
    internal TextBlock LibrarySelectionToolbarText;
    internal Button LibraryInlineQueueCollapsedButton;
    internal TextBlock LibraryInlineQueueCollapsedTitleText;
    internal TextBlock LibraryInlineQueueCollapsedMetaText;
    internal TextBlock LibraryInlineQueueCollapsedActionText;
    internal TextBlock LibraryRepairInlineStatusText;
    internal Button AllTracksFilterButton;
    internal Button MissingSongInfoCard;
    internal Button MissingLyricsCard;
    internal Button MissingCoverArtCard;
    internal Button LowQualityCoverArtCard;
    internal Button FilenameIssuesCard;
    internal Button VolumeNotUnifiedCard;
    internal Button DirectoryIssuesCard;
    internal Grid LibrarySearchPanel;
    internal TextBox LibrarySearchBox;
    internal Button LibrarySearchClearButton;
    internal TextBlock LibrarySearchPlaceholderText;
    internal StackPanel LibrarySelectionActionsPanel;
    internal Button LibrarySelectAllButton;
    internal Button LibraryClearSelectionButton;
    internal Button LibraryRepairSelectionButton;
    internal DataGrid IssueDetailsGrid;
    internal MenuItem PreviewSelectedRenameMenuItem;
    internal MenuItem PreviewSelectedOrganizeMenuItem;
    internal MenuItem OpenSelectedTrackFolderMenuItem;
    internal MenuItem ExportCompatibleCopiesMenuItem;
    internal MenuItem EditSelectedTrackMenuItem;
    internal TextBlock ContextMenuEditTagsTitleText;
    internal TextBlock ContextMenuEditTagsDescriptionText;
    internal MenuItem CopyId3InfoMenuItem;
    internal MenuItem PasteId3InfoMenuItem;
    internal MenuItem BatchEditId3MenuItem;
    internal MenuItem ApplyTrackSequenceMenuItem;
    internal MenuItem FindReplaceTextMenuItem;
    internal MenuItem FixSelectedTrackId3MenuItem;
    internal TextBlock ContextMenuFixId3TitleText;
    internal TextBlock ContextMenuFixId3DescriptionText;
    internal MenuItem FixSelectedTrackLyricsMenuItem;
    internal TextBlock ContextMenuFixLyricsTitleText;
    internal TextBlock ContextMenuFixLyricsDescriptionText;
    internal MenuItem FixSelectedTrackCoverMenuItem;
    internal TextBlock ContextMenuFixCoverTitleText;
    internal TextBlock ContextMenuFixCoverDescriptionText;
    internal MenuItem FixSelectedTrackVolumeMenuItem;
    internal TextBlock ContextMenuFixVolumeTitleText;
    internal TextBlock ContextMenuFixVolumeDescriptionText;
    internal MenuItem RefreshSelectedTrackOnlineMenuItem;
    internal TextBlock ContextMenuRefreshOnlineTitleText;
    internal TextBlock ContextMenuRefreshOnlineDescriptionText;
    internal MenuItem RemoveSelectedTracksFromLibraryMenuItem;
    internal MenuItem MoveSelectedTracksToRecycleBinMenuItem;
    internal DataGridTemplateColumn TrackColumn;
    internal DataGridTemplateColumn ArtistColumn;
    internal DataGridTemplateColumn AlbumColumn;
    internal DataGridTextColumn DurationColumn;
    internal DataGridTextColumn AlbumArtistColumn;
    internal DataGridTextColumn GenreColumn;
    internal DataGridTextColumn YearColumn;
    internal DataGridTextColumn TrackNumberColumn;
    internal DataGridTextColumn DiscNumberColumn;
    internal DataGridTextColumn BitrateColumn;
    internal DataGridTextColumn FileSizeColumn;
    internal DataGridTextColumn LyricsColumn;
    internal DataGridTextColumn CoverColumn;
    internal DataGridTextColumn ModifiedColumn;
    internal DataGridTemplateColumn ProblemsColumn;
    internal DataGridTextColumn FileNameColumn;
    internal DataGridTextColumn FolderColumn;
    internal DataGridTemplateColumn StatusColumn;
    internal DataGridTextColumn DetailsColumn;
    internal Border LibraryEmptyStatePanel;
    internal Border LibraryEmptyStateIconBorder;
    internal TextBlock LibraryEmptyStateIconText;
    internal TextBlock LibraryEmptyStateTitleText;
    internal TextBlock LibraryEmptyStateDetailText;
    internal TextBlock LibraryEmptyStateDropHintText;
    internal TextBlock LibraryFooterPrimaryText;
    internal WrapPanel LibraryFooterPillsPanel;
    internal TextBlock LibraryFooterViewPillText;
    internal TextBlock LibraryFooterSelectionPillText;
    internal TextBlock LibraryFooterQueuePillText;
    internal TextBlock LibraryFooterHintText;
    internal Button LibraryFooterSecondaryButton;
    internal Button LibraryFooterPrimaryButton;
    internal Border LibrarySelectedTrackPanel;
    internal ScrollViewer LibrarySelectedTrackScrollViewer;
    internal TextBlock SelectedPanelSectionLabelText;
    internal Image SelectedTrackCoverImage;
    internal TextBlock SelectedTrackTitleText;
    internal TextBlock SelectedTrackMetaText;
    internal TextBlock SelectedPanelDetailsLabelText;
    internal TextBlock SelectedTrackIssueText;
    internal StackPanel SelectedTrackIssueActionsPanel;
    internal Button SelectedTrackQuickRepairButton;
    internal TextBlock SelectedTrackRepairInlineStatusText;
    internal Button SelectedTrackEditTagsButton;
    internal Button SelectedTrackExportButton;
    internal Button SelectedTrackFindReplaceButton;
    internal TextBlock SelectedTrackWriteModeText;
    internal Button SelectedTrackUndoLatestButton;
    internal Grid FixStepPanel;
    internal TextBlock QuickFixQueueTitleText;
    internal TextBlock QuickFixQueueHintText;
    internal TextBlock QuickFixQueueMetaText;
    internal Button ApplyRecommendedFixesButton;
    internal Button FindDuplicateSongsButton;
    internal TextBlock FixTableTypeHeaderText;
    internal TextBlock FixTableRiskHeaderText;
    internal TextBlock FixTableReadyHeaderText;
    internal TextBlock FixTableActionsHeaderText;
    internal TextBlock Id3CardTitleText;
    internal TextBlock Id3CardDescriptionText;
    internal TextBlock Id3CardRiskText;
    internal TextBlock Id3FixCountText;
    internal Button PreviewId3FixesButton;
    internal Button ApplyId3FixesButton;
    internal TextBlock LyricsCardTitleText;
    internal TextBlock LyricsCardDescriptionText;
    internal TextBlock LyricsCardRiskText;
    internal TextBlock LyricsFixCountText;
    internal Button PreviewLyricsFixesButton;
    internal Button ApplyLyricsFixesButton;
    internal TextBlock CoverCardTitleText;
    internal TextBlock CoverCardDescriptionText;
    internal TextBlock CoverCardRiskText;
    internal TextBlock CoverFixCountText;
    internal Button PreviewCoverFixesButton;
    internal Button ApplyCoverFixesButton;
    internal TextBlock VolumeCardTitleText;
    internal TextBlock VolumeCardDescriptionText;
    internal TextBlock VolumeCardRiskText;
    internal TextBlock VolumeFixCountText;
    internal Button PreviewVolumeFixesButton;
    internal Button ApplyVolumeFixesButton;
    internal TextBlock RenameCardTitleText;
    internal TextBlock RenameCardDetailText;
    internal TextBlock RenameCardRiskText;
    internal TextBlock RenameFixCountText;
    internal Button PreviewRenameFixesButton;
    internal Button ApplyRenameFixesButton;
    internal Button RenameTemplateSettingsButton;
    internal TextBlock RenameTemplateSummaryText;
    internal TextBlock OrganizeCardTitleText;
    internal TextBlock OrganizeCardDescriptionText;
    internal TextBlock OrganizeCardRiskText;
    internal TextBlock OrganizeFixCountText;
    internal Button PreviewOrganizeFixesButton;
    internal Button ApplyOrganizeFixesButton;
    internal Grid ResultsStepPanel;
    internal Button ResultsBackToLibraryButton;
    internal TextBlock LastActionHeadlineText;
    internal TextBlock LastActionLeadText;
    internal TextBlock LastActionSummaryText;
    internal TextBlock LastActionHighlightsTitleText;
    internal TextBlock LastActionHighlightsLeadText;
    internal ItemsControl LastActionHighlightsList;
    internal TextBlock LastActionHighlightsEmptyText;
    internal Button ViewDetailedReportButton;
    internal TextBlock LastActionPanelTitleText;
    internal TextBlock LastActionPanelLeadText;
    internal TextBlock UndoContextTitleText;
    internal TextBlock UndoContextDetailText;
    internal Button UndoLastChangeButton;
    internal Button ExportLastResultsButton;
    internal Button ResultsFindDuplicateSongsButton;
    internal TextBlock ExportResultsHelpText;
    internal Button OpenLogsButton;
    internal Border CleanupProgressPanel;
    internal Grid CleanupProgressGrid;
    internal TextBlock CleanupProgressTitleText;
    internal TextBlock CleanupProgressStatusText;
    internal Button CancelCleanupButton;
    internal ProgressBar CleanupProgressBar;
    internal TextBlock CleanupProgressMetaText;
    internal TextBlock CleanupProgressEtaText;
    internal TextBlock CleanupProgressCurrentItemText;
    internal Border StatusBanner;
    internal TextBlock StatusBannerTitleText;
    internal TextBlock StatusBannerDetailText;
    internal Button StatusBannerActionButton;
    internal Grid BusyOverlay;
    internal TextBlock BusyOverlayTitleText;
    internal TextBlock BusyOverlayDetailText;
    internal ProgressBar BusyOverlayProgressBar;
    internal TextBlock BusyOverlayMetaText;
    internal Button BusyOverlayBackgroundButton;
    internal Button BusyOverlayCancelButton;
    internal System.Windows.Controls.Primitives.Popup LibraryDragPopup;
    internal TextBlock LibraryDragPopupTitleText;
    internal TextBlock LibraryDragPopupHintText;

    public MainWindow()
    {
        InitializeComponent();
        // Sets the icon right after the visual tree is built, before the window is first shown.
        SetWindowIcon();
        // Installed once per window, on this window's own dispatcher, before any timer or event
        // handler can run on it.
        AppDispatcherFrameGuard.Install(Dispatcher);
        // Subscribing here, before the window is shown, guarantees Loaded is not missed. Loaded is
        // raised only after construction completes.
        Loaded += MainWindow_Loaded;
        Closing += MainWindow_Closing;
        Closed += MainWindow_Closed;
        ApplyAdaptiveStartupBounds();
        // Services are created before the timers, so any tick handler that uses them finds them
        // already assigned.
        _scanner = new MusicLibraryScanner(_localLibraryStore);
        _cleanupProgressDispatchService = new CleanupProgressDispatchService(TimeSpan.FromMilliseconds(90));
        _libraryRecordRefreshService = new LibraryRecordRefreshService(_scanner, _localLibraryStore);
        _librarySelectionRestoreService = new LibrarySelectionRestoreService();
        _recentImportsStore = new RecentImportsStore(RecentImportsFilePath, 8);
        _shellLaunchService = new ShellLaunchService();

        BorderlessWindowMaximizeHelper.Attach(this, 14);
        UpdateWindowControlButtons();

        // All timers run at Background priority, so their ticks yield to input and rendering. None
        // is started here, and every tick runs on the UI thread.
        _scanUiTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(40.0)
        };
        _scanUiTimer.Tick += ScanUiTimer_Tick;

        // Cleanup progress uses the same 40 ms cadence as scan progress, so both progress displays
        // update at the same rate.
        _cleanupUiTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(40.0)
        };
        _cleanupUiTimer.Tick += CleanupUiTimer_Tick;

        _statusBannerTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromSeconds(3.0)
        };
        _statusBannerTimer.Tick += StatusBannerTimer_Tick;
        _libraryQueueSummaryAutoCollapseTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromSeconds(8.0)
        };
        _libraryQueueSummaryAutoCollapseTimer.Tick += LibraryQueueSummaryAutoCollapseTimer_Tick;

        _librarySearchDebounceTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(180)
        };
        _librarySearchDebounceTimer.Tick += LibrarySearchDebounceTimer_Tick;
        _audioPreviewTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(220)
        };
        _audioPreviewTimer.Tick += AudioPreviewTimer_Tick;
        _repairStatusPulseTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(900)
        };
        _repairStatusPulseTimer.Tick += RepairStatusPulseTimer_Tick;

        _selectedTrackPlayer.MediaOpened += SelectedTrackPlayer_MediaOpened;
        _selectedTrackPlayer.MediaEnded += SelectedTrackPlayer_MediaEnded;
        _selectedTrackPlayer.MediaFailed += SelectedTrackPlayer_MediaFailed;
        _selectedTrackPlayer.Volume = 0.85;

        IssueDetailsGrid.ItemsSource = _libraryItems;

        LoadRecentImports();
        InitializeRenameTemplate();
        ApplyLocalizedStaticText();

        _lastActionSummary = LanguageCatalog.Get("history.last_action.none_summary");
        _lastActionTitle = LanguageCatalog.Get("history.last_action.none_title");
        _lastActionKind = LastActionKind.None;

        UpdateSidebarLibrarySummary();
        UpdateLastActionUi();
        UpdateQuickRepairCallToAction();
        UpdateRepairAvailability();
        RefreshLatestBackupUndoStateAsync();
        ShowStatusBanner(
            LanguageCatalog.Get("status.ready.title"),
            LanguageCatalog.Get("status.ready.detail"),
            "#EAF1FD",
            "#B8CAE6",
            null,
            null,
            null);
        ShowStep(AppStep.Scan);
        UpdateResponsiveLayout();
        RefreshActionState();
    }
}
