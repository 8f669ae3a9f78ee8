/*
 * Turns a library repair-statistics snapshot into the localized text lines and card styling shown
 * in the queue summary area. Each text builder also reads the window's
 * `_duplicateReviewGroupCount` field. `IsReviewOnlyQueueState` picks between two phrasings:
 * review-only strings, or the general line from `BuildQueueSummaryLine`, which gets " - " and a
 * duplicate count appended when duplicate groups exist. Passing a percent switches that line from
 * "summary" keys to "readiness" keys. Every string comes from `LanguageCatalog`, so the argument
 * order in each `Format` call must match the placeholders of its key.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using TagLib;
using MusicCleaner.Core.Models;
using MusicCleaner.Core.Services;
using MusicCleaner.Localization;
using Application = System.Windows.Application;
namespace MusicCleaner;

public partial class MainWindow : Window
{
    /// <summary>
    /// Review-only means tracks were scanned, nothing is left to repair or clean, and manual review
    /// or duplicate groups remain. For example, 50 total, 0 repair, 0 cleanup and 3 manual gives
    /// true. With 0 total tracks the result is false even if duplicate groups exist.
    /// </summary>
    private bool IsReviewOnlyQueueState(LibraryRepairStatisticsSnapshot counts)
    {
        return counts.TotalTracks > 0
            && counts.RepairTracks == 0
            && counts.CleanupTracks == 0
            && (counts.ManualReviewTracks > 0 || _duplicateReviewGroupCount > 0);
    }

    private string BuildQueueSummaryMetaText(LibraryRepairStatisticsSnapshot counts)
    {
        // Both branches end with this read-only note as a second line.
        var readOnlySuffix = LanguageCatalog.Get("queue.meta.scan_readonly_note");
        if (IsReviewOnlyQueueState(counts))
        {
            return LanguageCatalog.Get("queue.meta.review_only_complete") + Environment.NewLine + readOnlySuffix;
        }

        // No percent is passed here, so the line uses the total-track "summary" keys.
        var queueSummary = BuildQueueSummaryLine(counts);
        if (_duplicateReviewGroupCount > 0)
        {
            queueSummary += " - " + LanguageCatalog.Format("queue.meta.duplicates_only_collapsed", _duplicateReviewGroupCount);
        }
        return queueSummary + Environment.NewLine + readOnlySuffix;
    }

    private string BuildQueueCollapsedMetaText(LibraryRepairStatisticsSnapshot counts, int percent)
    {
        // The collapsed variant is a single line with no read-only note.
        if (IsReviewOnlyQueueState(counts))
        {
            if (counts.ManualReviewTracks > 0 && _duplicateReviewGroupCount > 0)
            {
                return LanguageCatalog.Format(
                    "queue.meta.review_only_collapsed_with_duplicates",
                    counts.ManualReviewTracks,
                    _duplicateReviewGroupCount);
            }

            // In review-only state at least one count is positive, so zero manual tracks here
            // implies duplicate groups exist.
            return counts.ManualReviewTracks > 0
                ? LanguageCatalog.Format("queue.meta.review_only_collapsed", counts.ManualReviewTracks)
                : LanguageCatalog.Format("queue.meta.duplicates_only_collapsed", _duplicateReviewGroupCount);
        }

        // The percent is passed through, so this line uses the "readiness" keys.
        return BuildQueueSummaryLine(counts, percent)
            + (_duplicateReviewGroupCount > 0
                ? " - " + LanguageCatalog.Format("queue.meta.duplicates_only_collapsed", _duplicateReviewGroupCount)
                : string.Empty);
    }

    /// <summary>
    /// Uses the same three-way choice as the collapsed text but with score detail keys. Whenever
    /// the manual count is zero, the duplicates key is used, even if the duplicate count is zero
    /// too.
    /// </summary>
    private string BuildQueueReviewOnlyDetailText(LibraryRepairStatisticsSnapshot counts)
    {
        if (counts.ManualReviewTracks > 0 && _duplicateReviewGroupCount > 0)
        {
            return LanguageCatalog.Format(
                "queue.score.auto_complete_detail_with_duplicates",
                counts.ManualReviewTracks,
                _duplicateReviewGroupCount);
        }

        return counts.ManualReviewTracks > 0
            ? LanguageCatalog.Format("queue.score.auto_complete_detail_tracks", counts.ManualReviewTracks)
            : LanguageCatalog.Format("queue.score.auto_complete_detail_duplicates", _duplicateReviewGroupCount);
    }

    /// <summary>
    /// Clears the text of all three chips and collapses them, so no chip is shown whatever the
    /// counts are.
    /// </summary>
    private void UpdateQueueSummaryChips()
    {
        SetQueueSummaryChip(
            LibraryQueueSummaryPrimaryChipBorder,
            LibraryQueueSummaryPrimaryChipText,
            string.Empty,
            isVisible: false);
        SetQueueSummaryChip(
            LibraryQueueSummarySecondaryChipBorder,
            LibraryQueueSummarySecondaryChipText,
            string.Empty,
            isVisible: false);
        SetQueueSummaryChip(
            LibraryQueueSummaryDuplicateChipBorder,
            LibraryQueueSummaryDuplicateChipText,
            string.Empty,
            isVisible: false);
    }

    /// <summary>
    /// A total of zero or less gives the empty hint; otherwise the hint carries the scanned track
    /// count.
    /// </summary>
    private string BuildLibraryQueueSummaryHeadlineText(LibraryRepairStatisticsSnapshot counts)
    {
        if (counts.TotalTracks <= 0)
        {
            return LanguageCatalog.Get("queue.hint.empty");
        }

        return LanguageCatalog.Format("queue.hint.scanned", counts.TotalTracks);
    }

    private static void SetQueueSummaryChip(Border border, TextBlock textBlock, string text, bool isVisible)
    {
        textBlock.Text = text;
        // Collapsed rather than Hidden, so the chip border takes up no layout space.
        border.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
    }

    private string BuildQueueSummaryLine(LibraryRepairStatisticsSnapshot counts, int? percent = null)
    {
        // A total of zero or less short-circuits to the zero message before any actionable or
        // manual count is read.
        if (counts.TotalTracks <= 0)
        {
            return LanguageCatalog.Get("queue.meta.zero");
        }

        var queueTotal = counts.ActionableTracks;
        var manualTotal = counts.ManualReviewTracks;

        // The order of checks matters: both counts positive, then manual only, then everything
        // else, including zero actionable tracks. For example, total 120, actionable 8, manual 2
        // and no percent gives summary_with_manual(120, 8, 2). The readiness keys take the percent
        // where the summary keys take the total.
        if (manualTotal > 0 && queueTotal > 0)
        {
            return percent.HasValue
                ? LanguageCatalog.Format("queue.meta.readiness_with_manual", percent.Value, queueTotal, manualTotal)
                : LanguageCatalog.Format("queue.meta.summary_with_manual", counts.TotalTracks, queueTotal, manualTotal);
        }

        if (manualTotal > 0)
        {
            return percent.HasValue
                ? LanguageCatalog.Format("queue.meta.readiness_manual_only", percent.Value, manualTotal)
                : LanguageCatalog.Format("queue.meta.manual_only", counts.TotalTracks, manualTotal);
        }

        return percent.HasValue
            ? LanguageCatalog.Format("queue.meta.readiness", percent.Value, queueTotal)
            : LanguageCatalog.Format("queue.meta.summary", counts.TotalTracks, queueTotal);
    }

    private int CountTracksWithIssueCategory(IssueCategory category)
    {
        // Counts each source record through its presentation record, so a track with several
        // issues of the category counts once.
        return GetCurrentLibrarySourceRecords()
            .Select(record => GetPresentationRecord(record, record.FilePath))
            .Count(record => record.Issues.Any(issue => issue.Category == category));
    }

    /// <summary>
    /// For example, total 40 and remaining 9 gives completed 31, which is 77.5 and rounds away from
    /// zero to 78. If remaining exceeds the total, the clamp gives 0; a negative remaining gives
    /// 100.
    /// </summary>
    private static int GetCompletionPercent(int total, int remaining)
    {
        if (total <= 0)
        {
            return 0;
        }

        var completed = Math.Clamp(total - remaining, 0, total);
        return (int)Math.Round(completed * 100d / total, MidpointRounding.AwayFromZero);
    }

    private static void UpdateQueueActionCardStyle(
        bool isComplete,
        Border border,
        TextBlock label,
        TextBlock pill,
        TextBlock detail,
        TextBlock action,
        Border iconBorder,
        TextBlock iconText,
        Color defaultBackground,
        Color defaultBorder,
        Color defaultLabel,
        Color defaultPrimary,
        Color defaultSecondary,
        Color defaultIconBackground)
    {
        // The complete state uses fixed neutral colors, while the incomplete state uses the
        // caller's defaults. New brushes are created on every call.
        border.Background = isComplete
            ? new SolidColorBrush(Color.FromRgb(0xFB, 0xFC, 0xFE))
            : new SolidColorBrush(defaultBackground);
        border.BorderBrush = isComplete
            ? new SolidColorBrush(Color.FromRgb(0xD6, 0xDE, 0xE8))
            : new SolidColorBrush(defaultBorder);
        border.BorderThickness = new Thickness(1);

        label.Foreground = isComplete
            ? new SolidColorBrush(Color.FromRgb(0x4F, 0x60, 0x72))
            : new SolidColorBrush(defaultLabel);
        pill.Foreground = isComplete
            ? new SolidColorBrush(Color.FromRgb(0x28, 0x32, 0x3F))
            : new SolidColorBrush(defaultPrimary);
        detail.Foreground = isComplete
            ? new SolidColorBrush(Color.FromRgb(0x4F, 0x60, 0x72))
            : new SolidColorBrush(defaultSecondary);
        action.Foreground = isComplete
            ? new SolidColorBrush(Color.FromRgb(0x24, 0x56, 0x3A))
            : new SolidColorBrush(defaultPrimary);

        // In the complete state, the icon's success brushes are taken by key from
        // application-level resources.
        iconBorder.Background = isComplete
            ? (Brush)Application.Current.Resources["SuccessSurfaceStrongBrush"]
            : new SolidColorBrush(defaultIconBackground);
        iconBorder.BorderBrush = isComplete
            ? (Brush)Application.Current.Resources["SuccessBorderBrush"]
            : Brushes.Transparent;
        // The icon border is drawn only when complete; otherwise its thickness is zero to go with
        // the transparent brush.
        iconBorder.BorderThickness = isComplete ? new Thickness(1) : new Thickness(0);
        iconText.Foreground = isComplete
            ? new SolidColorBrush(Color.FromRgb(0x24, 0x56, 0x3A))
            : new SolidColorBrush(defaultPrimary);
        // The glyph flips between a check mark for complete and an arrow for pending.
        iconText.Text = isComplete ? "✓" : "→";
    }
}
