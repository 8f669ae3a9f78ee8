/*
 * Builds the main window of a music library cleanup tool. The constructor loads the XAML layout
 * and hooks the window's lifetime events. It then creates the services for scanning, refreshing
 * records, restoring the selection, recent imports and shell launching. It also creates a set of
 * background-priority UI timers and wires up the preview player. Finally it binds the issue grid,
 * loads persisted and localized state, and puts the window on the scan step. The many state fields
 * declared here are shared by the rest of the partial class.
 */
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
    private bool _isRestoringIssueDetailsColumns;
    private const string FooterActionSelectAll = "select-all";
    private const string FooterActionClearSelection = "clear-selection";
    private const string FooterActionOpenLocation = "open-location";
    private const string FooterActionRepairSelection = "repair-selection";
    private const string UserManualUrl = "https://www.softwarevendor.example/music-cleaner-user-manual/";
    private const string BuyNowUrl = "https://www.softwarevendor.example/buy-music-cleaner/";
    private bool _mainMenuImportCommandInProgress;

    private const double StackedImportLayoutThreshold = 1500;
    private const double VerticalImportButtonsThreshold = 1200;
    private const double CompactSidebarThreshold = 1180;
    private const double StackedLibraryLayoutThreshold = 1180;
    private const double StackedLibraryActionsThreshold = 1040;
    private const double LibraryWorkspaceMinHeight = 260;
    private const double LibraryWorkspaceWindowOffset = 290;
    private const double LibraryWorkspaceBottomPadding = 12;
    private const double PreferredStartupWidth = 1460;
    private const double PreferredStartupHeight = 940;
    private const double MinimumStartupWidth = 960;
    private const double MinimumStartupHeight = 620;
    private const double StartupWorkAreaHorizontalPadding = 96;
    private const double StartupWorkAreaVerticalPadding = 160;
    private const int MaxInitialLibraryCoverLoads = 60;
    private const int LibraryViewBatchSize = 50;
    private const int StartupRestoreLibraryBatchSize = 50;
    private const int StartupRestoreInitialCoverLoads = 0;
    private const int LargeLibrarySelectionThreshold = 200;

    /// <summary>
    /// Set once in the constructor and shared with the record refresh service, so both work against
    /// the same scanner instance.
    /// </summary>
    private readonly MusicLibraryScanner _scanner;
    private readonly CleanupProgressDispatchService _cleanupProgressDispatchService;
    private readonly LibraryRecordRefreshService _libraryRecordRefreshService;
    private readonly LibrarySelectionRestoreService _librarySelectionRestoreService;
    private readonly RecentImportsStore _recentImportsStore;
    private readonly ShellLaunchService _shellLaunchService;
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
    /// Each long-running operation has its own token source, so a scan and a repair can be
    /// cancelled independently.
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
    private Point _libraryDragStartPoint;
    private bool _busyAllowsInteraction;
    private List<string>? _libraryDraggedPaths;
    private int _scanProgressProcessed;
    private int _scanProgressTotal;
    private bool _busyOverlayDismissed;
    private bool _busyOverlayCanCancel;
    private bool _responsiveLayoutRefreshQueued;
    private bool _isBulkUpdatingLibrarySelection;
    private bool _librarySelectionRefreshQueued;
    private bool _selectedTrackPanelVisibilityQueued;
    private bool _libraryPreviewIndicatorsActive;
    private bool _startupRestoreSuppressedByUserAction;
    private CancellationTokenSource? _startupRestoreCancellation;
    private ScanProgressInfo? _pendingScanProgress;
    private bool _scanProgressDispatchQueued;
    private string? _statusBannerActionFolder;
    private Func<Task>? _statusBannerActionAsync;
    private bool _suppressCueDiscoveryBannerOnce;
    private int _cleanupProgressProcessed;
    private int _cleanupProgressTotal;
    private int _scanIssueCount;
    private int _duplicateReviewGroupCount;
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

    /// <summary>
    /// Every readonly service and timer field has to be assigned here. Later steps depend on
    /// earlier ones, so the order of statements matters.
    /// </summary>
    public MainWindow()
    {
        // Must run first, because later calls such as the grid binding and the layout and banner
        // updates reach elements declared in the XAML.
        InitializeComponent();
        SetWindowIcon();
        AppDispatcherFrameGuard.Install(Dispatcher);
        // Hooked up before the window is shown, so the Loaded event cannot fire without a handler.
        Loaded += MainWindow_Loaded;
        Closing += MainWindow_Closing;
        Closed += MainWindow_Closed;
        // Bounds are set before the window is first displayed, so it opens at its final size
        // rather than resizing visibly.
        ApplyAdaptiveStartupBounds();
        // The store is a field initialized elsewhere in the class; field initializers run before
        // this constructor body, so it is available here.
        _scanner = new MusicLibraryScanner(_localLibraryStore);
        _cleanupProgressDispatchService = new CleanupProgressDispatchService(TimeSpan.FromMilliseconds(90));
        // Must follow the scanner assignment above; placed earlier, it would receive a null
        // scanner.
        _libraryRecordRefreshService = new LibraryRecordRefreshService(_scanner, _localLibraryStore);
        _librarySelectionRestoreService = new LibrarySelectionRestoreService();
        _recentImportsStore = new RecentImportsStore(RecentImportsFilePath, 8);
        _shellLaunchService = new ShellLaunchService();

        BorderlessWindowMaximizeHelper.Attach(this, 14);
        UpdateWindowControlButtons();

        // Timers are only created and subscribed here, not started. Background priority lets input
        // and rendering run before their ticks. A 40 ms interval gives about 25 UI refreshes per
        // second while scanning.
        _scanUiTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(40.0)
        };
        _scanUiTimer.Tick += ScanUiTimer_Tick;

        // Runs at the same 40 ms cadence as the scan timer, but drives the cleanup progress
        // display instead.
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

        // With a 180 ms interval, typing five characters 100 ms apart produces one tick after the
        // last key rather than five, provided the handler restarts the timer on each keystroke.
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

        // Handlers are attached before any media is opened, so the first open, end or failure is
        // observed.
        _selectedTrackPlayer.MediaOpened += SelectedTrackPlayer_MediaOpened;
        _selectedTrackPlayer.MediaEnded += SelectedTrackPlayer_MediaEnded;
        _selectedTrackPlayer.MediaFailed += SelectedTrackPlayer_MediaFailed;
        _selectedTrackPlayer.Volume = 0.85;

        // The grid is bound once to this collection, so the rest of the class updates the
        // collection rather than reassigning the source.
        IssueDetailsGrid.ItemsSource = _libraryItems;

        // Runs after the recent imports store is created above, since loading reads through that
        // store.
        LoadRecentImports();
        InitializeRenameTemplate();
        ApplyLocalizedStaticText();

        // Seeds the "no previous action" state before the UI update calls below, which render
        // these values.
        _lastActionSummary = LanguageCatalog.Get("history.last_action.none_summary");
        _lastActionTitle = LanguageCatalog.Get("history.last_action.none_title");
        _lastActionKind = LastActionKind.None;

        UpdateSidebarLibrarySummary();
        UpdateLastActionUi();
        UpdateQuickRepairCallToAction();
        UpdateRepairAvailability();
        RefreshLatestBackupUndoStateAsync();
        // The three null arguments leave the ready banner without any extra content.
        ShowStatusBanner(
            LanguageCatalog.Get("status.ready.title"),
            LanguageCatalog.Get("status.ready.detail"),
            "#EAF1FD",
            "#B8CAE6",
            null,
            null,
            null);
        // Layout and action state are refreshed last, after the step and every field above are
        // set, so the first computed state reflects the final startup values.
        ShowStep(AppStep.Scan);
        UpdateResponsiveLayout();
        RefreshActionState();
    }
}
