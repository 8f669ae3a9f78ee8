/*
 * Keeps library scan metrics, the duplicate-review card, quick-repair plan rows and template
 * checks in step with the current scan, and updates library rows after repairs or tag edits.
 * RebuildScanMetrics recomputes the repair statistics, the duplicate groups and the per-action
 * candidate counts from the current source records. EnsureScanMetrics rebuilds only when the
 * statistics cache is null, and InvalidateScanMetrics nulls the caches so the next Ensure call
 * recomputes. After a repair session, each item is refreshed in turn and its row re-keyed under
 * its resolved path. The selection is then replaced and saved, metrics rebuilt and views updated,
 * and only after that is the saved selection restored.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using MusicCleaner.Core.Models;
using MusicCleaner.Core.Parsing;
using MusicCleaner.Core.Services;
using MusicCleaner.Localization;

namespace MusicCleaner;

public partial class MainWindow : Window
{
    /// <summary>
    /// The card is always made visible. Only its enabled state, tooltip, texts and style depend on
    /// whether any duplicate groups were counted. The method returns without changes while the
    /// button field is null, although it also writes to other named elements.
    /// </summary>
    private void UpdateDuplicateReviewEntry()
    {
        if (LibraryDuplicateReviewButton == null)
        {
            return;
        }

        // _duplicateReviewGroupCount is set by RebuildScanMetrics and stays 0 when duplicate
        // checking is off, so the card then takes the empty branch below.
        var hasDuplicateRiskFiles = _duplicateReviewGroupCount > 0;

        LibraryDuplicateReviewButton.Visibility = Visibility.Visible;
        LibraryDuplicateReviewButton.IsEnabled = hasDuplicateRiskFiles;
        LibraryDuplicateReviewButton.ToolTip = LanguageCatalog.Get(hasDuplicateRiskFiles
            ? "queue.card.tooltip.duplicates"
            : "queue.card.tooltip.duplicates_disabled");
        FindDuplicateSongsButton.Content = hasDuplicateRiskFiles
            ? LanguageCatalog.Format("duplicates.entry.button_count", _duplicateReviewGroupCount)
            : LanguageCatalog.Get("duplicates.entry.button");
        // The results-page button copies the main button's content, so the main button must be set
        // first.
        ResultsFindDuplicateSongsButton.Content = FindDuplicateSongsButton.Content;

        if (!hasDuplicateRiskFiles)
        {
            LibraryDuplicateReviewTitleText.Text = LanguageCatalog.Get("duplicates.summary.title");
            LibraryDuplicateReviewCountText.Text = LanguageCatalog.Format("duplicates.summary.count", 0);
            // With no scan result the empty card reads as not yet run. With a result and zero
            // groups it reads as finished, and isComplete below switches the style to match.
            LibraryDuplicateReviewHintText.Text = _scanResult == null
                ? LanguageCatalog.Get("duplicates.summary.hint")
                : LanguageCatalog.Get("queue.card.duplicates_complete");
            LibraryDuplicateReviewActionText.Text = _scanResult == null
                ? LanguageCatalog.Get("queue.card.action.duplicates_disabled")
                : LanguageCatalog.Get("queue.card.action.duplicates_complete");
            UpdateQueueActionCardStyle(
                isComplete: _scanResult != null,
                border: LibraryDuplicateReviewCardBorder,
                label: LibraryDuplicateReviewTitleText,
                pill: LibraryDuplicateReviewCountText,
                detail: LibraryDuplicateReviewHintText,
                action: LibraryDuplicateReviewActionText,
                iconBorder: LibraryDuplicateReviewIconBorder,
                iconText: LibraryDuplicateReviewArrowText,
                defaultBackground: Color.FromRgb(251, 249, 244),
                defaultBorder: Color.FromRgb(230, 224, 210),
                defaultLabel: Color.FromRgb(122, 116, 102),
                defaultPrimary: Color.FromRgb(74, 80, 78),
                defaultSecondary: Color.FromRgb(124, 122, 114),
                defaultIconBackground: Color.FromRgb(241, 238, 230));
            return;
        }

        LibraryDuplicateReviewTitleText.Text = LanguageCatalog.Get("duplicates.summary.title");
        LibraryDuplicateReviewCountText.Text = LanguageCatalog.Format("duplicates.summary.count", _duplicateReviewGroupCount);
        LibraryDuplicateReviewHintText.Text = BuildDuplicateReviewHintText();
        LibraryDuplicateReviewActionText.Text = LanguageCatalog.Get("queue.card.action.duplicates");
        // Same default palette as the empty branch, but isComplete is false whenever groups exist.
        UpdateQueueActionCardStyle(
            isComplete: false,
            border: LibraryDuplicateReviewCardBorder,
            label: LibraryDuplicateReviewTitleText,
            pill: LibraryDuplicateReviewCountText,
            detail: LibraryDuplicateReviewHintText,
            action: LibraryDuplicateReviewActionText,
            iconBorder: LibraryDuplicateReviewIconBorder,
            iconText: LibraryDuplicateReviewArrowText,
            defaultBackground: Color.FromRgb(251, 249, 244),
            defaultBorder: Color.FromRgb(230, 224, 210),
            defaultLabel: Color.FromRgb(122, 116, 102),
            defaultPrimary: Color.FromRgb(74, 80, 78),
            defaultSecondary: Color.FromRgb(124, 122, 114),
            defaultIconBackground: Color.FromRgb(241, 238, 230));
    }

    /// <summary>
    /// Returns the same generic hint key whatever the group count is.
    /// </summary>
    private string BuildDuplicateReviewHintText()
    {
        return LanguageCatalog.Get("duplicates.summary.hint");
    }

    /// <summary>
    /// Reads the count cached by RebuildScanMetrics. If the key is missing, as after a rebuild over
    /// an empty list, it builds a preview over all scanned files. Without a scan result it returns
    /// 0, even when preview records exist.
    /// </summary>
    private int GetRepairCandidateCount(RepairActionType actionType)
    {
        if (_scanResult == null)
        {
            return 0;
        }

        return _repairCandidateCounts.TryGetValue(actionType, out var count)
            ? count
            : GetRepairCandidateCount(actionType, _scanResult.Files);
    }

    /// <summary>
    /// Counts distinct file paths in the preview, ignoring case, so a file with several preview
    /// items counts once. For example, items for "A.mp3", "a.MP3" and "B.mp3" give 2. A null
    /// preview gives 0.
    /// </summary>
    private int GetRepairCandidateCount(RepairActionType actionType, IReadOnlyList<MusicFileRecord> records)
    {
        var preview = BuildRepairPreview(actionType, records, false, null);
        if (preview == null)
        {
            return 0;
        }

        return preview.Items
            .Select(item => item.FilePath)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count();
    }

    /// <summary>
    /// Fixed list of seven actions. Its order sets the order of the quick-repair plan rows.
    /// </summary>
    private static IReadOnlyList<RepairActionType> GetConfigurableQuickRepairActions()
    {
        return
        [
            RepairActionType.FixId3Info,
            RepairActionType.RefreshSongInfo,
            RepairActionType.FixLyrics,
            RepairActionType.UpgradeCoverArt,
            RepairActionType.NormalizeVolume,
            RepairActionType.RenameFiles,
            RepairActionType.OrganizeLibrary
        ];
    }

    /// <summary>
    /// Every row starts selected. Rows whose planned count is 0 are dropped, so the list is empty
    /// when no action applies to any record.
    /// </summary>
    private List<QuickRepairPlanRow> BuildQuickRepairPlanRows(IReadOnlyList<MusicFileRecord> records)
    {
        return GetConfigurableQuickRepairActions()
            .Select(action => new QuickRepairPlanRow(
                action,
                RepairActionPresentation.GetQuickRepairActionLabel(action),
                RepairActionPresentation.GetQuickRepairActionDescription(action),
                GetQuickRepairPlannedActionCount(action, records),
                IsOrganizationAction(action),
                isSelected: true))
            .Where(row => row.Count > 0)
            .ToList();
    }

    /// <summary>
    /// Records are deduplicated by path first, so each record adds at most 1 per action and the
    /// total never exceeds the number of unique records.
    /// </summary>
    private int GetQuickRepairPlannedActionCount(RepairActionType actionType, IEnumerable<MusicFileRecord> records)
    {
        var totalCount = 0;
        foreach (var record in LibraryRecordPathHelper.BuildUniqueRecordList(records))
        {
            if (GetQuickRepairPlannedActionTypes(record).Contains(actionType))
            {
                totalCount++;
            }
        }

        return totalCount;
    }

    /// <summary>
    /// Uses the record's own FilePath as the resolved path for the lookup.
    /// </summary>
    private IReadOnlySet<RepairActionType> GetQuickRepairPlannedActionTypes(MusicFileRecord record)
    {
        return GetTrackActionableActionTypes(record, record.FilePath);
    }

    /// <summary>
    /// These two actions are flagged as organization rows in the plan and form the Organize bucket
    /// in GetSuggestedActionCounts.
    /// </summary>
    private static bool IsOrganizationAction(RepairActionType actionType)
    {
        return actionType is RepairActionType.RenameFiles or RepairActionType.OrganizeLibrary;
    }

    /// <summary>
    /// RefreshSongInfo is not in either bucket, so Total comes from the snapshot and may exceed Cleanup
    /// plus Organize.
    /// </summary>
    private (int Cleanup, int Organize, int Total) GetSuggestedActionCounts(IReadOnlyList<MusicFileRecord>? records = null)
    {
        var snapshot = GetLibraryRepairStatistics(records);
        // Per-action track counts are summed, so one track needing both FixId3Info and FixLyrics
        // adds 2 to Cleanup.
        var cleanupCount = snapshot.ActionableTrackCounts[RepairActionType.FixId3Info]
                        + snapshot.ActionableTrackCounts[RepairActionType.FixLyrics]
                        + snapshot.ActionableTrackCounts[RepairActionType.UpgradeCoverArt]
                        + snapshot.ActionableTrackCounts[RepairActionType.NormalizeVolume];
        var organizeCount = snapshot.ActionableTrackCounts[RepairActionType.RenameFiles]
                         + snapshot.ActionableTrackCounts[RepairActionType.OrganizeLibrary];
        return (
            cleanupCount,
            organizeCount,
            snapshot.TotalSuggestedChanges);
    }

    /// <summary>
    /// All counters and both caches are reset first. The statistics are stored even for an empty
    /// record list, so EnsureScanMetrics does not rebuild again. In that case the issue count and
    /// duplicate count stay 0 and _repairCandidateCounts stays empty.
    /// </summary>
    private void RebuildScanMetrics()
    {
        _repairCandidateCounts.Clear();
        _scanIssueCount = 0;
        _duplicateReviewGroupCount = 0;
        _libraryRepairStatisticsCache = null;
        _duplicateReviewGroupsCache = null;

        var records = GetCurrentLibrarySourceRecords();
        var snapshot = GetLibraryRepairStatistics(records);
        _libraryRepairStatisticsCache = snapshot;
        if (records.Count == 0)
        {
            return;
        }

        _scanIssueCount = snapshot.TracksWithScannedIssues;
        // Duplicate groups are computed only when the setting is on. Otherwise the groups cache
        // stays null and the count stays 0.
        if (_importCheckSettings.CheckDuplicateSongs)
        {
            _duplicateReviewGroupsCache = DuplicateDetectionService.FindDuplicateGroups(records);
            _duplicateReviewGroupCount = _duplicateReviewGroupsCache.Count;
        }

        // Copies the count for every enum value, so after a rebuild over a non-empty list
        // GetRepairCandidateCount never falls back to building a preview.
        foreach (var actionType in Enum.GetValues<RepairActionType>())
        {
            _repairCandidateCounts[actionType] = snapshot.ActionableTrackCounts[actionType];
        }
    }

    /// <summary>
    /// Rebuilds only when the statistics cache is null. A non-null cache is trusted as current.
    /// </summary>
    private void EnsureScanMetrics()
    {
        if (_libraryRepairStatisticsCache == null)
        {
            RebuildScanMetrics();
        }
    }

    /// <summary>
    /// Clears only the two caches. The candidate counts, issue count and duplicate count keep their
    /// old values until EnsureScanMetrics or another caller rebuilds.
    /// </summary>
    private void InvalidateScanMetrics()
    {
        _libraryRepairStatisticsCache = null;
        _duplicateReviewGroupsCache = null;
    }

    private IReadOnlyList<DuplicateMatchGroup> GetDuplicateReviewGroups(IReadOnlyList<MusicFileRecord> records)
    {
        if (!_importCheckSettings.CheckDuplicateSongs || records.Count == 0)
        {
            return Array.Empty<DuplicateMatchGroup>();
        }

        // The cache is reused only when records is the same list instance as _scanResult.Files,
        // the list it was built from. Any other list, including the preview records, is searched
        // again.
        if (_scanResult != null
            && ReferenceEquals(records, _scanResult.Files)
            && _duplicateReviewGroupsCache != null)
        {
            return _duplicateReviewGroupsCache;
        }

        return DuplicateDetectionService.FindDuplicateGroups(records);
    }

    private IReadOnlyList<MusicFileRecord> GetCurrentLibrarySourceRecords()
    {
        // Scan result files take precedence. The preview records are used only while no scan
        // result exists.
        return _scanResult != null ? _scanResult.Files : _scanPreviewRecords;
    }

    private bool TryGetValidatedRenameTemplate(bool showMessage, out string template)
    {
        // The out value holds the trimmed template even when validation fails. The checks run in
        // order (empty, unknown tokens, no supported token), and the first failure returns false.
        template = _renameTemplate.Trim();

        if (string.IsNullOrWhiteSpace(template))
        {
            if (showMessage)
            {
                AppMessageBox.Show(
                    this,
                    LanguageCatalog.Get("rename.template.validation.empty.body"),
                    LanguageCatalog.Get("rename.template.validation.empty.title"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }

            return false;
        }

        var unknownTokens = FileNameHeuristics.GetUnknownTemplateTokens(template);
        if (unknownTokens.Count > 0)
        {
            if (showMessage)
            {
                AppMessageBox.Show(
                    this,
                    LanguageCatalog.Format(
                        "rename.template.validation.unknown.body",
                        string.Join(", ", unknownTokens.Select(token => $"{{{token}}}"))),
                    LanguageCatalog.Get("rename.template.validation.unknown.title"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }

            return false;
        }

        if (!FileNameHeuristics.TemplateContainsSupportedToken(template))
        {
            if (showMessage)
            {
                AppMessageBox.Show(
                    this,
                    LanguageCatalog.Get("rename.template.validation.tokenless.body"),
                    LanguageCatalog.Get("rename.template.validation.tokenless.title"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }

            return false;
        }

        return true;
    }

    private bool TryGetValidatedFolderOrganizationSettings(bool showMessage, out FolderOrganizationSettings settings)
    {
        // Trimmed values are taken first, and a blank root becomes null, meaning no target root is
        // set.
        var template = _folderOrganizationSettings.Template.Trim();
        var root = string.IsNullOrWhiteSpace(_folderOrganizationSettings.TargetRootFolderPath)
            ? null
            : _folderOrganizationSettings.TargetRootFolderPath.Trim();

        // The out settings are filled before any check, so callers receive the trimmed values even
        // when false is returned.
        settings = new FolderOrganizationSettings
        {
            Template = template,
            TargetRootFolderPath = root,
            DeleteEmptySourceFoldersAfterOrganizing = _folderOrganizationSettings.DeleteEmptySourceFoldersAfterOrganizing
        };

        if (string.IsNullOrWhiteSpace(template))
        {
            if (showMessage)
            {
                AppMessageBox.Show(
                    this,
                    LanguageCatalog.Get("folder.template.validation.empty.body"),
                    LanguageCatalog.Get("folder.template.validation.empty.title"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }

            return false;
        }

        var unknownTokens = FileNameHeuristics.GetUnknownTemplateTokens(template);
        if (unknownTokens.Count > 0)
        {
            if (showMessage)
            {
                AppMessageBox.Show(
                    this,
                    LanguageCatalog.Format(
                        "folder.template.validation.unknown.body",
                        string.Join(", ", unknownTokens.Select(token => $"{{{token}}}"))),
                    LanguageCatalog.Get("folder.template.validation.unknown.title"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }

            return false;
        }

        if (!FileNameHeuristics.TemplateContainsSupportedToken(template))
        {
            if (showMessage)
            {
                AppMessageBox.Show(
                    this,
                    LanguageCatalog.Get("folder.template.validation.tokenless.body"),
                    LanguageCatalog.Get("folder.template.validation.tokenless.title"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }

            return false;
        }

        // Only a non-blank root is normalized. Path.GetFullPath turns a relative root into an
        // absolute one against the current directory, and any exception it throws is reported as
        // an invalid root.
        if (!string.IsNullOrWhiteSpace(root))
        {
            try
            {
                // A new settings instance replaces the earlier one so that the absolute root is
                // returned. Template and delete flag are carried over unchanged.
                settings = new FolderOrganizationSettings
                {
                    Template = settings.Template,
                    TargetRootFolderPath = Path.GetFullPath(root),
                    DeleteEmptySourceFoldersAfterOrganizing = settings.DeleteEmptySourceFoldersAfterOrganizing
                };
            }
            catch
            {
                if (showMessage)
                {
                    AppMessageBox.Show(
                        this,
                        LanguageCatalog.Get("folder.template.validation.root_invalid.body"),
                        LanguageCatalog.Get("folder.template.validation.root_invalid.title"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }

                return false;
            }
        }

        return true;
    }

    private async Task RefreshSessionLibraryAfterRepairAsync(
        IReadOnlyList<RepairSessionItem> repairItems,
        IReadOnlyList<string>? originalSelectionPaths = null,
        LibrarySelectionRestoreContext? selectionRestoreContext = null)
    {
        // Without a scan result or any items, only the selected-track panel is refreshed.
        if (_scanResult == null || repairItems.Count == 0)
        {
            UpdateSelectedTrackPanel();
            return;
        }

        // Selection is restored only when there are original paths and a restore context. Visible
        // positions are recorded before any row changes.
        var shouldRestoreSelection = originalSelectionPaths is { Count: > 0 }
            && selectionRestoreContext != null;
        if (shouldRestoreSelection)
        {
            RememberVisibleLibraryPositions();
        }

        // Items are awaited one at a time in list order, so each item sees the row keys and source
        // records left by the items before it.
        foreach (var item in repairItems)
        {
            await ApplyRepairSessionItemAsync(item);
        }

        NormalizeCurrentScanResultFiles("repair_session_refresh");
        // Renamed and moved files stay selected and saved under their new paths, so Refresh and
        // the next start still find them.
        _selectedFiles = _scanResult.Files.Select(static record => record.FilePath).ToList();
        SaveCurrentLibrarySession();

        // Metrics are rebuilt from the updated records before the view, availability and summary
        // updates that follow.
        RebuildScanMetrics();
        RefreshCurrentLibraryView();
        UpdateRepairAvailability();
        UpdateSidebarLibrarySummary();
        UpdateQuickRepairCallToAction();
        UpdateLibrarySummaryDisplay(_libraryItems.Count);
        UpdateLibraryWorkbenchSummaryText3(_libraryItems.Count);
        UpdateLibraryFooterDisplay(_libraryItems.Count);

        if (shouldRestoreSelection)
        {
            // Each item contributes its target path when one is set, otherwise its result file
            // path, followed by the original selection. For example, a.mp3 renamed to b.mp3 with
            // selection [a.mp3] yields b.mp3 then a.mp3 before BuildDistinctPaths merges them.
            var resultingPaths = LibrarySelectionRestoreService.BuildDistinctPaths(
                repairItems
                    .Select(item => string.IsNullOrWhiteSpace(item.Result.TargetFilePath)
                        ? item.Result.FilePath
                        : item.Result.TargetFilePath)
                    .Concat(originalSelectionPaths!));

            RememberPinnedLibraryPosition(resultingPaths, originalSelectionPaths!, selectionRestoreContext!);
            TryReselectLibraryRows(resultingPaths, selectionRestoreContext!);
        }

        RefreshActionState();
        UpdateSelectedTrackPanel();
    }

    private async Task ApplyRepairSessionItemAsync(RepairSessionItem item)
    {
        var refreshed = await _libraryRecordRefreshService.RefreshAfterRepairAsync(
            CreateLibraryRecordRefreshContext(),
            item.OriginalFilePath,
            item.Result);
        // A blank resolved path leaves both the source record and the row untouched.
        if (string.IsNullOrWhiteSpace(refreshed.ResolvedPath))
        {
            return;
        }

        // A fallback record is built only when the rescan produced nothing. It then replaces the
        // source record stored under the original path.
        var effectiveRecord = refreshed.RescannedRecord == null
            ? BuildFallbackRecordAfterResolvedRepair(item, refreshed.CurrentRecord, refreshed.ResolvedPath)
            : null;
        if (effectiveRecord != null)
        {
            ReplaceLibrarySourceRecord(item.OriginalFilePath, effectiveRecord);
        }

        // The row is looked up by the original path first, then by the resolved path. If neither
        // matches, the row is not updated.
        if (!_libraryRowsByPath.TryGetValue(item.OriginalFilePath, out var row)
            && !_libraryRowsByPath.TryGetValue(refreshed.ResolvedPath, out row))
        {
            return;
        }

        // Record precedence: rescanned record, then fallback, then the current record, then one
        // built from the row itself.
        var record = refreshed.RescannedRecord ?? effectiveRecord ?? refreshed.CurrentRecord ?? BuildFallbackRecord(row);
        UpdateIssueRowFromRecord(row, record, refreshed.ResolvedPath);
    }

    private async Task RefreshEditedLibraryRecordsAsync(
        IReadOnlyList<string> editedPaths,
        IReadOnlyList<string>? originalSelectionPaths = null,
        LibrarySelectionRestoreContext? selectionRestoreContext = null)
    {
        if (_scanResult == null || editedPaths.Count == 0)
        {
            UpdateSelectedTrackPanel();
            return;
        }

        // Blank paths are dropped and duplicates removed, ignoring case. If nothing remains, only
        // the track panel is refreshed.
        var uniquePaths = editedPaths
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (uniquePaths.Count == 0)
        {
            UpdateSelectedTrackPanel();
            return;
        }

        var shouldRestoreSelection = originalSelectionPaths is { Count: > 0 }
            && selectionRestoreContext != null;
        if (shouldRestoreSelection)
        {
            RememberVisibleLibraryPositions();
        }

        // Edited files keep their paths, so each row is updated in place. Paths with no refreshed
        // record or no row are skipped. This method neither saves the session nor refreshes the
        // library view.
        foreach (var filePath in uniquePaths)
        {
            var updatedRecord = await _libraryRecordRefreshService.RefreshEditedRecordAsync(
                CreateLibraryRecordRefreshContext(),
                filePath);
            if (updatedRecord == null || !_libraryRowsByPath.TryGetValue(filePath, out var row))
            {
                continue;
            }

            UpdateIssueRowFromRecord(row, updatedRecord, filePath);
        }

        RebuildScanMetrics();
        UpdateRepairAvailability();
        UpdateSidebarLibrarySummary();
        UpdateQuickRepairCallToAction();
        UpdateLibrarySummaryDisplay(_libraryItems.Count);
        UpdateLibraryWorkbenchSummaryText3(_libraryItems.Count);
        UpdateLibraryFooterDisplay(_libraryItems.Count);

        if (shouldRestoreSelection)
        {
            // The edited paths come first, followed by the original selection, when building the
            // rows to reselect.
            var resultingPaths = LibrarySelectionRestoreService.BuildDistinctPaths(
                uniquePaths.Concat(originalSelectionPaths!));
            RememberPinnedLibraryPosition(resultingPaths, originalSelectionPaths!, selectionRestoreContext!);
            TryReselectLibraryRows(resultingPaths, selectionRestoreContext!);
        }

        RefreshActionState();
        UpdateSelectedTrackPanel();
    }

    /// <summary>
    /// A new context is built for each refresh call from the current fields. It passes the number
    /// of selected files, not the list itself.
    /// </summary>
    private LibraryRecordRefreshContext CreateLibraryRecordRefreshContext()
    {
        return new LibraryRecordRefreshContext(
            _scanResult,
            _liveTrackStatuses,
            _coverImageCache,
            _coverLoadsInFlight,
            _scanProgressMode,
            _selectedFiles.Count,
            _importCheckSettings,
            _folderOrganizationSettings,
            _renameTemplate);
    }

    private void UpdateIssueRowFromRecord(IssueRow row, MusicFileRecord record, string resolvedPath)
    {
        // When the path changes, ignoring case, the old key is removed, and the row is added again
        // under the resolved path further down.
        var previousPath = row.FilePath;
        if (!string.Equals(previousPath, resolvedPath, StringComparison.OrdinalIgnoreCase))
        {
            _libraryRowsByPath.Remove(previousPath);
        }

        // Repair state and live status are looked up under the new path, so entries kept only
        // under the old path are not found.
        _repairDisplayStates.TryGetValue(resolvedPath, out var repairState);
        _liveTrackStatuses.TryGetValue(resolvedPath, out var liveStatus);
        var presentationRecord = GetPresentationRecord(record, resolvedPath);
        var visibleActionTypes = GetTrackVisibleActionTypes(record, resolvedPath);

        row.SourceRecord = record;
        row.FilePath = resolvedPath;
        row.FileName = Path.GetFileName(resolvedPath);
        row.Title = FormatTitleColumn(record);
        row.Artist = FormatOptionalColumn(record.Artist);
        row.Album = FormatOptionalColumn(record.Album);

        // When a repair state exists and no visible action is left for the track, the badge and
        // its colors come from the repair state instead of the file's issues.
        var suppressFileProblems = repairState != null && visibleActionTypes.Count == 0;
        row.ProblemBadgeText = suppressFileProblems
            ? repairState!.ProblemBadgeText
            : LibraryPresentationFormatter.GetProblemBadgeText(presentationRecord);
        row.ProblemBadgeBackground = suppressFileProblems
            ? repairState!.ProblemBadgeBackground
            : LibraryPresentationFormatter.GetProblemBadgeBackground(presentationRecord);
        row.ProblemBadgeBorder = suppressFileProblems
            ? repairState!.ProblemBadgeBorder
            : LibraryPresentationFormatter.GetProblemBadgeBorder(presentationRecord);
        row.ProblemBadgeForeground = suppressFileProblems
            ? repairState!.ProblemBadgeForeground
            : LibraryPresentationFormatter.GetProblemBadgeForeground(presentationRecord);
        row.IssueMessage = BuildIssueMessageWithRepairState(
            repairState,
            suppressFileProblems,
            LibraryPresentationFormatter.BuildDetailedIssueText(presentationRecord, _folderOrganizationSettings));
        row.LiveStatusText = liveStatus?.Text ?? string.Empty;
        row.LiveStatusForeground = liveStatus?.Foreground ?? Brushes.Transparent;
        // The cached cover is used only if the record has cover art and the cache holds it under
        // the new path. Otherwise the shared placeholder is shown. A load is queued in either
        // case.
        row.CoverImage = record.HasCoverArt && _coverImageCache.TryGetValue(resolvedPath, out var cached)
            ? cached
            : SharedPlaceholderCover;
        _libraryRowsByPath[resolvedPath] = row;
        QueueCoverImageLoad(resolvedPath);
        // The preview path follows the row, so the track panel keeps showing the same track after
        // a rename or move.
        if (string.Equals(_selectedTrackPreviewPath, previousPath, StringComparison.OrdinalIgnoreCase))
        {
            _selectedTrackPreviewPath = resolvedPath;
        }
    }

    private MusicFileRecord? BuildFallbackRecordAfterResolvedRepair(RepairSessionItem item, MusicFileRecord? currentRecord, string resolvedPath)
    {
        // Returns null unless the result counts as clearing issues and there is a current record
        // and a resolved path. ApplyRepairSessionItemAsync then uses the current record instead.
        if (!ShouldClearIssuesFromRepairResult(item) || currentRecord == null || string.IsNullOrWhiteSpace(resolvedPath))
        {
            return null;
        }

        var categoriesToClear = GetIssueCategoriesForAction(item.ActionType);
        // Metadata is copied from the current record onto the resolved path and file name.
        var fallback = new MusicFileRecord
        {
            FilePath = resolvedPath,
            FileName = Path.GetFileName(resolvedPath),
            Title = currentRecord.Title,
            Artist = currentRecord.Artist,
            Album = currentRecord.Album,
            AlbumArtist = currentRecord.AlbumArtist,
            Year = currentRecord.Year,
            TrackNumber = currentRecord.TrackNumber,
            DiscNumber = currentRecord.DiscNumber,
            Duration = currentRecord.Duration,
            AudioBitrateKbps = currentRecord.AudioBitrateKbps,
            FileSizeBytes = currentRecord.FileSizeBytes,
            LastModifiedUtc = currentRecord.LastModifiedUtc,
            ContentHashSha256 = currentRecord.ContentHashSha256,
            MusicBrainzRecordingId = currentRecord.MusicBrainzRecordingId,
            MusicBrainzReleaseId = currentRecord.MusicBrainzReleaseId,
            HasTitleMetadata = currentRecord.HasTitleMetadata,
            HasArtistMetadata = currentRecord.HasArtistMetadata,
            HasAlbumMetadata = currentRecord.HasAlbumMetadata,
            HasLyrics = currentRecord.HasLyrics,
            HasCoverArt = currentRecord.HasCoverArt,
            CoverWidth = currentRecord.CoverWidth,
            CoverHeight = currentRecord.CoverHeight,
            HasReplayGainData = currentRecord.HasReplayGainData
        };

        // Only issues whose category is not covered by the action are kept, each copied as a new
        // issue with the same category and message.
        foreach (var issue in currentRecord.Issues)
        {
            if (!categoriesToClear.Contains(issue.Category))
            {
                fallback.Issues.Add(new MusicFileIssue
                {
                    Category = issue.Category,
                    Message = issue.Message
                });
            }
        }

        return fallback;
    }

    /// <summary>
    /// Succeeded results always clear the repaired issues; every status other than Succeeded or Skipped
    /// never does.
    /// </summary>
    private static bool ShouldClearIssuesFromRepairResult(RepairSessionItem item)
    {
        if (item.Result.Status == RepairExecutionStatus.Succeeded)
        {
            return true;
        }

        if (item.Result.Status != RepairExecutionStatus.Skipped)
        {
            return false;
        }

        // A skipped result counts as cleared only when its message equals, ordinally, the current
        // catalog text for the already-clean or already-at-target cases of these two actions.
        return item.ActionType switch
        {
            RepairActionType.RenameFiles => string.Equals(item.Result.Message, LanguageCatalog.Get("repair.filename.already_clean"), StringComparison.Ordinal)
                || string.Equals(item.Result.Message, LanguageCatalog.Get("repair.filename.already_target"), StringComparison.Ordinal),
            RepairActionType.OrganizeLibrary => string.Equals(item.Result.Message, LanguageCatalog.Get("repair.folder.already_target"), StringComparison.Ordinal),
            _ => false
        };
    }

    private void ReplaceLibrarySourceRecord(string originalPath, MusicFileRecord updatedRecord)
    {
        if (_scanResult == null)
        {
            return;
        }

        // The record is replaced by its original path, and the list is normalized right
        // afterwards.
        LibraryRecordPathHelper.ReplaceRecordByPath(_scanResult.Files, originalPath, updatedRecord);
        NormalizeCurrentScanResultFiles("replace_library_source_record");
    }
}
