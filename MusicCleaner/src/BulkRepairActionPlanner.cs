/*
 * Turns previews, execution plans and UI ActionRows into RepairAction objects, each holding one or
 * more RepairFileChange entries. From rows, each FixId3Info row that has an online suggestion
 * becomes its own single-file action. The other rows whose status matches the localized ready or
 * moved label are grouped into one action per action type. Signature-equal grouped actions are
 * collapsed to the first. Because statuses are matched against LanguageCatalog strings, rows must
 * carry status text from the same catalog.
 */
using System.IO;
using MusicCleaner.Core.Models;
using MusicCleaner.Localization;

namespace MusicCleaner;

internal static class BulkRepairActionPlanner
{
    public static RepairAction? CreateActionFromPreview(RepairPreviewResult preview)
    {
        // A preview is reduced to its plan; a None plan yields null.
        return CreateActionFromPlan(preview.Plan);
    }

    public static RepairAction? CreateActionFromRow(ActionRow row)
    {
        if (row.ActionType is not RepairActionType actionType)
        {
            return null;
        }

        // The target resolves to TargetFilePath whenever it is non-blank and to FilePath
        // otherwise, so a row with no target becomes an in-place change.
        bool hasTargetFilePath = !string.IsNullOrWhiteSpace(row.TargetFilePath);
        bool hasTargetFolderPath = string.Equals(row.FileName, LanguageCatalog.Get("common.all_files"), StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrWhiteSpace(row.TargetFilePath);

        return new RepairAction(
            actionType,
            row.Status,
            row.Summary,
            row.Details,
            new[]
            {
                new RepairFileChange(
                    row.FileName,
                    row.FilePath,
                    hasTargetFolderPath
                        ? row.TargetFilePath!
                        : hasTargetFilePath
                            ? row.TargetFilePath!
                            : row.FilePath,
                    row.OriginalFilePath)
                {
                    OnlineMatchSuggestion = row.OnlineMatchSuggestion
                }
            });
    }

    public static IReadOnlyList<RepairAction> CreateOnlineMatchActionsFromRows(IEnumerable<ActionRow> rows)
    {
        // Source and target are both FilePath, so each suggestion-backed tag fix stays in place
        // and yields exactly one change.
        var onlineMatchActions = rows
            .Where(row => row.ActionType == RepairActionType.FixId3Info && row.OnlineMatchSuggestion is not null)
            .Select(row => new RepairAction(
                RepairActionType.FixId3Info,
                row.Status,
                row.Summary,
                row.Details,
                new[]
                {
                    new RepairFileChange(
                        row.FileName,
                        row.FilePath,
                        row.FilePath,
                        row.OriginalFilePath)
                    {
                        OnlineMatchSuggestion = row.OnlineMatchSuggestion
                    }
                }))
            .ToArray();

        // These keep files already covered by a per-file online action out of the grouped actions,
        // so no file appears twice.
        var completedFilePaths = onlineMatchActions
            .SelectMany(action => action.Changes)
            .Select(change => change.FilePath)
            .ToArray();

        // Filters to tracked rows, groups by nullable action type and discards FixId3Info groups.
        // Unlike CreateActionsFromRows, FixId3Info rows without a suggestion are therefore left
        // out entirely here. Null keys cannot reach the Where, because IsTrackedGroupedRepairRow
        // rejects rows without a type.
        var groupedTrackedActions = rows
            .Where(row => IsTrackedGroupedRepairRow(row, completedFilePaths))
            .GroupBy(row => row.ActionType, new RepairActionTypeComparer())
            .Where(group => group.Key is RepairActionType actionType && actionType != RepairActionType.FixId3Info)
            .Select(CreateGroupedActionFromRows)
            .Where(action => action is not null)
            .Cast<RepairAction>()
            .GroupBy(action => action, new RepairActionSignatureComparer())
            .Select(group => group.First())
            .ToArray();

        // Grouped actions come first and the per-file online actions last.
        return groupedTrackedActions.Concat(onlineMatchActions).ToArray();
    }

    /// <summary>
    /// Same split as CreateOnlineMatchActionsFromRows, except that FixId3Info rows without a
    /// suggestion are kept as their own grouped action.
    /// </summary>
    public static IReadOnlyList<RepairAction> CreateActionsFromRows(IEnumerable<ActionRow> rows)
    {
        var onlineAutoFillActions = rows
            .Where(row => row.ActionType == RepairActionType.FixId3Info && row.OnlineMatchSuggestion is not null)
            .Select(row => new RepairAction(
                RepairActionType.FixId3Info,
                row.Status,
                row.Summary,
                row.Details,
                new[]
                {
                    new RepairFileChange(
                        row.FileName,
                        row.FilePath,
                        row.FilePath,
                        row.OriginalFilePath)
                    {
                        OnlineMatchSuggestion = row.OnlineMatchSuggestion
                    }
                }))
            .ToArray();

        var completedFilePaths = onlineAutoFillActions
            .SelectMany(action => action.Changes)
            .Select(change => change.FilePath)
            .ToArray();

        var groupedAutoFillActions = rows
            .Where(row => IsTrackedGroupedRepairRow(row, completedFilePaths))
            .GroupBy(row => row.ActionType, new RepairActionTypeComparer())
            .Where(group => group.Key != RepairActionType.FixId3Info)
            .Select(CreateGroupedActionFromRows)
            .Where(action => action is not null)
            .Cast<RepairAction>()
            .GroupBy(action => action, new RepairActionSignatureComparer())
            .Select(group => group.First())
            .ToArray();

        // Every auto-fill row with a suggestion already has its path in completedFilePaths, so this
        // group holds only ready or moved auto-fill rows that lack a suggestion.
        var groupedRemainingAutoFillActions = rows
            .Where(row => IsTrackedGroupedRepairRow(row, completedFilePaths))
            .GroupBy(row => row.ActionType, new RepairActionTypeComparer())
            .Where(group => group.Key == RepairActionType.FixId3Info)
            .Select(CreateGroupedActionFromRows)
            .Where(action => action is not null)
            .Cast<RepairAction>()
            .GroupBy(action => action, new RepairActionSignatureComparer())
            .Select(group => group.First())
            .ToArray();

        // Order of the result: grouped non-FixId3Info actions, then the remaining FixId3Info
        // group, then the per-file online actions.
        return groupedAutoFillActions.Concat(groupedRemainingAutoFillActions).Concat(onlineAutoFillActions).ToArray();
    }

    public static RepairAction? CreateActionFromPlan(RepairExecutionPlan plan)
    {
        if (plan.ActionType == RepairActionType.None)
        {
            return null;
        }

        return new RepairAction(
            plan.ActionType,
            LanguageCatalog.Get("general.repair"),
            plan.Summary,
            plan.Details,
            plan.Changes
                .Where(change => change.Kind != RepairChangeKind.Unchanged || !string.IsNullOrWhiteSpace(change.OriginalFilePath))
                .Select(change => new RepairFileChange(
                    Path.GetFileName(change.SourcePath),
                    change.SourcePath,
                    change.TargetPath,
                    change.OriginalFilePath)
                {
                    OnlineMatchSuggestion = change.OnlineMatchSuggestion
                })
                .ToArray());
    }

    private static bool IsTrackedGroupedRepairRow(ActionRow row, IReadOnlyCollection<string> completedFilePaths)
    {
        if (row.ActionType is not RepairActionType actionType)
        {
            return false;
        }

        // Path matching is case-insensitive, so "C:\a.mp3" covered by an online action also
        // excludes "c:\A.MP3".
        if (actionType == RepairActionType.FixId3Info &&
            row.OnlineMatchSuggestion is not null &&
            completedFilePaths.Contains(row.FilePath, StringComparer.OrdinalIgnoreCase))
        {
            return false;
        }

        // Only the localized ready or moved status, compared case-insensitively, qualifies; every
        // other status is excluded from grouping.
        return string.Equals(row.Status, LanguageCatalog.Get("common.ready"), StringComparison.OrdinalIgnoreCase) ||
            string.Equals(row.Status, LanguageCatalog.Get("common.moved"), StringComparison.OrdinalIgnoreCase);
    }

    private static RepairAction? CreateGroupedActionFromRows(IEnumerable<ActionRow> rows)
    {
        // The rows are materialized so they can be indexed and enumerated once. An empty group
        // yields null, which callers filter out.
        var materializedRows = rows.ToArray();
        if (materializedRows.Length == 0)
        {
            return null;
        }

        var firstRow = materializedRows[0];
        if (firstRow.ActionType is not RepairActionType actionType)
        {
            return null;
        }

        // Status, summary and details come from the first row only. Only a null TargetFilePath
        // falls back to FilePath; an empty string is passed through as is.
        return new RepairAction(
            actionType,
            firstRow.Status,
            firstRow.Summary,
            firstRow.Details,
            materializedRows.Select(row => new RepairFileChange(
                row.FileName,
                row.FilePath,
                row.TargetFilePath ?? row.FilePath,
                row.OriginalFilePath)
            {
                OnlineMatchSuggestion = row.OnlineMatchSuggestion
            }).ToArray());
    }

    /// <summary>
    /// Used as the GroupBy key comparer for the nullable action type: it applies lifted equality
    /// and hashes null to 0.
    /// </summary>
    private sealed class RepairActionTypeComparer : IEqualityComparer<RepairActionType?>
    {
        public bool Equals(RepairActionType? x, RepairActionType? y)
        {
            return x == y;
        }

        public int GetHashCode(RepairActionType? obj)
        {
            return obj?.GetHashCode() ?? 0;
        }
    }

    /// <summary>
    /// Two actions are equal when type, summary and details match ordinally and their changes give
    /// the same ordered list of "source-&gt;target" pairs. The same changes in a different order
    /// count as different actions.
    /// </summary>
    private sealed class RepairActionSignatureComparer : IEqualityComparer<RepairAction>
    {
        public bool Equals(RepairAction? x, RepairAction? y)
        {
            if (ReferenceEquals(x, y))
            {
                return true;
            }

            if (x is null || y is null)
            {
                return false;
            }

            if (x.ActionType != y.ActionType ||
                !string.Equals(x.Summary, y.Summary, StringComparison.Ordinal) ||
                !string.Equals(x.Details, y.Details, StringComparison.Ordinal))
            {
                return false;
            }

            return string.Equals(
                string.Join(";", x.Changes.Select(change => $"{change.SourcePath}->{change.TargetPath}")),
                string.Join(";", y.Changes.Select(change => $"{change.SourcePath}->{change.TargetPath}")),
                StringComparison.Ordinal);
        }

        public int GetHashCode(RepairAction obj)
        {
            // Built from exactly the fields that Equals compares, so equal actions always hash
            // alike.
            var signature = $"{obj.ActionType}|{obj.Summary}|{obj.Details}|{string.Join(";", obj.Changes.Select(change => $"{change.SourcePath}->{change.TargetPath}"))}";
            return StringComparer.Ordinal.GetHashCode(signature);
        }
    }
}
