/*
 * Keeps the main window's last-action area in step with the stored last-action fields, opens the
 * detailed result dialog, builds the summary and detail text for each repair result, and runs the
 * auto scan, folder import and file import paths. UpdateLastActionUi reads _lastActionRows,
 * _lastActionCanUndo, _lastActionKind, _lastActionTitle, _lastActionSummary and
 * _lastActionCompletedAt through the Get* helpers, so code that changes those fields calls it
 * afterwards. Each import handler first cancels the startup library restore. Auto scan and folder
 * import then find files on a background task under a new _scanCancellation token, which is
 * disposed and cleared in a finally block. The resulting file list goes to the scan step. Auto
 * scan keeps the busy state up into RunScanAsync when it found files, while folder discovery
 * always clears the busy state before it returns.
 */
using System.IO;
using System.IO.Compression;
using System.Threading;
using Microsoft.Win32;
using MusicCleaner.Infrastructure.Repairs;
using System.Windows.Controls;
using System.Windows;
using MusicCleaner.Infrastructure.Scanning;
using MusicCleaner.Core.Models;
using TagLib;
using System.Windows.Threading;
using MusicCleaner.Core.Workflow;
using MusicCleaner.Localization;

namespace MusicCleaner;

/// <summary>
/// 音樂清理主視窗。
/// 負責 WPF 介面狀態、拖放 / 掃描流程、首輪快速修復流程與結果摘要。
/// 真正的掃描、讀寫、交換邏輯都盡量下沉到 Infrastructure 層服務。
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Rebuilds every last-action text, list and button state from the stored fields and computes
    /// nothing itself. After any change to those fields, call this so the panel, the undo context
    /// and the buttons stay consistent with each other.
    /// </summary>
    private void UpdateLastActionUi()
    {
        LastActionHeadlineText.Text = GetLastActionHeadline();
        LastActionLeadText.Text = GetLastActionLead();
        LastActionSummaryText.Text = _lastActionSummary;
        LastActionPanelTitleText.Text = GetLastActionPanelTitle();
        LastActionPanelLeadText.Text = GetLastActionPanelLead();
        UndoContextTitleText.Text = GetUndoContextTitle();
        UndoContextDetailText.Text = GetUndoContextDetail();

        // Only the first four rows become highlights, and the full list is reached through the
        // detailed report. For example, 10 rows give 4 highlights and an enabled report button.
        var highlights = _lastActionRows
            .Take(4)
            .ToList();

        LastActionHighlightsList.ItemsSource = highlights;
        // Exactly one of the highlight list and the empty-state text is visible, because both use
        // the same count test with opposite results.
        LastActionHighlightsList.Visibility = highlights.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        LastActionHighlightsEmptyText.Visibility = highlights.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
        // Report and export need at least one row. Undo depends only on _lastActionCanUndo, so a
        // restorable backup with zero rows still enables undo while report and export stay
        // disabled.
        ViewDetailedReportButton.IsEnabled = _lastActionRows.Count > 0;
        UndoLastChangeButton.IsEnabled = _lastActionCanUndo;
        ExportLastResultsButton.IsEnabled = _lastActionRows.Count > 0;
        ExportResultsHelpText.Visibility = _lastActionRows.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // The selected-track panel is refreshed here too, so every path that updates the
        // last-action area also refreshes it.
        UpdateSelectedTrackPanel();
    }

    /// <summary>
    /// Makes undo available at startup when there is nothing else to undo. If the repair service
    /// reports a latest backup, it records a QuickRepair entry with no rows and no completion time,
    /// so only the undo path lights up.
    /// </summary>
    private async Task RefreshLatestBackupUndoStateAsync()
    {
        // Skipped when undo is already possible, because overwriting would replace a real action's
        // title, rows and time. Also skipped after a restore, so the restore wording is kept.
        if (_lastActionCanUndo || _lastActionKind == LastActionKind.Restore)
        {
            return;
        }

        try
        {
            if (!await _repairService.HasLatestBackupAsync())
            {
                return;
            }

            _lastActionTitle = LanguageCatalog.Get("history.last_action.restorable_backup_title");
            _lastActionSummary = LanguageCatalog.Get("history.last_action.restorable_backup_summary");
            // Empty rows keep the highlight list on its empty text and leave report and export
            // disabled, while _lastActionCanUndo below enables the undo button.
            _lastActionRows = Array.Empty<ActionRow>();
            // A null completion time makes GetUndoContextTitle return the plain backup title
            // without a clock time.
            _lastActionCompletedAt = null;
            _lastActionCanUndo = true;
            // The QuickRepair kind selects the quick-repair lead text in GetLastActionLead.
            _lastActionKind = LastActionKind.QuickRepair;
            UpdateLastActionUi();
            RefreshActionState();
        }
        catch
        {
            // Startup should not fail because this optional convenience check could not inspect history.
        }
    }

    /// <summary>
    /// Picks one of two localized write-mode lines for the selected-track panel, depending on
    /// whether an undo hint should be shown.
    /// </summary>
    private static string GetSelectedTrackWriteModeText(bool showUndoActionHint)
    {
        return showUndoActionHint
            ? LanguageCatalog.Get("selected.panel.write_mode.undo_ready")
            : LanguageCatalog.Get("selected.panel.write_mode.default");
    }

    /// <summary>
    /// Shows the default headline for the empty state, meaning no rows and no undo. Otherwise only
    /// Restore gets its own headline, and every other kind shares the default one.
    /// </summary>
    private string GetLastActionHeadline()
    {
        if (_lastActionRows.Count == 0 && !_lastActionCanUndo)
        {
            return LanguageCatalog.Get("results.dynamic.headline.default");
        }

        return _lastActionKind switch
        {
            LastActionKind.Restore => LanguageCatalog.Get("results.dynamic.headline.restore"),
            _ => LanguageCatalog.Get("results.dynamic.headline.default")
        };
    }

    /// <summary>
    /// Chooses among four leads: empty when there are no rows and no undo, then quick repair,
    /// restore, or a default for any other kind.
    /// </summary>
    private string GetLastActionLead()
    {
        if (_lastActionRows.Count == 0 && !_lastActionCanUndo)
        {
            return LanguageCatalog.Get("results.dynamic.lead.empty");
        }

        return _lastActionKind switch
        {
            LastActionKind.QuickRepair => LanguageCatalog.Get("results.dynamic.lead.quick_repair"),
            LastActionKind.Restore => LanguageCatalog.Get("results.dynamic.lead.restore"),
            _ => LanguageCatalog.Get("results.dynamic.lead.default")
        };
    }

    /// <summary>
    /// The panel title depends only on whether undo is possible. Row count and kind do not affect
    /// it.
    /// </summary>
    private string GetLastActionPanelTitle()
    {
        if (!_lastActionCanUndo)
        {
            return LanguageCatalog.Get("results.dynamic.panel_title.default");
        }

        return LanguageCatalog.Get("results.dynamic.panel_title.undo");
    }

    /// <summary>
    /// Undo is tested before the row count, so a restorable backup with zero rows gets the undo
    /// lead rather than the empty lead.
    /// </summary>
    private string GetLastActionPanelLead()
    {
        if (_lastActionCanUndo)
        {
            return LanguageCatalog.Get("results.dynamic.panel_lead.undo");
        }

        if (_lastActionRows.Count == 0)
        {
            return LanguageCatalog.Get("results.dynamic.panel_lead.empty");
        }

        return LanguageCatalog.Get("results.dynamic.panel_lead.default");
    }

    /// <summary>
    /// Tests run in this order: the empty state, then restore, then an action with no completion
    /// time (title only), and finally the title with the local clock time.
    /// </summary>
    private string GetUndoContextTitle()
    {
        if (_lastActionRows.Count == 0 && !_lastActionCanUndo)
        {
            return LanguageCatalog.Get("results.dynamic.undo_title.empty");
        }

        if (_lastActionKind == LastActionKind.Restore)
        {
            return LanguageCatalog.Get("results.dynamic.undo_title.restored");
        }

        if (!_lastActionCompletedAt.HasValue)
        {
            return _lastActionTitle;
        }

        // The completion time is converted to the local clock and formatted as 24-hour hours and
        // minutes. For example, an action finished at 9:05 PM local time is shown as "21:05" after
        // the title.
        var localTime = _lastActionCompletedAt.Value.LocalDateTime;
        return LanguageCatalog.Format(
            "results.dynamic.undo_title.with_time",
            _lastActionTitle,
            localTime.ToString("HH:mm"));
    }

    /// <summary>
    /// Besides the empty and restore cases, the last summary is embedded in one of two templates,
    /// and the undo flag decides which one.
    /// </summary>
    private string GetUndoContextDetail()
    {
        if (_lastActionRows.Count == 0 && !_lastActionCanUndo)
        {
            return LanguageCatalog.Get("results.dynamic.undo_detail.empty");
        }

        if (_lastActionKind == LastActionKind.Restore)
        {
            return LanguageCatalog.Get("results.dynamic.undo_detail.restore");
        }

        return _lastActionCanUndo
            ? LanguageCatalog.Format("results.dynamic.undo_detail.can_undo", _lastActionSummary)
            : LanguageCatalog.Format("results.dynamic.undo_detail.no_changes", _lastActionSummary);
    }

    /// <summary>
    /// 開啟詳細檢查報告。
    /// </summary>
    private void ViewDetailedReportButton_Click(object sender, RoutedEventArgs e)
    {
        // Relies on the empty-row guard inside ShowLastActionDetails, so a click with no rows
        // opens nothing.
        ShowLastActionDetails();
    }

    /// <summary>
    /// Used after a cleanup run. It removes the cleanup progress and busy state first, then lets
    /// the window finish layout and go idle before opening the modal dialog. Any exception is
    /// logged and turned into a status banner instead of propagating.
    /// </summary>
    private async Task ShowLastActionDetailsAfterCleanupAsync()
    {
        HideCleanupProgressPanel();
        SetBusyState(false, null, enableScanButton: true, showProgressPanel: false, showCancelButton: false);

        try
        {
            DiagnosticsLog.Info(
                "repair_result.prepare_dialog",
                new
                {
                    _lastActionRows.Count,
                    _lastActionTitle
                });

            // UpdateLayout is queued at Render priority. The empty call at ApplicationIdle then
            // waits until the dispatcher has drained higher-priority work, so the main window is
            // settled before the dialog blocks it.
            await Dispatcher.InvokeAsync(UpdateLayout, DispatcherPriority.Render);
            await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);

            // ShowDialog inside this call blocks until the user closes the dialog, so the closing
            // log entry below is written only afterwards.
            ShowLastActionDetails();
            DiagnosticsLog.Info(
                "repair_result.dialog_closed",
                new
                {
                    _lastActionRows.Count,
                    _lastActionTitle
                });
        }
        catch (Exception ex)
        {
            // A failure during layout or in the dialog is logged with the row count and title, and
            // a status banner replaces the dialog.
            DiagnosticsLog.Error(
                "repair_result.dialog_failed",
                ex,
                new
                {
                    _lastActionRows.Count,
                    _lastActionTitle
                });

            ShowStatusBanner(
                LanguageCatalog.Get("repair.result.dialog_failed.banner_title"),
                LanguageCatalog.Get("repair.result.dialog_failed.banner_detail"),
                "#FFF8E8",
                "#E6D3A8");
        }
    }

    /// <summary>
    /// Opens nothing when there are no rows. The dialog receives the title, summary, rows and the
    /// OpenFileLocation callback. Setting the owner keeps it tied to this window, and ShowDialog
    /// runs it modally.
    /// </summary>
    private void ShowLastActionDetails()
    {
        if (_lastActionRows.Count == 0)
        {
            return;
        }

        DiagnosticsLog.Info(
            "repair_result.dialog_opening",
            new
            {
                _lastActionRows.Count,
                _lastActionTitle
            });

        var dialog = new RepairResultDialog(
            _lastActionTitle,
            _lastActionSummary,
            _lastActionRows,
            OpenFileLocation)
        {
            Owner = this
        };

        dialog.ShowDialog();
    }

    /// <summary>
    /// Picks the one-line summary by result status first, then by action type. Some combinations
    /// show a fixed localized sentence, while others pass the service's own item.Message through.
    /// </summary>
    private static string GetRepairSummary(RepairActionType actionType, RepairExecutionItemResult item)
    {
        // Example: Skipped with FixLyrics returns item.Message, while Skipped with RenameFiles
        // returns the fixed filename-skip text. A FixId3Info skip that RepairActionPresentation
        // marks as a manual-review case also uses item.Message, because that guard is tested
        // before the general FixId3Info case. A status outside the three listed falls back to
        // item.Message.
        return item.Status switch
        {
            RepairExecutionStatus.Succeeded => actionType switch
            {
                RepairActionType.FixId3Info => LanguageCatalog.Get("result.summary.success.id3"),
                RepairActionType.RefreshSongInfo => LanguageCatalog.Get("result.summary.success.refresh"),
                RepairActionType.FixLyrics => LanguageCatalog.Get("result.summary.success.lyrics"),
                RepairActionType.UpgradeCoverArt => LanguageCatalog.Get("result.summary.success.cover"),
                RepairActionType.NormalizeVolume => LanguageCatalog.Get("result.summary.success.volume"),
                RepairActionType.RenameFiles => LanguageCatalog.Get("result.summary.success.filename"),
                RepairActionType.OrganizeLibrary => LanguageCatalog.Get("result.summary.success.folder"),
                _ => LanguageCatalog.Get("result.summary.success.default")
            },
            RepairExecutionStatus.Skipped => actionType switch
            {
                RepairActionType.FixId3Info when RepairActionPresentation.IsManualReviewSkippedResult(actionType, item)
                    => item.Message,
                RepairActionType.FixId3Info => LanguageCatalog.Get("result.summary.skip.id3"),
                RepairActionType.RefreshSongInfo => LanguageCatalog.Get("result.summary.skip.refresh"),
                RepairActionType.FixLyrics => item.Message,
                RepairActionType.UpgradeCoverArt => item.Message,
                RepairActionType.NormalizeVolume => item.Message,
                RepairActionType.RenameFiles => LanguageCatalog.Get("result.summary.skip.filename"),
                RepairActionType.OrganizeLibrary => LanguageCatalog.Get("result.summary.skip.folder"),
                _ => LanguageCatalog.Get("result.status.skipped")
            },
            RepairExecutionStatus.Failed => actionType switch
            {
                RepairActionType.FixId3Info => LanguageCatalog.Get("result.summary.failed.id3"),
                RepairActionType.RefreshSongInfo => LanguageCatalog.Get("result.summary.failed.refresh"),
                RepairActionType.FixLyrics => LanguageCatalog.Get("result.summary.failed.lyrics"),
                RepairActionType.UpgradeCoverArt => LanguageCatalog.Get("result.summary.failed.cover"),
                RepairActionType.NormalizeVolume => LanguageCatalog.Get("result.summary.failed.volume"),
                RepairActionType.RenameFiles => item.Message,
                RepairActionType.OrganizeLibrary => item.Message,
                _ => LanguageCatalog.Get("result.summary.failed.default")
            },
            _ => item.Message
        };
    }

    /// <summary>
    /// Builds the detail text that goes with GetRepairSummary. Most cases prefer DetailMessage and
    /// fall back to Message, but lyrics and cover successes use fixed texts, and rename and
    /// organize successes have no detail at all.
    /// </summary>
    private static string GetRepairDetails(RepairActionType actionType, RepairExecutionItemResult item)
    {
        if (item.Status == RepairExecutionStatus.Succeeded)
        {
            return actionType switch
            {
                RepairActionType.FixId3Info => item.DetailMessage ?? item.Message,
                RepairActionType.RefreshSongInfo => item.DetailMessage ?? item.Message,
                RepairActionType.FixLyrics => LanguageCatalog.Get("result.detail.success.lyrics"),
                RepairActionType.UpgradeCoverArt => LanguageCatalog.Get("result.detail.success.cover"),
                RepairActionType.NormalizeVolume => item.DetailMessage ?? item.Message,
                RepairActionType.RenameFiles => string.Empty,
                RepairActionType.OrganizeLibrary => string.Empty,
                _ => item.DetailMessage ?? item.Message
            };
        }

        // For failed rename and organize results, the summary is already item.Message, so the
        // fallback here is empty rather than Message. This keeps the same text from appearing
        // twice.
        if (item.Status == RepairExecutionStatus.Failed
            && actionType is RepairActionType.RenameFiles or RepairActionType.OrganizeLibrary)
        {
            return item.DetailMessage ?? string.Empty;
        }

        // Every remaining case, including skips and other failures, prefers DetailMessage and
        // falls back to Message.
        return item.DetailMessage ?? item.Message;
    }

    /// <summary>
    /// Joins names into readable text. Zero items give the none-to-fix text and one item is
    /// returned as is. Two items fill the two-item template, and three or more join all but the
    /// last with ", " and pass the last separately. For example, ["A","B","C"] passes "A, B" and
    /// "C".
    /// </summary>
    private static string JoinReadableList(IReadOnlyList<string> parts)
    {
        return parts.Count switch
        {
            0 => LanguageCatalog.Get("general.none_to_fix"),
            1 => parts[0],
            2 => LanguageCatalog.Format("general.and_two", parts[0], parts[1]),
            _ => LanguageCatalog.Format(
                "general.and_many",
                string.Join(", ", parts.Take(parts.Count - 1)),
                parts[^1])
        };
    }
    /// <summary>
    /// Flow: ignore a stray click, cancel the startup restore, confirm with the user, then search
    /// every fixed and ready drive on a background task. The result replaces the selection and goes
    /// to RunScanAsync, which reuses the busy state.
    /// </summary>
    private async void AutoScanButton_Click(object sender, RoutedEventArgs e)
    {
        // A click that arrives right after the main menu was dismissed is marked handled and
        // dropped.
        if (ShouldIgnoreImportClickAfterMainMenuDismissal())
        {
            e.Handled = true;
            return;
        }

        CancelStartupLibraryRestore("auto_scan");
        // One operation id ties every log entry of this auto scan together.
        var operationId = DiagnosticsLog.CreateOperationId();
        DiagnosticsLog.Info("auto_scan.confirmation_shown", operationId: operationId);
        var result = MessageBox.Show(
            this,
            LanguageCatalog.Get("dialog.auto_scan.confirm"),
            LanguageCatalog.Get("dialog.auto_scan.title"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        DiagnosticsLog.Info("auto_scan.confirmation_closed", new { result = result.ToString() }, operationId);

        // Any answer other than Yes ends the handler before any selection or UI state changes.
        if (result != MessageBoxResult.Yes)
        {
            DiagnosticsLog.Info("auto_scan.cancelled_before_start", operationId: operationId);
            return;
        }

        DiagnosticsLog.Info("auto_scan.requested", operationId: operationId);

        // Read in the finally block to decide whether to tear down the busy and progress UI. It
        // stays false on errors, cancellation and empty results, so the UI is reset in those
        // cases.
        var continueToImport = false;
        try
        {
            // Any previous token source is disposed and replaced. The token is copied to a local,
            // so the background lambdas keep a valid token after the field is cleared in finally.
            _scanCancellation?.Dispose();
            _scanCancellation = new CancellationTokenSource();
            var cancellationToken = _scanCancellation.Token;

            ShowStep(AppStep.Scan);
            SetBusyState(
                true,
                LanguageCatalog.Get("scan.auto.status.searching_pc"),
                showProgressPanel: true,
                showCancelButton: true);
            UpdateScanProgressPanel(
                true,
                LanguageCatalog.Get("scan.auto.title"),
                LanguageCatalog.Get("scan.auto.detail.checking_drives"));
            ScanProgressPanel.BringIntoView();
            // Awaiting an empty call at Render priority lets the progress panel draw before the
            // long search begins.
            await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render);

            var discoveryProgress = CreateThrottledScanProgressReporter(showProgressUi: true);
            // _selectedFiles is assigned only if the task completes. On cancellation or an
            // exception, the field keeps its earlier value.
            _selectedFiles = await Task.Run(() =>
            {
                var results = new List<string>();
                // Only fixed drives that report ready are searched. Other drive types and drives
                // that are not ready are left out before the loop starts.
                var drives = DriveInfo.GetDrives()
                    .Where(drive => drive.DriveType == DriveType.Fixed && drive.IsReady)
                    .ToList();
                var visitedFolderCount = 0;
                var lastProgressAt = DateTime.UtcNow;

                for (var index = 0; index < drives.Count; index++)
                {
                    // Cancellation is checked once per drive here and again on each folder
                    // callback below.
                    cancellationToken.ThrowIfCancellationRequested();

                    var drive = drives[index];
                    // Reported at the start of each drive, with TotalFiles kept at 0 during
                    // discovery. With three drives, the second one shows 2 of 3 as its current
                    // item.
                    discoveryProgress.Report(new ScanProgressInfo
                    {
                        Phase = "Discover",
                        Message = LanguageCatalog.Format("scan.auto.progress.searching_drive", drive.Name),
                        ProcessedFiles = results.Count,
                        TotalFiles = 0,
                        CurrentItem = LanguageCatalog.Format(
                            "scan.auto.progress.drives_checked",
                            index + 1,
                            drives.Count)
                    });

                    // The callback increments the visited-folder counter on each call and may
                    // throw on cancellation. ShouldSkipAutoScanDirectory is passed as the skip
                    // filter for directories.
                    foreach (var file in ImportPathUtilities.EnumerateFilesSafely(
                                 drive.RootDirectory.FullName,
                                 _ =>
                                 {
                                     cancellationToken.ThrowIfCancellationRequested();
                                     visitedFolderCount++;

                                     // Throttling: a report is sent only when at least 350 ms have
                                     // passed since the last one or the counter is a multiple of
                                     // 200. For example, 150 ms with a count of 400 reports, while
                                     // 150 ms with 401 returns.
                                     if (DateTime.UtcNow - lastProgressAt < TimeSpan.FromMilliseconds(350)
                                         && visitedFolderCount % 200 != 0)
                                     {
                                         return;
                                     }

                                     // The timer restarts only when a report is actually sent.
                                     lastProgressAt = DateTime.UtcNow;
                                     discoveryProgress.Report(new ScanProgressInfo
                                     {
                                         Phase = "Discover",
                                         Message = LanguageCatalog.Format(
                                             "scan.auto.progress.searching_drive_detail",
                                             drive.Name,
                                             visitedFolderCount,
                                             results.Count),
                                         ProcessedFiles = results.Count,
                                         TotalFiles = 0,
                                         CurrentItem = LanguageCatalog.Format(
                                             "scan.auto.progress.drives_checked",
                                             index + 1,
                                             drives.Count)
                                     });
                                 },
                                 cancellationToken,
                                 ImportPathUtilities.ShouldSkipAutoScanDirectory))
                    {
                        // Files that are not supported audio are enumerated but not collected.
                        if (ImportPathUtilities.IsSupportedAudioFile(file))
                        {
                            results.Add(file);
                        }
                    }

                    // The end-of-drive report carries the running total across all drives searched
                    // so far.
                    discoveryProgress.Report(new ScanProgressInfo
                    {
                        Phase = "Discover",
                        Message = LanguageCatalog.Format("scan.auto.progress.finished_drive", drive.Name, results.Count),
                        ProcessedFiles = results.Count,
                        TotalFiles = 0,
                        CurrentItem = LanguageCatalog.Format(
                            "scan.auto.progress.drives_checked",
                            index + 1,
                            drives.Count)
                    });
                }

                // Paths that normalize to the same value are collapsed before the list becomes the
                // selection.
                return ImportPathUtilities.DistinctByNormalizedPath(results);
            }, cancellationToken);

            // An auto scan replaces the whole selection. Folder and direct-file sources are
            // cleared, and the flags mark the selection as built by auto scan, not restored from
            // the last library.
            _selectedPath = null;
            _selectedFolderSources.Clear();
            _selectedDirectFileSources.Clear();
            _selectionBuiltFromAutoScan = true;
            _selectionRestoredFromLastLibrary = false;

            // The source summary supplies both the selection banner text and the grouped data
            // written to the log.
            var summary = ImportPathUtilities.BuildSourceSummary(_selectedFiles);
            ApplySelectionUi(
                LanguageCatalog.Get("selection.banner.appended.title"),
                LanguageCatalog.Format(
                    "selection.summary.auto_scan_with_sources",
                    _selectedFiles.Count,
                    summary.DisplayText));
            DiagnosticsLog.Info(
                "auto_scan.discovery_completed",
                new
                {
                    _selectedFiles.Count,
                    Summary = new
                    {
                        summary.DisplayText,
                        summary.OtherCount,
                        SourceGroups = summary.Groups
                    }
                },
                operationId);

            // Continuing keeps the busy UI up for RunScanAsync, and this happens only when at
            // least one file was found.
            continueToImport = _selectedFiles.Count > 0;
        }
        catch (OperationCanceledException)
        {
            // On cancellation the user sees the cancelled pill and banner. The finally block still
            // runs and resets the busy UI, because continueToImport is false.
            DiagnosticsLog.Warning("auto_scan.cancelled", operationId: operationId);
            StatusPillText.Text = LanguageCatalog.Get("scan.status.cancelled");
            ShowStatusBanner(
                LanguageCatalog.Get("scan.banner_cancelled.title"),
                LanguageCatalog.Get("scan.banner_cancelled.detail"),
                "#EDF3FA",
                "#B8CAE6");
            return;
        }
        catch (Exception ex)
        {
            // Any other failure shows an error box containing the exception message and stops
            // here.
            DiagnosticsLog.Error("auto_scan.failed", ex, operationId: operationId);
            AppMessageBox.Show(
                this,
                LanguageCatalog.Format("scan.auto.error.failed", ex.Message),
                LanguageCatalog.Get("scan.auto.error.title"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            return;
        }
        finally
        {
            // The token source is disposed and cleared on every exit from the try block.
            _scanCancellation?.Dispose();
            _scanCancellation = null;

            // The progress panel and busy state are reset unless the scan is about to continue
            // with them.
            if (!continueToImport)
            {
                UpdateScanProgressPanel(false);
                SetBusyState(false, null, enableScanButton: true, showProgressPanel: false, showCancelButton: false);
            }
        }

        // Reached only after a successful search. With no supported files, the user gets an
        // information box and no scan runs.
        if (_selectedFiles.Count == 0)
        {
            DiagnosticsLog.Info("auto_scan.no_supported_files", operationId: operationId);
            AppMessageBox.Show(
                this,
                LanguageCatalog.Get("scan.auto.empty"),
                LanguageCatalog.Get("scan.auto.title"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            UpdateScanProgressPanel(false);
            SetBusyState(false, null, enableScanButton: true, showProgressPanel: false, showCancelButton: false);
            return;
        }

        // Passing reuseBusyState keeps the busy and progress UI set up during discovery, so there
        // is no gap between discovery and the scan.
        await RunScanAsync(
            showStepAfterScan: true,
            showCompletionBanner: true,
            showProgressUi: true,
            "AutoScan",
            reuseBusyState: true);
    }

    /// <summary>
    /// Opens a folder picker and, when the user confirms, passes the folder to ImportFolderAsync.
    /// FolderName is treated as non-null after a true result.
    /// </summary>
    private async void ImportFolderButton_Click(object sender, RoutedEventArgs e)
    {
        if (ShouldIgnoreImportClickAfterMainMenuDismissal())
        {
            e.Handled = true;
            return;
        }

        CancelStartupLibraryRestore("import_folder");
        var dialog = new OpenFolderDialog
        {
            Title = LanguageCatalog.Get("scan.import.folder_dialog_title")
        };

        if (dialog.ShowDialog() == true)
        {
            var folderPath = dialog.FolderName!;
            DiagnosticsLog.Info("import.folder.selected", new { folderPath });
            await ImportFolderAsync(folderPath);
        }
    }

    /// <summary>
    /// Finds the folder's music files, adds them to the selection and scans the new ones; the
    /// folder button and a recent folder import through here.
    /// </summary>
    private async Task ImportFolderAsync(string folderPath)
    {
        // A null result means discovery was cancelled or failed and the user was already told, so
        // nothing more happens here.
        var discoveredFiles = await DiscoverImportedFolderFilesAsync([folderPath]);
        if (discoveredFiles == null)
        {
            return;
        }

        // When no supported files are found, the selection is left untouched. Only the status pill
        // and the drop-zone hint change, and no scan runs.
        if (discoveredFiles.Count == 0)
        {
            DiagnosticsLog.Info("import.folder.no_supported_files", new { folderPath });
            StatusPillText.Text = LanguageCatalog.Get("selection.no_supported_files");
            DropZoneHintText.Text = LanguageCatalog.Get("selection.no_supported_files_detail");
            return;
        }

        DiagnosticsLog.Info(
            "import.folder.discovered",
            new
            {
                folderPath,
                discoveredFiles.Count
            });
        // The folder is passed as a folder source with its discovered files and no direct files.
        // The returned incoming files are what get scanned.
        var incomingFiles = AppendImportedSources([folderPath], discoveredFiles, []);
        await RunScanForImportedFilesAsync(
            incomingFiles,
            "FolderImport");
    }

    /// <summary>
    /// Multi-select file picker with a localized filter. The chosen files skip discovery and are
    /// passed both as the file list and as direct-file sources.
    /// </summary>
    private async void ImportFilesButton_Click(object sender, RoutedEventArgs e)
    {
        if (ShouldIgnoreImportClickAfterMainMenuDismissal())
        {
            e.Handled = true;
            return;
        }

        CancelStartupLibraryRestore("import_files");
        var dialog = new OpenFileDialog
        {
            Title = LanguageCatalog.Get("scan.import.files_dialog_title"),
            Multiselect = true,
            Filter = LanguageCatalog.Get("scan.import.files_dialog_filter")
        };

        if (dialog.ShowDialog() == true)
        {
            DiagnosticsLog.Info("import.files.selected", new { dialog.FileNames.Length });
            var incomingFiles = AppendImportedSources([], dialog.FileNames, dialog.FileNames);
            await RunScanForImportedFilesAsync(
                incomingFiles,
                "FileImport");
        }
    }

    /// <summary>
    /// Returns the discovered files. It returns an empty list when no folders are given, and null
    /// after cancellation or failure once the user has been informed. It owns _scanCancellation
    /// while it runs, and its finally block always clears the busy and progress UI before
    /// returning.
    /// </summary>
    private async Task<List<string>?> DiscoverImportedFolderFilesAsync(IReadOnlyList<string> folderPaths)
    {
        // With no folders, it returns before creating a token or touching the busy state.
        if (folderPaths.Count == 0)
        {
            return [];
        }

        _scanCancellation?.Dispose();
        _scanCancellation = new CancellationTokenSource();
        var cancellationToken = _scanCancellation.Token;
        var operationId = DiagnosticsLog.CreateOperationId();

        try
        {
            SetBusyState(
                true,
                LanguageCatalog.Get("scan.import.folder.busy"),
                showProgressPanel: true,
                showCancelButton: true);
            UpdateScanProgressPanel(
                true,
                LanguageCatalog.Get("scan.import.folder.title"),
                LanguageCatalog.Get("scan.import.folder.detail"));
            ScanProgressPanel.BringIntoView();
            // Awaiting an empty call at Render priority lets the busy and progress panel appear
            // before discovery starts on the thread pool.
            await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render);

            var progress = CreateThrottledScanProgressReporter(showProgressUi: true);
            // DiscoverImportedFolderFiles runs on the thread pool with the throttled progress
            // reporter and the same token, so the cancel button can stop it.
            var discoveredFiles = await Task.Run(
                () => DiscoverImportedFolderFiles(folderPaths, progress, cancellationToken),
                cancellationToken);
            DiagnosticsLog.Info(
                "import.folder.discovery_completed",
                new
                {
                    FolderCount = folderPaths.Count,
                    discoveredFiles.Count
                },
                operationId);

            return discoveredFiles;
        }
        catch (OperationCanceledException)
        {
            // Cancellation shows the same pill and banner as a cancelled auto scan. It returns
            // null so the caller skips its scan.
            DiagnosticsLog.Warning(
                "import.folder.discovery_cancelled",
                new { FolderCount = folderPaths.Count },
                operationId);
            StatusPillText.Text = LanguageCatalog.Get("scan.status.cancelled");
            ShowStatusBanner(
                LanguageCatalog.Get("scan.banner_cancelled.title"),
                LanguageCatalog.Get("scan.banner_cancelled.detail"),
                "#EDF3FA",
                "#B8CAE6");
            return null;
        }
        catch (Exception ex)
        {
            // Any other failure is logged with the folder count and shown as a scan error. It
            // returns null so the caller stops.
            DiagnosticsLog.Error(
                "import.folder.discovery_failed",
                ex,
                new { FolderCount = folderPaths.Count },
                operationId);
            AppMessageBox.Show(
                this,
                LanguageCatalog.Format("scan.error.failed", ex.Message),
                LanguageCatalog.Get("scan.error.title"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            return null;
        }
        finally
        {
            // Unlike auto scan, discovery always resets the progress panel and busy state here, on
            // success as well as on failure.
            _scanCancellation?.Dispose();
            _scanCancellation = null;
            UpdateScanProgressPanel(false);
            SetBusyState(false, null, enableScanButton: true, showProgressPanel: false, showCancelButton: false);
        }
    }
}
