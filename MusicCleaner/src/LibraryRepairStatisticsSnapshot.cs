using MusicCleaner.Core.Models;

namespace MusicCleaner;

/// <summary>
/// Track counts behind the library queue summary, computed once per library view.
/// ActionableTrackCounts holds every action type, zero when no track needs it, so it can be
/// indexed without a missing-key check.
/// </summary>
internal sealed record LibraryRepairStatisticsSnapshot(
    int TotalTracks,
    int TracksWithIssues,
    int CleanTracks,
    int TracksWithScannedIssues,
    int ActionableTracks,
    int ManualReviewTracks,
    int RepairTracks,
    int CleanupTracks,
    int TotalSuggestedChanges,
    IReadOnlyDictionary<RepairActionType, int> ActionableTrackCounts);
