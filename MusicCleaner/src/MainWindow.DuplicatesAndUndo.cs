/*
 * Chooses which repair a track should offer first, keeps the per-action repair cards up to date,
 * runs duplicate review from detection through confirmed deletion, undoes the latest change from
 * backup, and opens the repair preview that leads into applying a repair. Several methods read the
 * shared _scanResult, and duplicate deletion also trims it. Deletion and restore both write the
 * _lastAction* fields and then call UpdateLastActionUi to refresh what the window shows. Both set
 * _lastActionCanUndo to false, so undo only runs after some other path has set it to true. Preview
 * turns the user's chosen paths back into records and hands them to ApplyRepairAsync.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using MusicCleaner.Core.Models;
using MusicCleaner.Core.Workflow;
using MusicCleaner.Infrastructure.Library;
using MusicCleaner.Infrastructure.Repairs;

using MusicCleaner.Localization;
namespace MusicCleaner;

public partial class MainWindow : Window
{

    /// <summary>
    /// Returns the first repair that actually has a candidate for this record, or null when none
    /// does. A preferred category wins when the record has an issue in it, the category maps to an
    /// action, and that action has a candidate. Otherwise the categories below are tried in order.
    /// </summary>
    private RepairActionType? GetPrimaryRepairAction(MusicFileRecord record, IssueCategory? preferredCategory = null)
    {
        // Unlike the fallback loop, this branch does not reject organization actions, so a
        // preferred DirectoryIssues category can still yield OrganizeLibrary.
        if (preferredCategory is { } chosenCategory &&
            record.Issues.Any(issue => issue.Category == chosenCategory) &&
            TryGetRepairActionForCategory(chosenCategory, out var preferredAction) &&
            HasActionableRepairCandidate(record, preferredAction))
        {
            return preferredAction;
        }

        // This order sets the priority. For example, a record with both MissingCoverArt and
        // MissingLyrics gets UpgradeCoverArt if it has a candidate for it, and FixLyrics only if
        // it does not.
        var orderedCategories = new[]
        {
            IssueCategory.MissingSongInfo,
            IssueCategory.MissingCoverArt,
            IssueCategory.LowConfidenceSongInfo,
            IssueCategory.VolumeNotUnified,
            IssueCategory.LowQualityCoverArt,
            IssueCategory.MissingLyrics,
            IssueCategory.FilenameIssues,
            IssueCategory.DirectoryIssues
        };

        foreach (var category in orderedCategories)
        {
            if (!record.Issues.Any(issue => issue.Category == category))
            {
                continue;
            }

            if (!TryGetRepairActionForCategory(category, out var actionType))
            {
                continue;
            }

            // Organization actions are skipped here, so the fallback never returns them; only the
            // preferred-category branch can.
            if (IsOrganizationAction(actionType))
            {
                continue;
            }

            // A category whose action has no candidate for this record does not end the search;
            // the next category in the list is tried.
            if (HasActionableRepairCandidate(record, actionType))
            {
                return actionType;
            }
        }

        return null;
    }

    /// <summary>
    /// Runs the general eligibility check on a one-element list holding only this record.
    /// </summary>
    private bool HasActionableRepairCandidate(MusicFileRecord record, RepairActionType actionType)
    {
        return CanAttemptRepairAction(actionType, [record]);
    }

    /// <summary>
    /// Uses the bulk candidate count first. Only when that is zero and exactly one record is passed
    /// does the single-track check decide. For example, three records with no candidates give 0,
    /// while one record with no bulk candidate that passes CanAttemptSingleTrackRepair gives 1.
    /// </summary>
    private int GetQuickRepairAvailabilityCount(RepairActionType actionType, IReadOnlyList<MusicFileRecord> records)
    {
        var candidateCount = GetRepairCandidateCount(actionType, records);
        if (candidateCount > 0)
        {
            return candidateCount;
        }

        if (records.Count != 1 || !CanAttemptSingleTrackRepair(records[0], actionType))
        {
            return 0;
        }

        return 1;
    }

    /// <summary>
    /// Maps an issue category to the repair that handles it. LowQualityCoverArt shares the MissingCoverArt
    /// repair. The default arm only gives the out value something to hold; the return value is what
    /// says whether a mapping exists, so callers must check it before using actionType.
    /// </summary>
    private static bool TryGetRepairActionForCategory(IssueCategory category, out RepairActionType actionType)
    {
        actionType = category switch
        {
            IssueCategory.MissingSongInfo => RepairActionType.FixId3Info,
            IssueCategory.MissingCoverArt => RepairActionType.UpgradeCoverArt,
            IssueCategory.LowConfidenceSongInfo => RepairActionType.RefreshSongInfo,
            IssueCategory.VolumeNotUnified => RepairActionType.NormalizeVolume,
            IssueCategory.LowQualityCoverArt => RepairActionType.UpgradeCoverArt,
            IssueCategory.MissingLyrics => RepairActionType.FixLyrics,
            IssueCategory.FilenameIssues => RepairActionType.RenameFiles,
            IssueCategory.DirectoryIssues => RepairActionType.OrganizeLibrary,
            _ => RepairActionType.FixId3Info
        };

        // This list must match the switch arms above; a category mapped there but missing here
        // reports false, and callers then ignore the mapped action.
        return category is IssueCategory.MissingSongInfo
            or IssueCategory.MissingCoverArt
            or IssueCategory.FilenameIssues
            or IssueCategory.DirectoryIssues
            or IssueCategory.LowConfidenceSongInfo
            or IssueCategory.MissingLyrics
            or IssueCategory.VolumeNotUnified
            or IssueCategory.LowQualityCoverArt;
    }

    /// <summary>
    /// Sets a repair card's count text, colour and button state. Without a scan the card reads "all
    /// set" and both buttons are disabled. With a scan, the count from GetRepairCandidateCount
    /// enables both buttons only when it is above zero.
    /// </summary>
    private void UpdateRepairCard(
        RepairActionType actionType,
        TextBlock countText,
        Button previewButton,
        Button applyButton)
    {
        var successBrush = (Brush)Application.Current.Resources["SuccessStrongTextBrush"];
        // The song-info refresh gets its own amber count colour; every other action uses the accent
        // brush.
        var mergeBrush = new SolidColorBrush(Color.FromRgb(185, 119, 19));

        if (_scanResult is null)
        {
            countText.Text = LanguageCatalog.Get("general.all_set");
            countText.Foreground = successBrush;
            previewButton.IsEnabled = false;
            applyButton.IsEnabled = false;
            return;
        }

        var candidateCount = GetRepairCandidateCount(actionType);
        if (candidateCount == 0)
        {
            countText.Text = LanguageCatalog.Get("general.all_set");
            countText.Foreground = successBrush;
        }
        else
        {
            // Only a count of exactly 1 uses the singular text; 2 or more use the plural.
            countText.Text = candidateCount == 1
                ? LanguageCatalog.Format("general.file_ready.singular", candidateCount)
                : LanguageCatalog.Format("general.file_ready.plural", candidateCount);
            countText.Foreground = actionType == RepairActionType.RefreshSongInfo
                ? mergeBrush
                : (Brush)Application.Current.Resources["AccentBrush"];
        }

        previewButton.IsEnabled = candidateCount > 0;
        applyButton.IsEnabled = candidateCount > 0;
    }

    /// <summary>
    /// Callers that already hold duplicate groups pass them in as groupsOverride, so detection is
    /// not run twice. showEmptyMessage only controls the "none found" message. Each exit is logged
    /// under one operation id, so a review's events can be tied together in the log.
    /// </summary>
    private async Task RunDuplicateReviewAsync(
        IReadOnlyList<DuplicateMatchGroup>? groupsOverride = null,
        bool showEmptyMessage = true)
    {
        var operationId = DiagnosticsLog.CreateOperationId();
        // This message appears even when showEmptyMessage is false, because there is nothing to
        // review without scanned files.
        if (_scanResult is null || _scanResult.Files.Count == 0)
        {
            AppMessageBox.Show(this, LanguageCatalog.Get("duplicates.message.import_first.body"), LanguageCatalog.Get("duplicates.message.import_first.title"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var groups = groupsOverride ?? GetDuplicateReviewGroups(_scanResult.Files);
        DiagnosticsLog.Info("duplicate_review.opened", new
        {
            GroupCount = groups.Count,
            Source = groupsOverride is null ? "scan_result" : "override"
        },
            operationId: operationId);
        if (groups.Count == 0)
        {
            if (showEmptyMessage)
            {
                AppMessageBox.Show(this, LanguageCatalog.Get("duplicates.message.none_found.body"), LanguageCatalog.Get("duplicates.message.none_found.title"), MessageBoxButton.OK, MessageBoxImage.Information);
            }

            return;
        }

        var window = new DuplicateReviewWindow(groups)
        {
            Owner = this
        };
        // Closing or cancelling the dialog ends the flow without deleting anything.
        if (window.ShowDialog() != true)
        {
            DiagnosticsLog.Info("duplicate_review.closed_without_delete", new { GroupCount = groups.Count }, operationId: operationId);
            return;
        }

        var selectedItems = window.SelectedItems;
        if (selectedItems.Count == 0)
        {
            DiagnosticsLog.Info("duplicate_review.no_items_selected", new { GroupCount = groups.Count }, operationId: operationId);
            return;
        }

        // Deletion needs a second, explicit Yes that shows how many files were selected.
        var confirmation = AppMessageBox.Show(
            this,
            LanguageCatalog.Format("duplicates.confirm_delete.body", selectedItems.Count),
            LanguageCatalog.Get("duplicates.confirm_delete.title"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (confirmation != MessageBoxResult.Yes)
        {
            DiagnosticsLog.Info("duplicate_review.delete_cancelled", new { SelectedCount = selectedItems.Count }, operationId: operationId);
            return;
        }

        try
        {
            SetBusyState(true, LanguageCatalog.Get("duplicates.busy.deleting"), showProgressPanel: false);
            var result = await DuplicateReviewService.DeleteSelectedAsync(selectedItems);
            // A row counts as deleted only when its Status equals the localized "deleted" text, so
            // the service must write that same catalog string. Every other row is logged as
            // failed.
            var deletedCount = result.Count(row => row.Status == LanguageCatalog.Get("duplicates.result.status.deleted"));
            // Null or blank paths are dropped before the Cast, so the list passed on holds only
            // real paths of deleted rows.
            var deletedPaths = result
                .Where(row => row.Status == LanguageCatalog.Get("duplicates.result.status.deleted"))
                .Select(row => row.FilePath)
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Cast<string>()
                .ToList();
            // The deleted tracks leave the scan result before the library refresh runs.
            RemoveDeletedRecordsFromScanResult(deletedPaths);
            RefreshLibraryAfterDuplicateCleanup();
            _lastActionRows = result;
            _lastActionTitle = LanguageCatalog.Get("duplicates.results.title");
            _lastActionSummary = LanguageCatalog.Format("duplicates.results.summary", deletedCount);
            _lastActionCompletedAt = DateTimeOffset.Now;
            // Deletion is recorded as not undoable, so pressing undo afterwards shows the "nothing
            // waiting" message rather than restoring a backup.
            _lastActionCanUndo = false;
            _lastActionKind = LastActionKind.SingleAction;
            UpdateLastActionUi();
            ShowStep(AppStep.Results);
            DiagnosticsLog.Info("duplicate_review.delete_completed", new
            {
                SelectedCount = selectedItems.Count,
                DeletedCount = deletedCount,
                FailedCount = result.Count - deletedCount
            }, operationId: operationId);
            StatusPillText.Text = LanguageCatalog.Get("duplicates.results.title");
            ShowStatusBanner(
                LanguageCatalog.Get("duplicates.banner.title"),
                LanguageCatalog.Format("duplicates.banner.detail", deletedCount),
                "#EAF1FD",
                "#B8CAE6");
        }
        catch (Exception ex)
        {
            // On failure the scan result and last-action fields are left as they were; the finally
            // block still clears the busy state.
            DiagnosticsLog.Error("duplicate_review.delete_failed", ex, new { SelectedCount = selectedItems.Count }, operationId: operationId);
            AppMessageBox.Show(this, LanguageCatalog.Format("duplicates.delete_failed.body", ex.Message), LanguageCatalog.Get("duplicates.delete_failed.title"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            SetBusyState(false, null, showProgressPanel: false);
        }
    }

    /// <summary>
    /// Offers duplicate review right after a scan, but only when the import setting enables
    /// duplicate checks and the scan found files. Yes passes the detected groups straight into the
    /// review. No leaves a banner showing the group count instead.
    /// </summary>
    private async Task PromptDuplicateReviewAfterScanAsync()
    {
        if (!_importCheckSettings.CheckDuplicateSongs || _scanResult is null || _scanResult.Files.Count == 0)
        {
            return;
        }

        var groups = GetDuplicateReviewGroups(_scanResult.Files);
        if (groups.Count == 0)
        {
            return;
        }

        var startReview = AppMessageBox.Show(
            this,
            LanguageCatalog.Format("duplicates.auto_detect.body", groups.Count),
            LanguageCatalog.Get("duplicates.auto_detect.title"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Information);

        if (startReview == MessageBoxResult.Yes)
        {
            // The groups are known to be non-empty here, so the "none found" message is turned
            // off.
            await RunDuplicateReviewAsync(groups, showEmptyMessage: false);
            return;
        }

        ShowStatusBanner(
            LanguageCatalog.Get("duplicates.detected.banner.title"),
            LanguageCatalog.Format("duplicates.detected.banner.detail", groups.Count),
            "#FFF7E8",
            "#E8D3A8");
    }

    /// <summary>
    /// Removes records whose paths were deleted, matching paths without regard to case. Repeated
    /// paths collapse into one set entry.
    /// </summary>
    private void RemoveDeletedRecordsFromScanResult(IEnumerable<string> deletedPaths)
    {
        if (_scanResult is null)
        {
            return;
        }

        var deletedPathSet = new HashSet<string>(deletedPaths, StringComparer.OrdinalIgnoreCase);
        var removed = false;
        // The loop walks backwards so RemoveAt never shifts an index still to be visited. For
        // example, with Files [a, b, c] and deleted {B}, i=2 keeps c, i=1 removes b and i=0 keeps
        // a.
        for (var i = _scanResult.Files.Count - 1; i >= 0; i--)
        {
            if (!deletedPathSet.Contains(_scanResult.Files[i].FilePath))
            {
                continue;
            }

            _scanResult.Files.RemoveAt(i);
            removed = true;
        }

        // The track count and cached scan metrics change only when something was actually removed.
        if (removed)
        {
            // TotalFiles is reset to the number of records left rather than reduced by a separate
            // counter.
            _scanResult.TotalFiles = _scanResult.Files.Count;
            InvalidateScanMetrics();
        }
    }

    /// <summary>
    /// Restores the most recent backup through the repair service, but only when the last action
    /// was marked undoable. A restore that reports zero restored and zero failed counts as nothing
    /// to undo, and the last-action state is then left unchanged.
    /// </summary>
    private async void UndoLastChangeButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_lastActionCanUndo)
        {
            AppMessageBox.Show(this, LanguageCatalog.Get("dialog.undo.none_waiting.body"), LanguageCatalog.Get("dialog.undo.none.title"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            SetBusyState(true, LanguageCatalog.Get("busy.restore.latest"), showProgressPanel: false);
            var result = await _repairService.RestoreLatestBackupAsync();
            if (result.RestoredCount == 0 && result.FailedCount == 0)
            {
                AppMessageBox.Show(this, LanguageCatalog.Get("dialog.undo.none_recent.body"), LanguageCatalog.Get("dialog.undo.none.title"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            _lastActionSummary = LanguageCatalog.Format("restore.summary.complete", result.RestoredCount, result.FailedCount);
            _lastActionTitle = LanguageCatalog.Get("restore.title.complete");
            _lastActionRows = RepairActionPresentation.BuildRestoreRows(result.Items);
            _lastActionCompletedAt = DateTimeOffset.Now;
            // The restore itself is recorded as not undoable, so a second undo needs a new
            // undoable action first.
            _lastActionCanUndo = false;
            _lastActionKind = LastActionKind.Restore;
            UpdateLastActionUi();
            AppendActivityLog(LanguageCatalog.Get("restore.action_name"), _lastActionRows);

            // A rescan happens only when a scan already exists. Paths of successfully restored
            // items are added to the selected files, then kept only if they exist on disk, with
            // case-insensitive duplicates removed.
            if (_scanResult is not null)
            {
                // The restored originals replace the moved copies the restore deleted, so the
                // rescan keeps the undone files.
                _selectedFiles = _selectedFiles
                    .Concat(result.Items.Where(static item => item.Status == RepairExecutionStatus.Succeeded).Select(static item => item.FilePath))
                    .Where(File.Exists)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                await RunScanAsync();
            }

            // The results step, status text and banner are set after the rescan has finished.
            ShowStep(AppStep.Results);
            StatusPillText.Text = LanguageCatalog.Get("restore.title.complete");
            ShowStatusBanner(LanguageCatalog.Get("restore.banner.title"), LanguageCatalog.Get("restore.banner.detail"), "#EEF4FF", "#C8D8EE");
            // Opens the details of the restore that was just recorded in the last-action fields.
            ShowLastActionDetails();
        }
        catch (Exception ex)
        {
            // If the failure happens before the last-action fields are updated, _lastActionCanUndo
            // keeps its earlier value, so undo can be tried again.
            AppMessageBox.Show(this, LanguageCatalog.Format("restore.error.failed", ex.Message), LanguageCatalog.Get("restore.error.title"), MessageBoxButton.OK, MessageBoxImage.Error);
            StatusPillText.Text = LanguageCatalog.Get("restore.status.failed");
            ShowStatusBanner(LanguageCatalog.Get("restore.banner_failed.title"), LanguageCatalog.Get("restore.banner_failed.detail"), "#F6EBEE", "#D6C4CB");
        }
        finally
        {
            SetBusyState(false, null, showProgressPanel: false);
        }
    }

    /// <summary>
    /// Previews a repair for the given records, or for every scanned file when none are given, and
    /// applies it to whatever the user confirms. A null preview ends the flow without any message
    /// from this method.
    /// </summary>
    private async void ShowPreview(RepairActionType actionType, IReadOnlyList<MusicFileRecord>? records = null)
    {
        var snapshot = records ?? _scanResult?.Files;
        if (snapshot is null)
        {
            AppMessageBox.Show(this, LanguageCatalog.Get("dialog.scan_required.body"), LanguageCatalog.Get("dialog.scan_required.title"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var preview = BuildRepairPreview(actionType, snapshot, showRenameTemplateErrors: true);

        if (preview is null)
        {
            return;
        }

        // With an empty preview, repair availability is recomputed so the cards stop offering this
        // action, and then an action-specific message is shown.
        if (preview.Items.Count == 0)
        {
            UpdateRepairAvailability();
            AppMessageBox.Show(this, LanguageCatalog.Get(GetEmptyPreviewMessageKey(actionType)), preview.Title, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var window = new PreviewWindow(preview, allowApply: true)
        {
            Owner = this
        };
        if (window.ShowDialog() != true)
        {
            return;
        }

        var selectedPaths = window.SelectedFilePaths;
        if (selectedPaths.Count == 0)
        {
            return;
        }

        // Confirmed paths are mapped back to records in the same snapshot, ignoring case. Paths
        // that match no record are dropped, and if none match, nothing is applied.
        var selectedFiles = snapshot
            .Where(file => selectedPaths.Contains(file.FilePath, StringComparer.OrdinalIgnoreCase))
            .ToList();

        if (selectedFiles.Count == 0)
        {
            return;
        }

        await ApplyRepairAsync(actionType, selectedFiles);
    }

    /// <summary>
    /// Rename and organize each have their own "no changes" message key; every other action uses
    /// the generic empty-preview text.
    /// </summary>
    private static string GetEmptyPreviewMessageKey(RepairActionType actionType)
        => actionType switch
        {
            RepairActionType.RenameFiles => "context.menu.disabled.no_filename_changes",
            RepairActionType.OrganizeLibrary => "context.menu.disabled.no_folder_changes",
            _ => "preview.window.empty"
        };
}
