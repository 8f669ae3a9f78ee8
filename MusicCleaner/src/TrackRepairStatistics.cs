using MusicCleaner.Core.Models;

namespace MusicCleaner;

/// <summary>
/// The actions one track can run now, split into repairs and cleanup (rename and organize).
/// </summary>
internal sealed record TrackRepairStatistics(
    IReadOnlySet<RepairActionType> ActionTypes,
    int RepairActionCount,
    int CleanupActionCount)
{
    public bool HasRepairActions => RepairActionCount > 0;

    public bool HasCleanupActions => CleanupActionCount > 0;

    public int TotalActionCount => RepairActionCount + CleanupActionCount;
}
