
/*
 * Restores a library list's selection and scroll position after its rows change. Two methods
 * record path-to-row-index pins into a dictionary the caller owns. BuildReselectionPlan chooses
 * which wanted paths still have rows and which of them is the anchor. ComputeTargetIndex and
 * ComputeTargetScrollOffset turn the saved anchor index and offset into a move target, returning
 * null when nothing should move. Path comparisons made here ignore case, and the service keeps no
 * state of its own.
 */
namespace MusicCleaner;

internal sealed record LibrarySelectionRestoreContext(
    IReadOnlyList<string> SelectedPaths,
    string? AnchorPath,
    int? AnchorVisibleIndex,
    double? AnchorOffsetFromTop);

internal sealed record LibrarySelectionReselectionPlan(
    IReadOnlyList<string> SelectedPaths,
    string? AnchorPath);

internal sealed class LibrarySelectionRestoreService
{
    public void RememberVisiblePositions(
        IDictionary<string, int> pinnedPositions,
        IEnumerable<string> visiblePaths)
    {
        // Indexes count from 0 in enumeration order, so a path that appears twice keeps its later
        // index.
        var visibleIndex = 0;
        foreach (var path in visiblePaths)
        {
            pinnedPositions[path] = visibleIndex;
            visibleIndex++;
        }
    }

    public void RememberPinnedPosition(
        IDictionary<string, int> pinnedPositions,
        IReadOnlyList<string> preferredSelectionPaths,
        IReadOnlyList<string> originalSelectionPaths,
        LibrarySelectionRestoreContext selectionRestoreContext)
    {
        // With no saved anchor index there is no position to pin, so the map is left unchanged.
        if (!selectionRestoreContext.AnchorVisibleIndex.HasValue)
        {
            return;
        }

        var preferredAnchorPath = ResolvePinnedAnchorPath(
            preferredSelectionPaths,
            originalSelectionPaths,
            selectionRestoreContext.AnchorPath);

        if (string.IsNullOrWhiteSpace(preferredAnchorPath))
        {
            return;
        }

        // When the anchor has passed to a different path, the old anchor's entry is removed so
        // that only the chosen path keeps the anchor index.
        if (!string.IsNullOrWhiteSpace(selectionRestoreContext.AnchorPath) &&
            !string.Equals(selectionRestoreContext.AnchorPath, preferredAnchorPath, StringComparison.OrdinalIgnoreCase))
        {
            pinnedPositions.Remove(selectionRestoreContext.AnchorPath);
        }

        pinnedPositions[preferredAnchorPath] = selectionRestoreContext.AnchorVisibleIndex.Value;
    }

    public LibrarySelectionReselectionPlan BuildReselectionPlan(
        IEnumerable<string> filePaths,
        Func<string, bool> rowExists,
        LibrarySelectionRestoreContext selectionRestoreContext)
    {
        // Blank paths are dropped, and paths differing only by case collapse to their first
        // occurrence.
        var selectablePaths = BuildDistinctPaths(filePaths);

        if (selectablePaths.Count == 0)
        {
            return new LibrarySelectionReselectionPlan(Array.Empty<string>(), AnchorPath: null);
        }

        // Keeps the input order and drops paths that no longer have a row.
        var visiblePaths = selectablePaths.Where(rowExists).ToList();
        if (visiblePaths.Count == 0)
        {
            return new LibrarySelectionReselectionPlan(Array.Empty<string>(), AnchorPath: null);
        }

        // Example: wanted [a, b, c] with anchor "B", but only a and c have rows, gives the plan
        // [a, c] with anchor a.
        var anchorPath = selectionRestoreContext.AnchorPath is not null &&
                         visiblePaths.Contains(selectionRestoreContext.AnchorPath, StringComparer.OrdinalIgnoreCase)
            ? selectionRestoreContext.AnchorPath
            : visiblePaths[0];

        return new LibrarySelectionReselectionPlan(visiblePaths, anchorPath);
    }

    public int? ComputeTargetIndex(
        LibrarySelectionRestoreContext selectionRestoreContext,
        int currentIndex,
        int itemCount)
    {
        // Null means there is no anchor to restore or no valid list position to move from.
        if (!selectionRestoreContext.AnchorVisibleIndex.HasValue || currentIndex < 0 || itemCount <= 0)
        {
            return null;
        }

        // Example: anchor index 7 with 5 items clamps to 4, and if the current index is already 4,
        // null is returned.
        var targetIndex = Math.Clamp(selectionRestoreContext.AnchorVisibleIndex.Value, 0, Math.Max(itemCount - 1, 0));
        return targetIndex == currentIndex ? null : targetIndex;
    }

    public double? ComputeTargetScrollOffset(
        LibrarySelectionRestoreContext selectionRestoreContext,
        int rowIndex)
    {
        if (!selectionRestoreContext.AnchorOffsetFromTop.HasValue || rowIndex < 0)
        {
            return null;
        }

        // Example: row 12 with offset 3.5 gives 8.5, while row 2 with offset 5 is floored to 0.
        return Math.Max(0, rowIndex - selectionRestoreContext.AnchorOffsetFromTop.Value);
    }

    internal static List<string> BuildDistinctPaths(IEnumerable<string> paths) =>
        paths
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// Tries in order: the anchor itself if it is still preferred, the only preferred path, the
    /// preferred path at the anchor's former position, then the first preferred path, or null when
    /// there are none.
    /// </summary>
    private static string? ResolvePinnedAnchorPath(
        IReadOnlyList<string> preferredSelectionPaths,
        IReadOnlyList<string> originalSelectionPaths,
        string? anchorPath)
    {
        if (!string.IsNullOrWhiteSpace(anchorPath) &&
            preferredSelectionPaths.Contains(anchorPath, StringComparer.OrdinalIgnoreCase))
        {
            return anchorPath;
        }

        if (preferredSelectionPaths.Count == 1)
        {
            return preferredSelectionPaths[0];
        }

        if (!string.IsNullOrWhiteSpace(anchorPath))
        {
            // Maps by position. Example: original [x, y, z] with anchor y and preferred [p, q, r]
            // gives q.
            var originalAnchor = originalSelectionPaths
                .Select((path, index) => new { Path = path, Index = index })
                .FirstOrDefault(item => string.Equals(item.Path, anchorPath, StringComparison.OrdinalIgnoreCase));

            if (originalAnchor is not null &&
                originalAnchor.Index >= 0 &&
                originalAnchor.Index < preferredSelectionPaths.Count)
            {
                return preferredSelectionPaths[originalAnchor.Index];
            }
        }

        return preferredSelectionPaths.FirstOrDefault();
    }
}
