#pragma warning disable CS1591

namespace MusicCleaner {
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Diagnostics;
    using System.Threading;
    using System.Windows;
    using System.Windows.Automation;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Documents;
    using System.Windows.Ink;
    using System.Windows.Markup;
    using System.Windows.Media;
    using System.Windows.Media.Animation;
    using System.Windows.Media.Effects;
    using System.Windows.Media.Media3D;
    using System.Windows.Media.TextFormatting;
    using System.Windows.Shell;
    using System.Windows.Threading;
    using MusicCleaner.Core.Models;
    using MusicCleaner.Core.Workflow;
    using MusicCleaner.Infrastructure.Exports;
    using MusicCleaner.Infrastructure.Library;
    using MusicCleaner.Infrastructure.Licensing;
    using MusicCleaner.Infrastructure.Repairs;
    using MusicCleaner.Infrastructure.Scanning;
    using MusicCleaner.Localization;
    
    
    /// <summary>
    /// MainWindow
    /// </summary>
    public partial class MainWindow : System.Windows.Window {
        
        private DateTime _ignoreImportClicksUntilUtc = DateTime.MinValue;
        private readonly Brush _activeStepBrush = new SolidColorBrush(Color.FromRgb(36, 38, 42));
        private readonly Brush _inactiveStepBrush = Brushes.Transparent;
        private readonly Brush _dropZoneBrush = new SolidColorBrush(Color.FromRgb(241, 236, 227));
        private readonly Brush _dropZoneHoverBrush = new SolidColorBrush(Color.FromRgb(248, 238, 226));
        private readonly Brush _dropZoneActiveBrush = new SolidColorBrush(Color.FromRgb(248, 226, 210));
        private readonly LocalMusicLibraryStore _localLibraryStore = new LocalMusicLibraryStore();
        private readonly LastLibrarySessionStore _lastLibrarySessionStore = new LastLibrarySessionStore();
        private readonly MusicRepairService _repairService = new MusicRepairService();
        private readonly CompatibleExportService _compatibleExportService = new CompatibleExportService();
        private readonly CueSplitExecutor _cueSplitExecutor = new CueSplitExecutor();
        private readonly LicenseService _licenseService = new LicenseService();
        private readonly ScanWorkflowSettingsStore _scanWorkflowSettingsStore = new ScanWorkflowSettingsStore();
        private readonly Dictionary<string, LibraryLiveTrackStatus> _liveTrackStatuses = new Dictionary<string, LibraryLiveTrackStatus>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, ImageSource> _coverImageCache = new Dictionary<string, ImageSource>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _coverLoadsInFlight = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly SemaphoreSlim _coverLoadGate = new SemaphoreSlim(2, 2);
        private readonly HashSet<string> _selectedFolderSources = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _selectedDirectFileSources = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<RepairActionType, int> _repairCandidateCounts = new Dictionary<RepairActionType, int>();
        private readonly ObservableCollection<IssueRow> _libraryItems = new ObservableCollection<IssueRow>();
        private readonly List<MusicFileRecord> _scanPreviewRecords = new List<MusicFileRecord>();
        private readonly Dictionary<string, IssueRow> _libraryRowsByPath = new Dictionary<string, IssueRow>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, int> _libraryPinnedPositions = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, RepairDisplayState> _repairDisplayStates = new Dictionary<string, RepairDisplayState>(StringComparer.OrdinalIgnoreCase);
        private string _libraryQueueCollapsedMetaSourceText = string.Empty;
        private IReadOnlyList<string> _selectedFiles = Array.Empty<string>();
        private readonly List<string> _recentImports = new List<string>();
        private string _lastActionSummary = string.Empty;
        private string _lastActionTitle = string.Empty;
        private LicenseSnapshot _licenseSnapshot = new LicenseSnapshot();
        private IReadOnlyList<ActionRow> _lastActionRows = Array.Empty<ActionRow>();
        private string _librarySearchText = string.Empty;
        private readonly Stopwatch _scanStopwatch = new Stopwatch();
        private readonly Stopwatch _cleanupStopwatch = new Stopwatch();
        private readonly MediaPlayer _selectedTrackPlayer = new MediaPlayer();
        private readonly object _scanProgressDispatchLock = new object();
        private readonly List<RenameTemplatePreset> _renameTemplatePresets = new List<RenameTemplatePreset>();
        private readonly List<FolderTemplatePreset> _folderTemplatePresets = new List<FolderTemplatePreset>();
        private AppStep _activeStep = AppStep.Scan;
        private string _scanProgressPhase = "";
        private string _scanProgressStatus = "";
        private string _scanProgressMode = "";
        private string _scanProgressMeta = "";
        private DateTime _lastScanProgressDispatchAt = DateTime.MinValue;
        private string _cleanupProgressDetail = string.Empty;
        private string _cleanupProgressCurrentItem = string.Empty;
        private string _cleanupProgressTitle = string.Empty;
        private string _renameTemplate = "{artist} - {title}";
        private FolderOrganizationSettings _folderOrganizationSettings = new FolderOrganizationSettings();
        private ImportCheckSettings _importCheckSettings = new ImportCheckSettings();
        
        private static string BuildLiveProgressSummary(RepairProgressInfo info) {
            switch (info.Status) {
                case RepairExecutionStatus.Succeeded:
                    return info.ActionType switch {
                        RepairActionType.FixId3Info => LanguageCatalog.Get("progress.id3.done"),
                        RepairActionType.RefreshSongInfo => LanguageCatalog.Get("progress.refresh.done"),
                        RepairActionType.FixLyrics => LanguageCatalog.Get("progress.lyrics.done"),
                        RepairActionType.UpgradeCoverArt => LanguageCatalog.Get("progress.cover.done"),
                        RepairActionType.NormalizeVolume => LanguageCatalog.Get("progress.volume.done"),
                        RepairActionType.RenameFiles => LanguageCatalog.Get("progress.filename.done"),
                        RepairActionType.OrganizeLibrary => LanguageCatalog.Get("progress.folder.done"),
                        _ => LanguageCatalog.Get("result.status.updated")
                    };
                case RepairExecutionStatus.Skipped:
                    return LanguageCatalog.Get("result.status.skipped");
                case RepairExecutionStatus.Failed:
                    return LanguageCatalog.Get("progress.failed");
                default:
                    return info.Message;
            }
        }
        
        private int? GetCurrentWriteLimit() {
            if (!_licenseSnapshot.IsActivated) {
                return Math.Min(20, _licenseSnapshot.TrialRemaining);
            }
            return null;
        }
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "10.0.10.0")]
        internal System.Delegate _CreateDelegate(System.Type delegateType, string handler) {
            return System.Delegate.CreateDelegate(delegateType, this, handler);
        }
    }
}

#pragma warning restore CS1591
