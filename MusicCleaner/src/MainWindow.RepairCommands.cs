/*
 * Runs the main window's repair commands: the preview and apply buttons, the settings dialog, the
 * summary review dialogs, and keeping a working list of MusicFileRecord in step after a quick
 * repair. After a repair run, each succeeded item is rescanned from disk and its working record is
 * replaced by path. If the rescan returns nothing or throws, a fallback removes the issue
 * categories that the action addresses and sets hint flags on the record in place. Settings saved
 * from the dialog are persisted, issues are rebuilt for the current library, and completed
 * organization states are dropped when the folder template, root folder or rename template has
 * changed. The path comparisons written here ignore case.
 */
using MusicCleaner.Core.Models;
using MusicCleaner.Core.Parsing;
using MusicCleaner.Core.Services;
using MusicCleaner.Infrastructure.Scanning;
using MusicCleaner.Infrastructure.Tags;
using MusicCleaner.Localization;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace MusicCleaner;

public partial class MainWindow : Window
{
    /// <summary>
    /// For each succeeded result that moved a file, finds the first working record at the original
    /// path and puts a new record in its slot. The new record points at the target path, and its
    /// file name comes from that path. For example, original C:\a\01.mp3 with target C:\a\Song.mp3
    /// gives FilePath C:\a\Song.mp3 and FileName Song.mp3. The old record object is replaced rather
    /// than changed.
    /// </summary>
    private static void ApplyQuickRepairPathUpdates(
        IList<MusicFileRecord> workingRecords,
        IEnumerable<RepairExecutionItemResult> results)
    {
        foreach (RepairExecutionItemResult item in results)
        {
            // Skips failed items and items missing either path. It also skips items whose two
            // paths are equal ignoring case, so a case-only rename such as song.mp3 to Song.mp3
            // leaves the record as it is.
            if (item.Status != RepairExecutionStatus.Succeeded ||
                string.IsNullOrWhiteSpace(item.TargetFilePath) ||
                string.IsNullOrWhiteSpace(item.OriginalFilePath) ||
                string.Equals(item.TargetFilePath, item.OriginalFilePath, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            for (int index = 0; index < workingRecords.Count; index++)
            {
                MusicFileRecord current = workingRecords[index];
                if (!string.Equals(current.FilePath, item.OriginalFilePath, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // The values of the new record are read from this clone, except FilePath and
                // FileName, which come from the target path.
                MusicFileRecord updated = CloneWorkingRecord(current);
                updated = new MusicFileRecord
                {
                    FilePath = item.TargetFilePath!,
                    FileName = Path.GetFileName(item.TargetFilePath!),
                    Title = updated.Title,
                    Artist = updated.Artist,
                    Album = updated.Album,
                    AlbumArtist = updated.AlbumArtist,
                    Year = updated.Year,
                    TrackNumber = updated.TrackNumber,
                    DiscNumber = updated.DiscNumber,
                    Duration = updated.Duration,
                    AudioBitrateKbps = updated.AudioBitrateKbps,
                    FileSizeBytes = updated.FileSizeBytes,
                    LastModifiedUtc = updated.LastModifiedUtc,
                    ContentHashSha256 = updated.ContentHashSha256,
                    MusicBrainzRecordingId = updated.MusicBrainzRecordingId,
                    MusicBrainzReleaseId = updated.MusicBrainzReleaseId,
                    HasConfirmedOnlineSongInfo = updated.HasConfirmedOnlineSongInfo,
                    HasTitleMetadata = updated.HasTitleMetadata,
                    HasArtistMetadata = updated.HasArtistMetadata,
                    HasAlbumMetadata = updated.HasAlbumMetadata,
                    HasLyrics = updated.HasLyrics,
                    HasCoverArt = updated.HasCoverArt,
                    CoverWidth = updated.CoverWidth,
                    CoverHeight = updated.CoverHeight,
                    HasReplayGainData = updated.HasReplayGainData
                };

                // Issues are copied into new MusicFileIssue objects, so the new record shares no
                // issue instances with the record it replaces.
                foreach (MusicFileIssue issue in current.Issues)
                {
                    updated.Issues.Add(new MusicFileIssue
                    {
                        Category = issue.Category,
                        Message = issue.Message
                    });
                }

                workingRecords[index] = updated;
                // Only the first record with a matching path is replaced for each result.
                break;
            }
        }
    }

    /// <summary>
    /// Brings the working records up to date after a run by rescanning each succeeded file with the
    /// current workflow settings. If no item succeeded, the method returns before building scan
    /// options or touching the disk.
    /// </summary>
    private async Task RefreshQuickRepairWorkingRecordsAsync(
        IList<MusicFileRecord> workingRecords,
        RepairActionType actionType,
        IEnumerable<RepairExecutionItemResult> results)
    {
        List<RepairExecutionItemResult> successfulItems = results
            .Where(item => item.Status == RepairExecutionStatus.Succeeded)
            .ToList();
        if (successfulItems.Count == 0)
        {
            return;
        }

        // Built once so that every rescan in this run uses the same checks, templates and
        // organization settings.
        var scanOptions = ScanWorkflowSettingsFactory.BuildScanOptions(
            _scanProgressMode,
            _selectedFiles.Count,
            _importCheckSettings,
            _folderOrganizationSettings,
            _renameTemplate);

        foreach (RepairExecutionItemResult item in successfulItems)
        {
            // Prefers the target path, because a rename or move leaves the file there, and falls
            // back to the item's FilePath. Items whose resolved file is missing on disk are left
            // untouched.
            string resolvedPath = string.IsNullOrWhiteSpace(item.TargetFilePath)
                ? item.FilePath
                : item.TargetFilePath;
            if (string.IsNullOrWhiteSpace(resolvedPath) || !File.Exists(resolvedPath))
            {
                continue;
            }

            try
            {
                // Only the first record of the single-path scan is used.
                ScanResult scanResult = await _scanner.ScanAsync(resolvedPath, scanOptions);
                MusicFileRecord? refreshedRecord = scanResult.Files.FirstOrDefault();
                if (refreshedRecord == null)
                {
                    ApplyQuickRepairFallbackUpdate(workingRecords, item, actionType, resolvedPath);
                    continue;
                }

                ReplaceQuickRepairWorkingRecord(workingRecords, item.OriginalFilePath, resolvedPath, refreshedRecord);
            }
            catch
            {
                // Any exception from the rescan falls back to the in-place update, so one
                // unreadable file does not stop the remaining items.
                ApplyQuickRepairFallbackUpdate(workingRecords, item, actionType, resolvedPath);
            }
        }
    }

    /// <summary>
    /// Finds the record by its original or resolved path and removes every issue in the categories
    /// this action addresses. It then sets the hint flags, changing the record in place. If no
    /// record matches, it does nothing.
    /// </summary>
    private static void ApplyQuickRepairFallbackUpdate(
        IList<MusicFileRecord> workingRecords,
        RepairExecutionItemResult item,
        RepairActionType actionType,
        string resolvedPath)
    {
        int index = FindQuickRepairWorkingRecordIndex(workingRecords, item.OriginalFilePath, resolvedPath);
        if (index < 0)
        {
            return;
        }

        MusicFileRecord current = workingRecords[index];
        // The categories are copied to an array before the RemoveAll calls run.
        foreach (IssueCategory category in GetIssueCategoriesForAction(actionType).ToArray())
        {
            current.Issues.RemoveAll(issue => issue.Category == category);
        }

        ApplySuccessfulActionHints(current, actionType);
    }

    /// <summary>
    /// Returns the index of the first record whose path equals either the original or the resolved
    /// path, ignoring case, or -1 when none matches.
    /// </summary>
    private static int FindQuickRepairWorkingRecordIndex(
        IList<MusicFileRecord> workingRecords,
        string originalPath,
        string resolvedPath)
    {
        for (int index = 0; index < workingRecords.Count; index++)
        {
            MusicFileRecord current = workingRecords[index];
            if (string.Equals(current.FilePath, originalPath, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(current.FilePath, resolvedPath, StringComparison.OrdinalIgnoreCase))
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>
    /// Sets the record's capability flags to match a successful action without rereading the file.
    /// For ID3 and song-info refresh, the three metadata flags are recomputed from whether Title,
    /// Artist and Album are non-blank, so a blank title still reads as missing. For cover art, each
    /// side is raised to at least 500: 300x300 becomes 500x500, while 800x600 stays as it is.
    /// Rename and organize actions change nothing.
    /// </summary>
    private static void ApplySuccessfulActionHints(MusicFileRecord record, RepairActionType actionType)
    {
        switch (actionType)
        {
            case RepairActionType.FixId3Info:
            case RepairActionType.RefreshSongInfo:
                record.HasTitleMetadata = !string.IsNullOrWhiteSpace(record.Title);
                record.HasArtistMetadata = !string.IsNullOrWhiteSpace(record.Artist);
                record.HasAlbumMetadata = !string.IsNullOrWhiteSpace(record.Album);
                break;
            case RepairActionType.FixLyrics:
                record.HasLyrics = true;
                break;
            case RepairActionType.UpgradeCoverArt:
                record.HasCoverArt = true;
                record.CoverWidth = Math.Max(record.CoverWidth, 500);
                record.CoverHeight = Math.Max(record.CoverHeight, 500);
                break;
            case RepairActionType.NormalizeVolume:
                record.HasReplayGainData = true;
                break;
        }
    }

    /// <summary>
    /// For each online action with a cooldown recorded today for a record's file, removes that
    /// action's issue categories from the record. This stops those issues from showing as pending.
    /// The records passed in are changed in place, and nothing happens when none of the actions is
    /// online.
    /// </summary>
    private void ApplyOnlineCooldownToQuickRepairRecords(
        IEnumerable<MusicFileRecord> records,
        IReadOnlyCollection<RepairActionType> actions)
    {
        RepairActionType[] onlineActions = actions
            .Where(IsOnlineCooldownAction)
            .ToArray();
        if (onlineActions.Length == 0)
        {
            return;
        }

        foreach (MusicFileRecord record in records)
        {
            foreach (RepairActionType onlineAction in onlineActions)
            {
                if (!HasOnlineCooldownToday(record.FilePath, onlineAction))
                {
                    continue;
                }

                foreach (IssueCategory category in GetIssueCategoriesForAction(onlineAction).ToArray())
                {
                    record.Issues.RemoveAll(issue => issue.Category == category);
                }
            }
        }
    }

    /// <summary>
    /// Only these four actions count as online; volume normalization, renaming and organizing never
    /// enter the cooldown logic.
    /// </summary>
    private static bool IsOnlineCooldownAction(RepairActionType actionType)
    {
        return actionType is RepairActionType.FixId3Info or
            RepairActionType.RefreshSongInfo or
            RepairActionType.FixLyrics or
            RepairActionType.UpgradeCoverArt;
    }

    /// <summary>
    /// Looks up the record by its original path when one is known, and otherwise by the resolved
    /// path.
    /// </summary>
    private static void ReplaceQuickRepairWorkingRecord(
        IList<MusicFileRecord> workingRecords,
        string originalPath,
        string resolvedPath,
        MusicFileRecord refreshedRecord)
    {
        string lookupPath = string.IsNullOrWhiteSpace(originalPath) ? resolvedPath : originalPath;
        LibraryRecordPathHelper.ReplaceRecordByPath(workingRecords, lookupPath, refreshedRecord);
    }

    /// <summary>
    /// Each preview button shows the preview for one fixed action type.
    /// </summary>
    private void PreviewId3FixesButton_Click(object sender, RoutedEventArgs e)
    {
        ShowPreview(RepairActionType.FixId3Info);
    }

    private void PreviewLyricsFixesButton_Click(object sender, RoutedEventArgs e)
    {
        ShowPreview(RepairActionType.FixLyrics);
    }

    private void PreviewCoverFixesButton_Click(object sender, RoutedEventArgs e)
    {
        ShowPreview(RepairActionType.UpgradeCoverArt);
    }

    private void PreviewVolumeFixesButton_Click(object sender, RoutedEventArgs e)
    {
        ShowPreview(RepairActionType.NormalizeVolume);
    }

    private void PreviewRenameFixesButton_Click(object sender, RoutedEventArgs e)
    {
        ShowPreview(RepairActionType.RenameFiles);
    }

    private void PreviewOrganizeFixesButton_Click(object sender, RoutedEventArgs e)
    {
        ShowPreview(RepairActionType.OrganizeLibrary);
    }

    /// <summary>
    /// The rename template button opens the full settings window and not a rename-only editor.
    /// </summary>
    private void RenameTemplateSettingsButton_Click(object sender, RoutedEventArgs e)
    {
        OpenSettingsWindow();
    }

    private async void ApplyId3FixesButton_Click(object sender, RoutedEventArgs e)
    {
        await ApplyRepairAsync(RepairActionType.FixId3Info);
    }

    private async void ApplyLyricsFixesButton_Click(object sender, RoutedEventArgs e)
    {
        await ApplyRepairAsync(RepairActionType.FixLyrics);
    }

    private async void ApplyCoverFixesButton_Click(object sender, RoutedEventArgs e)
    {
        await ApplyRepairAsync(RepairActionType.UpgradeCoverArt);
    }

    private async void ApplyVolumeFixesButton_Click(object sender, RoutedEventArgs e)
    {
        await ApplyRepairAsync(RepairActionType.NormalizeVolume);
    }

    private async void ApplyRenameFixesButton_Click(object sender, RoutedEventArgs e)
    {
        await ApplyRepairAsync(RepairActionType.RenameFiles);
    }

    private async void ApplyOrganizeFixesButton_Click(object sender, RoutedEventArgs e)
    {
        await ApplyRepairAsync(RepairActionType.OrganizeLibrary);
    }

    /// <summary>
    /// Leaves out records that already completed this action and records on online cooldown, then
    /// builds the preview for the action. It returns null only when template or folder validation
    /// fails and showRenameTemplateErrors is true. When validation fails quietly, it returns an
    /// empty preview instead of null.
    /// </summary>
    private RepairPreviewResult? BuildRepairPreview(
        RepairActionType actionType,
        IReadOnlyList<MusicFileRecord> records,
        bool showRenameTemplateErrors,
        string? renameTemplateOverride = null)
    {
        List<MusicFileRecord> actionableRecords = records
            .Where(record => !HasCompletedRepairAction(record.FilePath, actionType))
            .ToList();
        actionableRecords = ExcludeOnlineCooldownRecords(actionType, actionableRecords).ToList();

        if (actionType == RepairActionType.OrganizeLibrary)
        {
            // If the folder settings fail validation and errors are not shown, the empty preview
            // is built with the stored, unvalidated settings.
            if (!TryGetValidatedFolderOrganizationSettings(showRenameTemplateErrors, out FolderOrganizationSettings organizationSettings))
            {
                return showRenameTemplateErrors
                    ? null
                    : RepairPreviewBuilder.BuildPreview(actionType, Array.Empty<MusicFileRecord>(), null, _folderOrganizationSettings);
            }

            return RepairPreviewBuilder.BuildPreview(actionType, actionableRecords, null, organizationSettings);
        }

        if (actionType != RepairActionType.RenameFiles)
        {
            return RepairPreviewBuilder.BuildPreview(actionType, actionableRecords, null, _folderOrganizationSettings);
        }

        // A non-blank override template skips validation of the stored template. A blank or null
        // override falls through to TryGetValidatedRenameTemplate.
        string? renameTemplate = renameTemplateOverride;
        if (string.IsNullOrWhiteSpace(renameTemplate) &&
            !TryGetValidatedRenameTemplate(showRenameTemplateErrors, out renameTemplate))
        {
            return showRenameTemplateErrors
                ? null
                : RepairPreviewBuilder.BuildPreview(actionType, Array.Empty<MusicFileRecord>(), null, null);
        }

        return RepairPreviewBuilder.BuildPreview(actionType, actionableRecords, renameTemplate, _folderOrganizationSettings);
    }

    private void OpenSettingsWindow()
    {
        // The settings are captured before the dialog opens so that changes can be detected once
        // it closes.
        FolderOrganizationSettings previousFolderOrganizationSettings = ScanWorkflowSettingsFactory.CloneFolderOrganizationSettings(_folderOrganizationSettings);
        string previousRenameTemplate = _renameTemplate;

        // The dialog receives clones, so cancelling leaves the window's settings exactly as they
        // were.
        var dialog = new SettingsWindow(
            _renameTemplatePresets,
            _renameTemplate,
            _folderTemplatePresets,
            ScanWorkflowSettingsFactory.CloneFolderOrganizationSettings(_folderOrganizationSettings),
            ScanWorkflowSettingsFactory.CloneImportCheckSettings(_importCheckSettings),
            _coverArtWriteMode)
        {
            Owner = this
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        _renameTemplate = dialog.SelectedTemplate;
        _folderOrganizationSettings = ScanWorkflowSettingsFactory.CloneFolderOrganizationSettings(dialog.SelectedFolderOrganizationSettings);
        _importCheckSettings = ScanWorkflowSettingsFactory.CloneImportCheckSettings(dialog.SelectedImportChecks);
        _coverArtWriteMode = dialog.SelectedCoverArtWriteMode;
        // Pushes the cover art mode into the static TagWriteCompatibility so that later tag writes
        // use it.
        TagWriteCompatibility.CurrentCoverArtWriteMode = _coverArtWriteMode;
        _scanWorkflowSettingsStore.SaveRenameTemplate(_renameTemplate);
        _scanWorkflowSettingsStore.SaveFolderOrganizationSettings(_folderOrganizationSettings);
        _scanWorkflowSettingsStore.SaveImportCheckSettings(_importCheckSettings);
        _scanWorkflowSettingsStore.SaveCoverArtWriteMode(_coverArtWriteMode);
        // The track number width saved here is read from the static FileNameHeuristics value and
        // not from the dialog.
        _scanWorkflowSettingsStore.SaveTrackNumberWidth(FileNameHeuristics.CurrentTrackNumberWidth);
        UpdateRenameTemplateSummary();
        // Runs after the new settings are assigned, because the rebuild uses the current fields
        // and compares them with the captured ones.
        RefreshLibraryAfterWorkflowSettingsChanged(previousFolderOrganizationSettings, previousRenameTemplate);

        if (!string.Equals(dialog.SelectedCulture, LanguageCatalog.CurrentPreference, StringComparison.OrdinalIgnoreCase))
        {
            // A language change returns here, so the saved banner and the availability refresh
            // below are skipped for that path.
            ApplyLanguageSelection(dialog.SelectedCulture);
            return;
        }

        ShowStatusBanner(
            LanguageCatalog.Get("settings.saved.title"),
            LanguageCatalog.Get("settings.saved.detail"),
            "#EEF8F0",
            "#C7DEC9");

        // Repair availability is refreshed only when a scan result exists.
        if (_scanResult != null)
        {
            UpdateRepairAvailability();
        }
    }

    /// <summary>
    /// Does nothing when there is neither a scan result nor any preview records. Otherwise it
    /// repopulates issues, drops completed organization states when the folder settings or the
    /// rename template changed (compared after trimming), and then refreshes the metrics and the
    /// views. Metrics are rebuilt only after the issues are repopulated and the metrics are
    /// invalidated.
    /// </summary>
    private void RefreshLibraryAfterWorkflowSettingsChanged(
        FolderOrganizationSettings previousFolderOrganizationSettings,
        string? previousRenameTemplate)
    {
        if (_scanResult == null && _scanPreviewRecords.Count == 0)
        {
            return;
        }

        RebuildCurrentLibraryIssues();
        if (!AreFolderOrganizationSettingsEqual(previousFolderOrganizationSettings, _folderOrganizationSettings) ||
            !string.Equals(previousRenameTemplate?.Trim(), _renameTemplate?.Trim(), StringComparison.Ordinal))
        {
            ClearCompletedOrganizationDisplayState();
        }
        RebuildScanMetrics();
        UpdateRepairAvailability();
        UpdateIssueFilterButtons();
        RefreshCurrentLibraryView();
        UpdateSidebarLibrarySummary();
        UpdateQuickRepairCallToAction();
        UpdateLastActionUi();
        RefreshActionState();
    }

    /// <summary>
    /// Recomputes the issues of every current source record with freshly built scan options. It
    /// then marks the cached metrics as stale.
    /// </summary>
    private void RebuildCurrentLibraryIssues()
    {
        var scanOptions = ScanWorkflowSettingsFactory.BuildScanOptions(
            _scanProgressMode,
            _selectedFiles.Count,
            _importCheckSettings,
            _folderOrganizationSettings,
            _renameTemplate);

        foreach (MusicFileRecord record in GetCurrentLibrarySourceRecords())
        {
            MusicLibraryAnalyzer.PopulateIssues(record, scanOptions);
        }

        InvalidateScanMetrics();
    }

    private void ClearCompletedOrganizationDisplayState()
    {
        // The keys are collected into a list before any are removed, because removing entries
        // while enumerating the dictionary would throw.
        List<string> organizationKeys = _repairDisplayStates
            .Where(pair => pair.Value.CompletedActions.Any(IsOrganizationAction))
            .Select(pair => pair.Key)
            .ToList();

        foreach (string key in organizationKeys)
        {
            _repairDisplayStates.Remove(key);
        }

        // Metrics are invalidated only when at least one state was actually removed.
        if (organizationKeys.Count > 0)
        {
            InvalidateScanMetrics();
        }
    }

    /// <summary>
    /// Two settings are equal when their trimmed templates match exactly, which is case-sensitive,
    /// and their normalized root folders match ignoring case. For example, roots "C:\Music\" and
    /// "c:\music" compare as equal.
    /// </summary>
    private static bool AreFolderOrganizationSettingsEqual(
        FolderOrganizationSettings left,
        FolderOrganizationSettings right)
    {
        return string.Equals(left.Template?.Trim(), right.Template?.Trim(), StringComparison.Ordinal) &&
            string.Equals(
                NormalizeFolderRoot(left.TargetRootFolderPath),
                NormalizeFolderRoot(right.TargetRootFolderPath),
                StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns an empty string for a blank path; otherwise returns the full path with trailing
    /// separators removed. If GetFullPath throws, for example on illegal characters, it falls back
    /// to the trimmed input.
    /// </summary>
    private static string NormalizeFolderRoot(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return string.Empty;
        }

        try
        {
            return Path.GetFullPath(path.Trim())
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        catch
        {
            return path.Trim();
        }
    }

    private async void QuickRepairButton_Click(object sender, RoutedEventArgs e)
    {
        await RunConfigurableQuickRepairAsync();
    }

    private async void FindDuplicateSongsButton_Click(object sender, RoutedEventArgs e)
    {
        await RunDuplicateReviewAsync();
    }

    private async void LibraryQueueSummaryRepairsButton_Click(object sender, RoutedEventArgs e)
    {
        await OpenTrackActionReviewWindowAsync(includeOrganization: false);
    }

    private async void LibraryQueueSummaryCleanupButton_Click(object sender, RoutedEventArgs e)
    {
        await OpenTrackActionReviewWindowAsync(includeOrganization: true);
    }

    /// <summary>
    /// Picks the scan records that have at least one actionable action among the summary queue
    /// actions. If none qualify, it shows an information message; otherwise it starts the
    /// configurable quick repair on those records with a localized title.
    /// </summary>
    private async Task OpenSummaryQuickRepairDialogAsync(bool includeOrganization)
    {
        if (_scanResult == null)
        {
            return;
        }

        IReadOnlyList<RepairActionType> relevantActions = GetSummaryQueueActions(includeOrganization);
        HashSet<RepairActionType> relevantActionSet = relevantActions.ToHashSet();

        List<MusicFileRecord> recommendedRecords = _scanResult.Files
            .Where(record => GetTrackActionableActionTypes(record, record.FilePath).Any(relevantActionSet.Contains))
            .ToList();

        if (recommendedRecords.Count == 0)
        {
            AppMessageBox.Show(
                this,
                LanguageCatalog.Get("dialog.quick_repair.no_common_issues.body"),
                LanguageCatalog.Get("dialog.nothing_to_fix.title"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        await RunConfigurableQuickRepairAsync(
            recommendedRecords,
            LanguageCatalog.Get(includeOrganization
                ? "review_tracks.cleanup.title"
                : "review_tracks.repairs.title"));
    }

    /// <summary>
    /// Builds review items for the summary queue actions and opens the review dialog, with its
    /// strings read from one key prefix such as "review_tracks.cleanup.title". Returns silently
    /// when there is no scan, no queue item, a cancelled dialog, or no selected record.
    /// </summary>
    private async Task OpenTrackActionReviewWindowAsync(bool includeOrganization)
    {
        if (_scanResult == null)
        {
            return;
        }

        List<MusicFileRecord> records = _scanResult.Files;
        IReadOnlyList<RepairActionType> queueActions = GetSummaryQueueActions(includeOrganization);
        List<TrackActionReviewItem> queueItems = BuildTrackActionReviewItems(records, queueActions);
        if (queueItems.Count == 0)
        {
            return;
        }

        string keyPrefix = includeOrganization ? "review_tracks.cleanup" : "review_tracks.repairs";

        var queueDialog = new TrackActionReviewWindow(
            LanguageCatalog.Get($"{keyPrefix}.title"),
            LanguageCatalog.Get($"{keyPrefix}.subtitle"),
            LanguageCatalog.Get($"{keyPrefix}.hint"),
            LanguageCatalog.Get($"{keyPrefix}.footer"),
            LanguageCatalog.Get($"{keyPrefix}.confirm"),
            LanguageCatalog.Get($"{keyPrefix}.empty"),
            queueItems)
        {
            Owner = this
        };
        if (queueDialog.ShowDialog() != true)
        {
            return;
        }

        IReadOnlyList<string> selectedFilePaths = queueDialog.SelectedFilePaths;
        if (selectedFilePaths.Count == 0)
        {
            return;
        }

        // Selected paths are matched back to the scan records ignoring case, and the selected
        // records keep the scan order.
        List<MusicFileRecord> selectedRecords = records
            .Where(record => selectedFilePaths.Contains(record.FilePath, StringComparer.OrdinalIgnoreCase))
            .ToList();
        if (selectedRecords.Count == 0)
        {
            return;
        }

        // Quick repair never forces, so the review flow only fills missing data; triggerSource
        // tells which summary dialog started the run.
        await RunQuickRepairAsync(
            selectedRecords,
            LanguageCatalog.Get(includeOrganization
                ? "review_tracks.cleanup.title"
                : "review_tracks.repairs.title"),
            queueActions,
            triggerSource: includeOrganization ? "summary-cleanup-dialog" : "summary-repairs-dialog");
    }
}
