using MusicCleaner.Core.Models;

namespace MusicCleaner.Infrastructure.Repairs;

public sealed partial class MusicRepairService
{
    /// <summary>
    /// Quick repair runs the selected actions in the enum's own order, each once: tag and online
    /// work come before rename and organize, since the worker rescans after each change and
    /// follows the file to its new path.
    /// </summary>
    private static IReadOnlyList<RepairActionType> OrderQuickRepairActions(IReadOnlyList<RepairActionType> selectedActions)
    {
        return selectedActions.Distinct().Order().ToList();
    }
}
