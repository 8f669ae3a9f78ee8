namespace MusicCleaner.Core.Models;

/// <summary>
/// Progress snapshot emitted while splitting CUE tracks.
/// </summary>
/// <param name="ProcessedCount">How many tracks have finished processing.</param>
/// <param name="TotalCount">Total number of tracks in the current job.</param>
/// <param name="CurrentTrackTitle">Title of the track currently being processed.</param>
public sealed record CueSplitProgress(
    int ProcessedCount,
    int TotalCount,
    string CurrentTrackTitle);

/// <summary>
/// Final result returned by the CUE splitting service.
/// </summary>
/// <param name="Tracks">Individual track results.</param>
public sealed record CueSplitResult(IReadOnlyList<CueSplitTrackResult> Tracks)
{
    /// <summary>
    /// Number of tracks that were split successfully.
    /// </summary>
    public int SuccessCount => Tracks.Count(track => track.Success);

    /// <summary>
    /// Number of tracks that failed.
    /// </summary>
    public int FailureCount => Tracks.Count - SuccessCount;
}

/// <summary>
/// Represents the outcome of splitting one CUE track.
/// </summary>
/// <param name="TrackNumber">CUE track number.</param>
/// <param name="Title">Displayed track title.</param>
/// <param name="SourceAudioPath">Input audio path.</param>
/// <param name="OutputPath">Output track path.</param>
/// <param name="Success">True when the track was split successfully.</param>
/// <param name="Message">Concise log or failure message.</param>
public sealed record CueSplitTrackResult(
    int TrackNumber,
    string Title,
    string SourceAudioPath,
    string OutputPath,
    bool Success,
    string Message);
