namespace MusicCleaner;

/// <summary>
/// What a find-and-replace would change across the selection, before anything is written.
/// Counts and ChangedFilePaths cover every track; Samples hold only the first few changed ones.
/// </summary>
internal sealed class FindReplacePreviewResult
{
    public int CheckedTrackCount { get; init; }

    public int ChangedTrackCount { get; init; }

    public int MatchCount { get; init; }

    public string SearchText { get; init; } = string.Empty;

    public string ReplaceText { get; init; } = string.Empty;

    public bool MatchCase { get; init; }

    public IReadOnlyList<FindReplacePreviewSample> Samples { get; init; } = [];

    public IReadOnlyList<string> ChangedFilePaths { get; init; } = [];
}
