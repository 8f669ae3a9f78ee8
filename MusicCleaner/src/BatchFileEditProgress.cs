namespace MusicCleaner;

/// <summary>
/// Represents a live progress snapshot emitted while a batch job is running.
/// </summary>
internal sealed record BatchFileEditProgress(
    int ProcessedCount,
    int TotalCount,
    TimeSpan Elapsed,
    IReadOnlyList<string> ActiveItems,
    int RemainingCount);
