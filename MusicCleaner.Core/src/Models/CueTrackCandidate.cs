/*
 * One CUE track entry: its number, optional title and artist text, and start offset.
 */
namespace MusicCleaner.Core.Models;

public sealed class CueTrackCandidate
{
    public required int Number { get; init; }

    public string Title { get; init; } = string.Empty;

    public string Artist { get; init; } = string.Empty;

    public TimeSpan StartTime { get; init; }
}
