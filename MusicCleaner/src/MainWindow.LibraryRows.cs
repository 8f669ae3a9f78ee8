/*
 * Keeps the library grid, the scan preview list and the sidebar and license panels of the main
 * window in step with each other. Incoming scan batches replace earlier records and rows that
 * share a normalized path, and the batch's rows are then filtered against the active issue filter
 * and search text before they join the grid. Rows are built from a presentation record plus any
 * live status and repair display state stored for the same path. Audio preview playback sets
 * per-row playing flags, and the trial and activation state drives the license texts, badge and
 * countdown.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;
using MusicCleaner.Localization;
using MusicCleaner.Core.Models;
using MusicCleaner.Infrastructure.Licensing;
using System.Text.Json;

namespace MusicCleaner;

public partial class MainWindow : Window
{
    /// <summary>
    /// Merges a scan batch into _scanPreviewRecords and the grid, replacing any earlier record or
    /// row with the same normalized path. An empty batch returns before InvalidateScanMetrics runs.
    /// </summary>
    private void AppendScannedRecords(IReadOnlyList<MusicFileRecord> records)
    {
        if (records.Count == 0)
            return;

        InvalidateScanMetrics();

        // Records with a blank path are dropped. The rest are grouped case-insensitively on their
        // normalized key, and group.Last() keeps the later duplicate, so if a batch holds two
        // records for one path, only the second survives.
        var normalizedRecords = records
            .Where(record => !string.IsNullOrWhiteSpace(record.FilePath))
            .GroupBy(record => ImportPathUtilities.NormalizePathKey(record.FilePath), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => group.Last(),
                StringComparer.OrdinalIgnoreCase);

        // Reached when every record in the batch had a blank path.
        if (normalizedRecords.Count == 0)
            return;

        var recordPaths = normalizedRecords.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Walks backwards so RemoveAt does not shift indices still to be visited. Each removed
        // record that had a visible issue lowers _scanIssueCount, so the re-add below does not
        // count it twice, and Math.Max keeps the count from going negative.
        for (int index = _scanPreviewRecords.Count - 1; index >= 0; index--)
        {
            var existingRecord = _scanPreviewRecords[index];
            if (!recordPaths.Contains(ImportPathUtilities.NormalizePathKey(existingRecord.FilePath)))
                continue;

            if (HasVisibleScanIssue(existingRecord))
                _scanIssueCount = Math.Max(0, _scanIssueCount - 1);

            _scanPreviewRecords.RemoveAt(index);
        }

        // _libraryRowsByPath is keyed on the row's raw FilePath, so that key is removed, while the
        // match itself uses the normalized key.
        for (int index = _libraryItems.Count - 1; index >= 0; index--)
        {
            var existingRow = _libraryItems[index];
            if (!recordPaths.Contains(ImportPathUtilities.NormalizePathKey(existingRow.FilePath)))
                continue;

            _libraryRowsByPath.Remove(existingRow.FilePath);
            _libraryItems.RemoveAt(index);
        }

        // Every record goes into _scanPreviewRecords and the issue count, but only rows passing
        // the current filter and search reach the grid. _scanPreviewRecords can therefore hold
        // more records than the grid shows.
        var rowsToAdd = new List<IssueRow>(normalizedRecords.Count);
        foreach (var record in normalizedRecords.Values)
        {
            _scanPreviewRecords.Add(record);
            if (HasVisibleScanIssue(record))
                _scanIssueCount++;

            // The display index is provisional: skipped rows do not advance it, and
            // RenumberLibraryItems below resets all indices anyway.
            var row = BuildIssueRow(record, _libraryItems.Count + rowsToAdd.Count + 1);
            if (!MatchesCurrentLibraryView(record, row))
                continue;

            rowsToAdd.Add(row);
        }

        // Covers are queued only while the grid size is within MaxInitialLibraryCoverLoads. If the
        // grid already holds that many rows, no row in this batch gets a cover load here.
        foreach (var row in rowsToAdd)
        {
            _libraryRowsByPath[row.FilePath] = row;
            _libraryItems.Add(row);

            if (_libraryItems.Count <= MaxInitialLibraryCoverLoads)
                QueueCoverImageLoad(row.FilePath);
        }

        // Renumbering closes gaps left by the removals above. Refreshing the preview indicators
        // sets the flags on the newly added rows.
        RenumberLibraryItems();
        UpdateLibraryPreviewIndicators();

        // The grid can end up empty even for a non-empty batch, for example when every new record
        // is filtered out. In that case the empty-state panel is shown instead.
        LibraryEmptyStatePanel.Visibility = _libraryItems.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        IssueDetailsGrid.Visibility = _libraryItems.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        if (_libraryItems.Count == 0)
            ConfigureLibraryEmptyState();

        UpdateSidebarLibrarySummary();
        UpdateLibrarySummaryDisplay(_libraryItems.Count);
    }

    /// <summary>
    /// Counts attempted issue categories as well as current issues. Both the increment and the
    /// decrement in AppendScannedRecords use this test, which keeps _scanIssueCount symmetric.
    /// </summary>
    private bool HasVisibleScanIssue(MusicFileRecord record)
    {
        var presentationRecord = GetPresentationRecord(record, record.FilePath);
        return presentationRecord.Issues.Count > 0 || presentationRecord.AttemptedIssueCategories.Count > 0;
    }

    /// <summary>
    /// Does nothing unless the exact path is a key in _libraryRowsByPath. It then drops every grid
    /// row whose path matches case-insensitively and renumbers from 1. _scanPreviewRecords and
    /// _scanIssueCount are left unchanged.
    /// </summary>
    private void RemoveLibraryRowByPath(string filePath)
    {
        if (!_libraryRowsByPath.Remove(filePath))
            return;

        for (int index = _libraryItems.Count - 1; index >= 0; index--)
        {
            if (!string.Equals(_libraryItems[index].FilePath, filePath, StringComparison.OrdinalIgnoreCase))
                continue;

            _libraryItems.RemoveAt(index);
        }

        for (int rowIndex = 0; rowIndex < _libraryItems.Count; rowIndex++)
            _libraryItems[rowIndex].DisplayIndex = rowIndex + 1;
    }

    /// <summary>
    /// The all-tracks button is highlighted only when no issue filter is active. ClearValue removes
    /// the local brushes so the button falls back to its style instead of a fixed colour.
    /// </summary>
    private void UpdateIssueFilterButtons()
    {
        if (!_activeIssueFilter.HasValue)
        {
            AllTracksFilterButton.Background = new SolidColorBrush(Color.FromRgb(233, 241, 253));
            AllTracksFilterButton.BorderBrush = new SolidColorBrush(Color.FromRgb(183, 202, 230));
            AllTracksFilterButton.Foreground = new SolidColorBrush(Color.FromRgb(34, 52, 79));
        }
        else
        {
            AllTracksFilterButton.ClearValue(BackgroundProperty);
            AllTracksFilterButton.ClearValue(BorderBrushProperty);
            AllTracksFilterButton.ClearValue(ForegroundProperty);
        }

        UpdateIssueFilterButtonState(MissingSongInfoCard, IssueCategory.MissingSongInfo);
        UpdateIssueFilterButtonState(MissingLyricsCard, IssueCategory.MissingLyrics);
        UpdateIssueFilterButtonState(MissingCoverArtCard, IssueCategory.MissingCoverArt);
        UpdateIssueFilterButtonState(LowQualityCoverArtCard, IssueCategory.LowQualityCoverArt);
        UpdateIssueFilterButtonState(FilenameIssuesCard, IssueCategory.FilenameIssues);
        UpdateIssueFilterButtonState(VolumeNotUnifiedCard, IssueCategory.VolumeNotUnified);
        UpdateIssueFilterButtonState(DirectoryIssuesCard, IssueCategory.DirectoryIssues);
    }

    /// <summary>
    /// Uses the same three colours as the all-tracks button, so the active card looks the same as
    /// the unfiltered state. Cards that are not active have their local brushes cleared.
    /// </summary>
    private void UpdateIssueFilterButtonState(System.Windows.Controls.Button button, IssueCategory category)
    {
        if (_activeIssueFilter == category)
        {
            button.Background = new SolidColorBrush(Color.FromRgb(233, 241, 253));
            button.BorderBrush = new SolidColorBrush(Color.FromRgb(183, 202, 230));
            button.Foreground = new SolidColorBrush(Color.FromRgb(34, 52, 79));
        }
        else
        {
            button.ClearValue(BackgroundProperty);
            button.ClearValue(BorderBrushProperty);
            button.ClearValue(ForegroundProperty);
        }
    }

    /// <summary>
    /// Plays only when an auto-play request was pending, and clears the flag first so later opens
    /// do not restart playback. The timer is started before the indicators are refreshed because
    /// isPlaying reads _audioPreviewTimer.IsEnabled.
    /// </summary>
    private void SelectedTrackPlayer_MediaOpened(object? sender, EventArgs e)
    {
        if (!_selectedTrackPreviewAutoPlayRequested)
            return;

        _selectedTrackPreviewAutoPlayRequested = false;
        _selectedTrackPlayer.Play();
        _audioPreviewTimer.Start();
        UpdateLibraryPreviewIndicators();
    }

    /// <summary>
    /// Keeps the source and _selectedTrackPreviewPath, whereas a failure clears both.
    /// </summary>
    private void SelectedTrackPlayer_MediaEnded(object? sender, EventArgs e)
    {
        StopSelectedTrackPreview(resetUi: false, clearSource: false);
    }

    private void SelectedTrackPlayer_MediaFailed(object? sender, ExceptionEventArgs e)
    {
        StopSelectedTrackPreview(resetUi: false, clearSource: true);
    }

    private void AudioPreviewTimer_Tick(object? sender, EventArgs e)
    {
    }

    /// <summary>
    /// Stops the timer before refreshing indicators, so the refresh sees playback as stopped and
    /// clears every row's flags. Only clearSource closes the player and forgets the path.
    /// </summary>
    private void StopSelectedTrackPreview(bool resetUi, bool clearSource)
    {
        _audioPreviewTimer.Stop();
        _selectedTrackPlayer.Stop();
        _selectedTrackPreviewAutoPlayRequested = false;

        if (clearSource)
        {
            _selectedTrackPlayer.Close();
            _selectedTrackPreviewPath = null;
        }

        UpdateLibraryPreviewIndicators();
    }

    /// <summary>
    /// Skips the loop when there is no preview path and no row was flagged last time. For example,
    /// after a stop with clearSource the path is null but the flag is still true, so one pass
    /// clears every row and sets the flag to false. Later calls then return early.
    /// </summary>
    private void UpdateLibraryPreviewIndicators()
    {
        if (_selectedTrackPreviewPath is null && !_libraryPreviewIndicatorsActive)
            return;

        // A path alone does not count as playing. The timer must be running too, so an opened but
        // paused or ended track shows no indicator.
        bool isPlaying = _selectedTrackPreviewPath is not null && _audioPreviewTimer.IsEnabled;
        foreach (var row in _libraryRowsByPath.Values)
        {
            bool isCurrentPreviewTrack = _selectedTrackPreviewPath is not null &&
                string.Equals(row.FilePath, _selectedTrackPreviewPath, StringComparison.OrdinalIgnoreCase) &&
                isPlaying;
            row.IsCurrentPreviewTrack = isCurrentPreviewTrack;
            row.IsPreviewPlaying = isCurrentPreviewTrack;
        }

        _libraryPreviewIndicatorsActive = isPlaying;
    }

    /// <summary>
    /// The trial countdown is shown only when the license is not activated and no local preview
    /// build bypasses the trial. The progress value is a percentage: with 5 remaining of 20, the
    /// bar is set to 25.
    /// </summary>
    private void UpdateLicenseUi()
    {
        WindowLicenseStatusText.Text = GetWindowLicenseSummaryText();
        UpdateWindowLicenseBadgeStyle();

        bool showTrial = !_licenseSnapshot.IsActivated && !LocalPreviewBuildBypassesTrial;
        SidebarLicenseHeadingText.Text = _licenseSnapshot.IsActivated ? LanguageCatalog.Get("license.sidebar.licensed") : LanguageCatalog.Get("license.sidebar.free_trial");
        SidebarLicenseStatusText.Text = _licenseSnapshot.IsActivated ? LanguageCatalog.Get("license.sidebar.pro_active") : LocalPreviewBuildBypassesTrial ? LanguageCatalog.Get("license.sidebar.preview_build") : LanguageCatalog.Get("license.sidebar.trial_mode");
        SidebarLicenseDetailText.Text = _licenseSnapshot.IsActivated
            ? _licenseSnapshot.DetailText
            : LocalPreviewBuildBypassesTrial
                ? LanguageCatalog.Get("license.sidebar.preview_detail")
                : LanguageCatalog.Format("license.sidebar.trial_detail", GetDisplayedTrialRemaining());

        TrialCountdownPanel.Visibility = showTrial ? Visibility.Visible : Visibility.Collapsed;
        if (showTrial)
        {
            int trialLimit = GetDisplayedTrialLimit();
            int trialRemaining = GetDisplayedTrialRemaining();
            TrialCountdownLabelText.Text = LanguageCatalog.Get("license.trial_counter.label");
            TrialRemainingNumberText.Text = trialRemaining.ToString();
            TrialRemainingUnitText.Text = LanguageCatalog.Get("license.trial_counter.unit");
            TrialCountdownMetaText.Text = LanguageCatalog.Format("license.trial_counter.meta", trialRemaining, trialLimit);
            TrialCountdownProgressBar.Value = trialLimit > 0 ? trialRemaining * 100.0 / trialLimit : 0;
        }

        ActivateLicenseButton.Content = _licenseSnapshot.IsActivated ? LanguageCatalog.Get("license.button.deactivate") : LanguageCatalog.Get("license.button.enter_key");
        UpgradeButton.Content = _licenseSnapshot.IsActivated ? LanguageCatalog.Get("license.button.support") : LanguageCatalog.Get("license.button.upgrade");
    }

    /// <summary>
    /// Has three outcomes: a remaining-of-limit countdown while on trial, the full text when
    /// activated, and the trial text when a preview build bypasses the trial.
    /// </summary>
    private string GetWindowLicenseSummaryText()
    {
        if (!_licenseSnapshot.IsActivated && !LocalPreviewBuildBypassesTrial)
        {
            int trialLimit = GetDisplayedTrialLimit();
            int trialRemaining = GetDisplayedTrialRemaining();
            return LanguageCatalog.Format("license.window.trial_countdown", trialRemaining, trialLimit);
        }

        return _licenseSnapshot.IsActivated
            ? LanguageCatalog.Get("license.window.full")
            : LanguageCatalog.Get("license.window.trial");
    }

    private void UpdateWindowLicenseBadgeStyle()
    {
        bool isPro = _licenseSnapshot.IsActivated; // Only show "Pro" if license is activated
        // FindResource throws if a key is missing, so all four style keys must exist in the
        // window's resources.
        WindowLicenseStatusBadgeBorder.Style = (Style)FindResource(isPro ? "WindowTitleProBadgeBorderStyle" : "WindowTitleBadgeBorderStyle");
        WindowLicenseStatusText.Style = (Style)FindResource(isPro ? "WindowTitleProBadgeTextStyle" : "WindowTitleBadgeTextStyle");
        WindowLicenseProMark.Visibility = isPro ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Falls back to 20 when the snapshot's limit is zero or negative. This also means the division
    /// in UpdateLicenseUi never sees a zero limit.
    /// </summary>
    private int GetDisplayedTrialLimit()
    {
        return _licenseSnapshot.TrialLimit > 0 ? _licenseSnapshot.TrialLimit : 20;
    }

    /// <summary>
    /// Clamps to the displayed limit, so 25 remaining against a limit of 20 shows 20, and -3 shows
    /// 0.
    /// </summary>
    private int GetDisplayedTrialRemaining()
    {
        return Math.Clamp(_licenseSnapshot.TrialRemaining, 0, GetDisplayedTrialLimit());
    }

    /// <summary>
    /// The source is chosen in order of precedence: a finished scan result first, then scan preview
    /// records, then the selected path or file selection.
    /// </summary>
    private void UpdateSidebarLibrarySummary()
    {
        if (_scanResult is not null)
        {
            // Path.GetFileName returns an empty string for a drive root such as C:\, and in that
            // case the full source path is shown. The track count comes from TotalFiles, not from
            // the grid rows.
            SidebarSourceText.Text = HasSelection() ? BuildSelectedSourceSummaryText() : Path.GetFileName(_scanResult.SourcePath) is { Length: > 0 } sourceName ? sourceName : _scanResult.SourcePath;
            SidebarTrackCountText.Text = _scanResult.TotalFiles.ToString();
            SidebarIssueCountText.Text = _scanIssueCount.ToString();
            return;
        }

        if (_scanPreviewRecords.Count > 0)
        {
            SidebarSourceText.Text = !string.IsNullOrWhiteSpace(_selectedPath)
                ? Path.GetFileName(_selectedPath!)
                : LanguageCatalog.Format("sidebar.scanned_tracks", _scanPreviewRecords.Count);
            SidebarTrackCountText.Text = _scanPreviewRecords.Count.ToString();
            SidebarIssueCountText.Text = _scanIssueCount.ToString();
            return;
        }

        SidebarSourceText.Text = !string.IsNullOrWhiteSpace(_selectedPath)
            ? Path.GetFileName(_selectedPath!)
            : HasSelection()
                ? BuildSelectedSourceSummaryText()
                : LanguageCatalog.Get("sidebar.no_music_folder_loaded");

        // Without a scan, the issue count is always shown as 0.
        SidebarTrackCountText.Text = _selectedFiles.Count > 0 ? _selectedFiles.Count.ToString() : "0";
        SidebarIssueCountText.Text = "0";
    }

    /// <summary>
    /// Removes duplicates through LibraryRecordPathHelper, applies only the category filter and not
    /// the search text, and numbers the rows after filtering. For example, if 2 of 5 files match,
    /// they get indices 1 and 2.
    /// </summary>
    private List<IssueRow> BuildLibraryRows(Core.Models.IssueCategory? category = null)
    {
        var sourceFiles = LibraryRecordPathHelper.BuildUniqueRecordList(GetCurrentLibrarySourceRecords());
        if (sourceFiles.Count == 0)
            return new List<IssueRow>();

        return sourceFiles
            .Where(file => MatchesLibraryIssueScope(file, category))
            .Select((file, index) => BuildIssueRow(file, index + 1))
            .ToList();
    }

    /// <summary>
    /// A null category matches every record. Otherwise the record needs at least one current issue
    /// in that category, and attempted categories are ignored here, unlike in HasVisibleScanIssue.
    /// </summary>
    private bool MatchesLibraryIssueScope(Core.Models.MusicFileRecord record, Core.Models.IssueCategory? category = null)
    {
        var presentationRecord = GetPresentationRecord(record, record.FilePath);
        return category is null || presentationRecord.Issues.Any(issue => issue.Category == category);
    }

    private bool HasActionableRepairItems(Core.Models.MusicFileRecord record)
    {
        var stats = GetTrackRepairStatistics(record, record.FilePath);
        return stats.HasRepairActions;
    }

    private bool HasActionableCleanupItems(Core.Models.MusicFileRecord record)
    {
        var stats = GetTrackRepairStatistics(record, record.FilePath);
        return stats.HasCleanupActions;
    }

    /// <summary>
    /// Looks up live status and repair state by exact path. When a repair state exists but no
    /// completed action types remain visible, the badge and message come from the stored repair
    /// state instead of the recomputed presentation record. Every row starts with
    /// SharedPlaceholderCover.
    /// </summary>
    private IssueRow BuildIssueRow(Core.Models.MusicFileRecord file, int displayIndex)
    {
        _liveTrackStatuses.TryGetValue(file.FilePath, out var liveStatus);
        _repairDisplayStates.TryGetValue(file.FilePath, out var repairDisplayState);
        var presentationRecord = GetPresentationRecord(file, file.FilePath);
        var visibleCompletedActionTypes = GetTrackVisibleActionTypes(file, file.FilePath);
        bool shouldHideCompletedStatus = repairDisplayState is not null && visibleCompletedActionTypes.Count == 0;
        string problemBadgeText = shouldHideCompletedStatus
            ? repairDisplayState.ProblemBadgeText
            : LibraryPresentationFormatter.GetProblemBadgeText(presentationRecord);
        var problemBadgeBackground = shouldHideCompletedStatus
            ? repairDisplayState.ProblemBadgeBackground
            : LibraryPresentationFormatter.GetProblemBadgeBackground(presentationRecord);
        var problemBadgeBorder = shouldHideCompletedStatus
            ? repairDisplayState.ProblemBadgeBorder
            : LibraryPresentationFormatter.GetProblemBadgeBorder(presentationRecord);
        var problemBadgeForeground = shouldHideCompletedStatus
            ? repairDisplayState.ProblemBadgeForeground
            : LibraryPresentationFormatter.GetProblemBadgeForeground(presentationRecord);
        string issueMessage = BuildIssueMessageWithRepairState(
            repairDisplayState,
            shouldHideCompletedStatus,
            LibraryPresentationFormatter.BuildDetailedIssueText(presentationRecord, _folderOrganizationSettings));
        // The bitrate is formatted only when it is positive. Missing year, track or disc numbers
        // give empty strings, and a missing live status gives empty text on a transparent brush.
        return new IssueRow(
            displayIndex,
            file,
            file.FilePath,
            file.FileName,
            FormatTitleColumn(file),
            FormatOptionalColumn(file.Artist),
            FormatOptionalColumn(file.Album),
            FormatDurationColumn(file.Duration),
            FormatOptionalColumn(file.AlbumArtist),
            FormatOptionalColumn(file.Genre),
            file.Year?.ToString() ?? string.Empty,
            file.TrackNumber?.ToString() ?? string.Empty,
            file.DiscNumber?.ToString() ?? string.Empty,
            file.AudioBitrateKbps is > 0 ? LanguageCatalog.Format("general.unit.kbps", file.AudioBitrateKbps) : string.Empty,
            FormatFileSizeColumn(file.FileSizeBytes),
            FormatYesNoColumn(file.HasLyrics),
            FormatCoverColumn(file),
            FormatModifiedColumn(file.LastModifiedUtc),
            BuildLibrarySearchKeywords(file, problemBadgeText, issueMessage),
            SharedPlaceholderCover,
            problemBadgeText,
            problemBadgeBackground,
            problemBadgeBorder,
            problemBadgeForeground,
            issueMessage,
            liveStatus?.Text ?? string.Empty,
            liveStatus?.Foreground ?? Brushes.Transparent);
    }

    /// <summary>
    /// Blank values become empty strings, and everything else is trimmed.
    /// </summary>
    private static string FormatOptionalColumn(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
    }

    /// <summary>
    /// Without a title, the file name without its extension is used, so Song.flac shows as Song.
    /// </summary>
    private static string FormatTitleColumn(Core.Models.MusicFileRecord file)
    {
        return !string.IsNullOrWhiteSpace(file.Title)
            ? file.Title.Trim()
            : Path.GetFileNameWithoutExtension(file.FileName);
    }

    /// <summary>
    /// Joins the artist and album that are present with " - ". When both are blank, it shows the
    /// localized single-track summary.
    /// </summary>
    private static string BuildSelectedTrackMetaText(string? artist, string? album)
    {
        var parts = new[] { FormatOptionalColumn(artist), FormatOptionalColumn(album) }
            .Where(part => !string.IsNullOrWhiteSpace(part))
            .ToList();
        return parts.Count > 0 ? string.Join(" - ", parts) : LanguageCatalog.Get("selected.panel.single.summary");
    }

    /// <summary>
    /// Zero, negative or missing durations show nothing. For example, 245 seconds shows as 4:05,
    /// and 3725 seconds reaches the hour format as 1:02:05.
    /// </summary>
    private static string FormatDurationColumn(TimeSpan? duration)
    {
        if (duration is null || duration.Value <= TimeSpan.Zero)
            return string.Empty;

        return duration.Value.TotalHours >= 1
            ? duration.Value.ToString(@"h\:mm\:ss")
            : duration.Value.ToString(@"m\:ss");
    }

    /// <summary>
    /// Uses binary units. For example, 524288 bytes shows as 0.5 MB and 1610612736 bytes as 1.5 GB.
    /// Sizes of zero or less show nothing.
    /// </summary>
    private static string FormatFileSizeColumn(long fileSizeBytes)
    {
        if (fileSizeBytes <= 0)
            return string.Empty;

        const double megabyte = 1024.0 * 1024.0;
        const double gigabyte = megabyte * 1024.0;

        if (fileSizeBytes >= gigabyte)
            return $"{fileSizeBytes / gigabyte:0.##} GB";

        return $"{fileSizeBytes / megabyte:0.#} MB";
    }

    private static string FormatYesNoColumn(bool value)
    {
        return value ? LanguageCatalog.Get("general.yes") : LanguageCatalog.Get("general.no");
    }

    /// <summary>
    /// Shows No without cover art, the dimensions such as 600x600 when both are known, and Yes when
    /// the art exists but its size is unknown.
    /// </summary>
    private static string FormatCoverColumn(Core.Models.MusicFileRecord file)
    {
        if (!file.HasCoverArt)
            return LanguageCatalog.Get("general.no");

        return file.CoverWidth > 0 && file.CoverHeight > 0
            ? $"{file.CoverWidth}x{file.CoverHeight}"
            : LanguageCatalog.Get("general.yes");
    }

    /// <summary>
    /// The timestamp is converted to local time before formatting, so the date shown can differ
    /// from the UTC date.
    /// </summary>
    private static string FormatModifiedColumn(DateTimeOffset? modifiedUtc)
    {
        return modifiedUtc?.ToLocalTime().ToString("yyyy-MM-dd") ?? string.Empty;
    }

    /// <summary>
    /// The issue filter is checked first. The search runs only when the search text is not blank.
    /// </summary>
    private bool MatchesCurrentLibraryView(MusicFileRecord record, IssueRow row)
    {
        if (!MatchesLibraryIssueScope(record, _activeIssueFilter))
            return false;

        return string.IsNullOrWhiteSpace(_librarySearchText) || MatchesLibrarySearch(row, _librarySearchText);
    }

    /// <summary>
    /// Non-blank values are joined with newlines. The folder path and issue texts are included, so
    /// a search can match a folder name or a problem description as well as tags.
    /// </summary>
    private static string BuildLibrarySearchKeywords(Core.Models.MusicFileRecord file, string problemBadgeText, string issueMessage)
    {
        string folderPath = Path.GetDirectoryName(file.FilePath) ?? string.Empty;
        var values = new[]
        {
            file.Title,
            file.Artist,
            file.Album,
            file.AlbumArtist,
            file.Genre,
            file.Year?.ToString(),
            file.TrackNumber?.ToString(),
            file.DiscNumber?.ToString(),
            file.FileName,
            folderPath,
            problemBadgeText,
            issueMessage
        };

        return string.Join('\n', values.Where(value => !string.IsNullOrWhiteSpace(value)));
    }

    /// <summary>
    /// With no repair state, the computed message is returned. A completed state returns its stored
    /// message. A state that needs manual review puts its message first, then a blank line, then
    /// the computed message, unless the computed message is blank.
    /// </summary>
    private static string BuildIssueMessageWithRepairState(RepairDisplayState? repairDisplayState, bool useCompletedDisplayState, string issueMessage)
    {
        if (repairDisplayState is null)
            return issueMessage;

        if (useCompletedDisplayState)
            return repairDisplayState.IssueMessage;

        if (!repairDisplayState.RequiresManualReview)
            return issueMessage;

        return string.IsNullOrWhiteSpace(issueMessage)
            ? repairDisplayState.IssueMessage
            : string.Join(Environment.NewLine + Environment.NewLine, repairDisplayState.IssueMessage, issueMessage);
    }

    /// <summary>
    /// Returns null unless a scan result exists and exactly one row is selected.
    /// </summary>
    private MusicFileRecord? GetSelectedLibraryRecord()
    {
        if (_scanResult is null)
            return null;

        if (IssueDetailsGrid.SelectedItems.Count != 1 || IssueDetailsGrid.SelectedItem is not IssueRow row)
            return null;

        return GetLibraryRecordForRow(row);
    }

    /// <summary>
    /// Prefers the record attached to the row. Otherwise it searches the scan result's files one by
    /// one, comparing paths case-insensitively.
    /// </summary>
    private MusicFileRecord? GetLibraryRecordForRow(IssueRow row)
    {
        if (row.SourceRecord is not null)
            return row.SourceRecord;

        if (_scanResult is null)
            return null;

        return _scanResult.Files.FirstOrDefault(file =>
            string.Equals(file.FilePath, row.FilePath, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Needs an exact key match in _libraryRowsByPath. The grid is scrolled before it takes focus,
    /// and the selected-track panel is refreshed to match the new single selection.
    /// </summary>
    private void SelectLibraryRowByPath(string filePath)
    {
        if (!_libraryRowsByPath.TryGetValue(filePath, out var row))
            return;

        IssueDetailsGrid.SelectedItems.Clear();
        IssueDetailsGrid.SelectedItem = row;
        IssueDetailsGrid.ScrollIntoView(row);
        IssueDetailsGrid.Focus();
        UpdateSelectedTrackPanel();
    }
}
