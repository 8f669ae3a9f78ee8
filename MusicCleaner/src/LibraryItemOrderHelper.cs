/*
 * Reorders list items after a drag-and-drop, matching items by path while ignoring case. Reorder
 * lifts the dragged items out in their list order and inserts them as one block before or after
 * the target, or at the end. ReorderSourceRecordsByVisibleOrder maps a new visible order back onto
 * the full record list. Each slot held by a visible record is refilled in visible order, while
 * records that are not visible keep their positions.
 */
namespace MusicCleaner;

internal sealed record LibraryItemReorderResult<T>(IReadOnlyList<T> OrderedItems, IReadOnlyList<T> MovedItems);

internal static class LibraryItemOrderHelper
{
    public static LibraryItemReorderResult<T>? Reorder<T>(
        IReadOnlyList<T> items,
        IReadOnlyList<string> draggedPaths,
        Func<T, string> pathSelector,
        string? targetPath,
        bool insertAfterTarget)
    {
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(draggedPaths);
        ArgumentNullException.ThrowIfNull(pathSelector);

        // Dropping onto one of the dragged items counts as no move.
        if (!string.IsNullOrWhiteSpace(targetPath) && draggedPaths.Contains(targetPath, StringComparer.OrdinalIgnoreCase))
        {
            return null;
        }

        List<T> draggedItems = items
            .Where(item => draggedPaths.Contains(pathSelector(item), StringComparer.OrdinalIgnoreCase))
            .ToList();
        if (draggedItems.Count == 0)
        {
            return null;
        }

        List<T> remainingItems = items
            .Where(item => !draggedPaths.Contains(pathSelector(item), StringComparer.OrdinalIgnoreCase))
            .ToList();
        // When every item is dragged, there is nothing left to place them against.
        if (remainingItems.Count == 0)
        {
            return null;
        }

        // Example: items A, B, C, D and dragging B onto D with insertAfterTarget. The remaining
        // items are A, C, D, and D's index 2 becomes 3, giving A, C, D, B.
        int targetIndex = string.IsNullOrWhiteSpace(targetPath)
            ? remainingItems.Count
            : remainingItems.FindIndex(item => string.Equals(pathSelector(item), targetPath, StringComparison.OrdinalIgnoreCase));

        // A target path that matches no remaining item falls back to appending at the end.
        if (targetIndex < 0)
        {
            targetIndex = remainingItems.Count;
        }
        else if (insertAfterTarget)
        {
            targetIndex += 1;
        }

        targetIndex = Math.Clamp(targetIndex, 0, remainingItems.Count);
        remainingItems.InsertRange(targetIndex, draggedItems);
        // MovedItems follow the original list order, not the order of draggedPaths.
        return new LibraryItemReorderResult<T>(remainingItems, draggedItems);
    }

    public static IReadOnlyList<TSource> ReorderSourceRecordsByVisibleOrder<TVisible, TSource>(
        IReadOnlyList<TVisible> visibleItems,
        IReadOnlyList<TSource> sourceRecords,
        Func<TVisible, string> visiblePathSelector,
        Func<TSource, string> sourcePathSelector)
    {
        ArgumentNullException.ThrowIfNull(visibleItems);
        ArgumentNullException.ThrowIfNull(sourceRecords);
        ArgumentNullException.ThrowIfNull(visiblePathSelector);
        ArgumentNullException.ThrowIfNull(sourcePathSelector);

        // When several records share a path, the first one represents it.
        Dictionary<string, TSource> recordsByPath = BuildFirstItemMap(sourceRecords, sourcePathSelector);
        // Visible paths with no source record are dropped, so every entry can be looked up in
        // recordsByPath below.
        List<string> visiblePaths = BuildDistinctPathList(visibleItems, visiblePathSelector)
            .Where(recordsByPath.ContainsKey)
            .ToList();

        if (visiblePaths.Count == 0)
        {
            // Returns a new list in the original order, not the input instance.
            return sourceRecords.ToList();
        }

        HashSet<string> visiblePathSet = visiblePaths.ToHashSet(StringComparer.OrdinalIgnoreCase);
        int visibleIndex = 0;
        List<TSource> reorderedRecords = new(sourceRecords.Count);
        // Example: sources A, X, B, C with X not visible and visible order C, A, B. The slots at
        // positions 0, 2 and 3 become C, A, B, giving C, X, A, B.
        foreach (TSource sourceRecord in sourceRecords)
        {
            string path = sourcePathSelector(sourceRecord);
            if (!visiblePathSet.Contains(path))
            {
                reorderedRecords.Add(sourceRecord);
                continue;
            }

            // A path repeated in the sources can use up more slots than there are visible paths;
            // those extra slots keep their own record.
            if (visibleIndex >= visiblePaths.Count)
            {
                reorderedRecords.Add(sourceRecord);
                continue;
            }

            reorderedRecords.Add(recordsByPath[visiblePaths[visibleIndex]]);
            visibleIndex++;
        }

        return reorderedRecords;
    }

    private static List<string> BuildDistinctPathList<TItem>(IReadOnlyList<TItem> items, Func<TItem, string> pathSelector)
    {
        List<string> paths = new();
        HashSet<string> seenPaths = new(StringComparer.OrdinalIgnoreCase);
        for (int index = 0; index < items.Count; index++)
        {
            string path = pathSelector(items[index]);
            // Blank paths are skipped, and for repeated paths only the first occurrence is kept,
            // ignoring case.
            if (string.IsNullOrWhiteSpace(path) || !seenPaths.Add(path))
            {
                continue;
            }

            paths.Add(path);
        }

        return paths;
    }

    private static Dictionary<string, TItem> BuildFirstItemMap<TItem>(IReadOnlyList<TItem> items, Func<TItem, string> pathSelector)
    {
        Dictionary<string, TItem> map = new(StringComparer.OrdinalIgnoreCase);
        for (int index = 0; index < items.Count; index++)
        {
            string path = pathSelector(items[index]);
            if (!string.IsNullOrWhiteSpace(path) && !map.ContainsKey(path))
            {
                map[path] = items[index];
            }
        }

        return map;
    }
}
