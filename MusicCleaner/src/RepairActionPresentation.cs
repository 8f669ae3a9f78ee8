/*
 * Turns repair action types and per-file repair results into localized text and into ActionRow
 * lists for display. All text comes from LanguageCatalog keys, and action types with no case of
 * their own fall back to a ".default" key. Status, summary and detail are picked per action and
 * per outcome, and some cases show the repair's own Message instead of catalog text.
 * IsManualReviewSkippedResult marks certain skips as needing manual review by matching the message
 * text, and the status, summary and detail choices all depend on it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using MusicCleaner.Core.Models;
using MusicCleaner.Localization;

namespace MusicCleaner
{
    internal static class RepairActionPresentation
    {
        /// <summary>
        /// Name of the action, looked up from an "action.display.*" key.
        /// </summary>
        public static string GetActionDisplayName(RepairActionType actionType)
        {
            return actionType switch
            {
                RepairActionType.FixId3Info => LanguageCatalog.Get("action.display.id3"),
                RepairActionType.RefreshSongInfo => LanguageCatalog.Get("action.display.refresh"),
                RepairActionType.FixLyrics => LanguageCatalog.Get("action.display.lyrics"),
                RepairActionType.UpgradeCoverArt => LanguageCatalog.Get("action.display.cover"),
                RepairActionType.NormalizeVolume => LanguageCatalog.Get("action.display.volume"),
                RepairActionType.RenameFiles => LanguageCatalog.Get("action.display.filename"),
                RepairActionType.OrganizeLibrary => LanguageCatalog.Get("action.display.folder"),
                _ => LanguageCatalog.Get("action.display.default")
            };
        }

        /// <summary>
        /// Short label for the action, from an "action.label.*" key; PrefixActionRow also uses it.
        /// </summary>
        public static string GetQuickRepairActionLabel(RepairActionType actionType)
        {
            return actionType switch
            {
                RepairActionType.FixId3Info => LanguageCatalog.Get("action.label.id3"),
                RepairActionType.RefreshSongInfo => LanguageCatalog.Get("action.label.refresh"),
                RepairActionType.FixLyrics => LanguageCatalog.Get("action.label.lyrics"),
                RepairActionType.UpgradeCoverArt => LanguageCatalog.Get("action.label.cover"),
                RepairActionType.NormalizeVolume => LanguageCatalog.Get("action.label.volume"),
                RepairActionType.RenameFiles => LanguageCatalog.Get("action.label.filename"),
                RepairActionType.OrganizeLibrary => LanguageCatalog.Get("action.label.folder"),
                _ => LanguageCatalog.Get("action.label.default")
            };
        }

        /// <summary>
        /// Longer text for the action, from an "action.description.*" key.
        /// </summary>
        public static string GetQuickRepairActionDescription(RepairActionType actionType)
        {
            return actionType switch
            {
                RepairActionType.FixId3Info => LanguageCatalog.Get("action.description.id3"),
                RepairActionType.RefreshSongInfo => LanguageCatalog.Get("action.description.refresh"),
                RepairActionType.FixLyrics => LanguageCatalog.Get("action.description.lyrics"),
                RepairActionType.UpgradeCoverArt => LanguageCatalog.Get("action.description.cover"),
                RepairActionType.NormalizeVolume => LanguageCatalog.Get("action.description.volume"),
                RepairActionType.RenameFiles => LanguageCatalog.Get("action.description.filename"),
                RepairActionType.OrganizeLibrary => LanguageCatalog.Get("action.description.folder"),
                _ => LanguageCatalog.Get("action.description.default")
            };
        }

        /// <summary>
        /// Makes one row per result. Status, summary and detail depend on both the action and the
        /// result, while the file paths and the online match suggestion are copied straight from
        /// the result. When coverImageFactory is null, every row's image is null.
        /// </summary>
        public static IReadOnlyList<ActionRow> BuildRepairRows(
            RepairActionType actionType,
            IEnumerable<RepairExecutionItemResult> items,
            Func<RepairExecutionItemResult, ImageSource?>? coverImageFactory = null)
        {
            return items
                .Select(item => new ActionRow(
                    item.FileName,
                    GetResultStatusText(actionType, item),
                    GetRepairSummary(actionType, item),
                    GetRepairDetails(actionType, item),
                    item.FilePath,
                    item.TargetFilePath,
                    item.OriginalFilePath,
                    item.OnlineMatchSuggestion,
                    coverImageFactory?.Invoke(item),
                    ActionType: actionType))
                .ToList();
        }

        /// <summary>
        /// Restore rows have no action type, so the status-only overload is used. Any status other
        /// than Succeeded, Skipped included, gets the "restore.summary.failed" summary. The detail
        /// is DetailMessage, or Message when that is null.
        /// </summary>
        public static IReadOnlyList<ActionRow> BuildRestoreRows(IEnumerable<RepairExecutionItemResult> items)
        {
            return items
                .Select(item => new ActionRow(
                    item.FileName,
                    item.Status == RepairExecutionStatus.Succeeded ? LanguageCatalog.Get("restore.status.restored") : GetResultStatusText(item.Status),
                    item.Status == RepairExecutionStatus.Succeeded ? LanguageCatalog.Get("restore.summary.restored") : LanguageCatalog.Get("restore.summary.failed"),
                    item.DetailMessage ?? item.Message,
                    item.FilePath,
                    item.TargetFilePath,
                    item.OriginalFilePath))
                .ToList();
        }

        /// <summary>
        /// Gives back a copy of the row with ActionLabel and ActionType set for the given action;
        /// the other members stay as they were.
        /// </summary>
        public static ActionRow PrefixActionRow(RepairActionType actionType, ActionRow row)
        {
            return row with
            {
                ActionLabel = GetQuickRepairActionLabel(actionType),
                ActionType = actionType
            };
        }

        /// <summary>
        /// A status with no case of its own is shown as its enum name.
        /// </summary>
        private static string GetResultStatusText(RepairExecutionStatus status)
        {
            return status switch
            {
                RepairExecutionStatus.Succeeded => LanguageCatalog.Get("result.status.updated"),
                RepairExecutionStatus.Skipped => LanguageCatalog.Get("result.status.skipped"),
                RepairExecutionStatus.Failed => LanguageCatalog.Get("result.status.failed"),
                _ => status.ToString()
            };
        }

        /// <summary>
        /// A skip counted as manual review gets its own status text; every other result uses the
        /// plain status text.
        /// </summary>
        private static string GetResultStatusText(RepairActionType actionType, RepairExecutionItemResult item)
        {
            return IsManualReviewSkippedResult(actionType, item)
                ? LanguageCatalog.Get("result.status.needs_manual_review")
                : GetResultStatusText(item.Status);
        }

        /// <summary>
        /// Successes always take catalog text. Skips show the repair's Message for lyrics, cover
        /// and volume, and also for manual-review skips of ID3, rename and organize. Those guarded
        /// arms have to come before the plain arm for the same action, or the general skip text
        /// would take over. Failed rename and organize show Message; other failures take catalog
        /// text. A status with no case of its own also shows Message.
        /// </summary>
        private static string GetRepairSummary(RepairActionType actionType, RepairExecutionItemResult item)
        {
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
                    RepairActionType.FixId3Info when IsManualReviewSkippedResult(actionType, item) => item.Message,
                    RepairActionType.FixId3Info => LanguageCatalog.Get("result.summary.skip.id3"),
                    RepairActionType.RefreshSongInfo => LanguageCatalog.Get("result.summary.skip.refresh"),
                    RepairActionType.FixLyrics => item.Message,
                    RepairActionType.UpgradeCoverArt => item.Message,
                    RepairActionType.NormalizeVolume => item.Message,
                    RepairActionType.RenameFiles when IsManualReviewSkippedResult(actionType, item) => item.Message,
                    RepairActionType.RenameFiles => LanguageCatalog.Get("result.summary.skip.filename"),
                    RepairActionType.OrganizeLibrary when IsManualReviewSkippedResult(actionType, item) => item.Message,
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
        /// After a success, lyrics and cover show fixed catalog text, and every other action shows
        /// DetailMessage, or Message when that is null.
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
                    RepairActionType.RenameFiles => item.DetailMessage ?? item.Message,
                    RepairActionType.OrganizeLibrary => item.DetailMessage ?? item.Message,
                    _ => item.DetailMessage ?? item.Message
                };
            }

            // A manual-review skip shows DetailMessage, or Message when that is null.
            if (IsManualReviewSkippedResult(actionType, item))
            {
                return item.DetailMessage ?? item.Message;
            }

            // Failed rename and organize already show Message as their summary, so the detail here
            // is only DetailMessage, or empty when that is null. Every other case falls back to
            // Message.
            return item.Status == RepairExecutionStatus.Failed &&
                (actionType == RepairActionType.RenameFiles || actionType == RepairActionType.OrganizeLibrary)
                ? (item.DetailMessage ?? string.Empty)
                : item.DetailMessage ?? item.Message;
        }

        /// <summary>
        /// Only skipped results can count, and only for the ID3, lyrics, rename and organize
        /// actions.
        /// </summary>
        public static bool IsManualReviewSkippedResult(RepairActionType actionType, RepairExecutionItemResult item)
        {
            if (item.Status != RepairExecutionStatus.Skipped)
            {
                return false;
            }

            // The check is an exact, case-sensitive match between the result's Message and the
            // catalog text for that action's reason. It holds only if the repair stored the same
            // text that LanguageCatalog gives back at the moment this runs.
            return actionType switch
            {
                RepairActionType.FixId3Info => string.Equals(item.Message, LanguageCatalog.Get("repair.id3.no_safe_changes"), StringComparison.Ordinal),
                RepairActionType.FixLyrics => string.Equals(item.Message, LanguageCatalog.Get("repair.lyrics.not_found"), StringComparison.Ordinal),
                RepairActionType.RenameFiles => string.Equals(item.Message, LanguageCatalog.Get("repair.filename.target_exists"), StringComparison.Ordinal),
                RepairActionType.OrganizeLibrary => string.Equals(item.Message, LanguageCatalog.Get("repair.folder.target_exists"), StringComparison.Ordinal),
                _ => false
            };
        }
    }
}
