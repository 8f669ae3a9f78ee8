/*
 * Holds one CUE sheet album found on disk: its CUE and audio paths, album title and artist, parsed
 * tracks, and a status with an optional message.
 */
namespace MusicCleaner.Core.Models;

public sealed class CueAlbumCandidate
{
    public required string CuePath { get; init; }

    public string? AudioPath { get; init; }

    public string AlbumTitle { get; init; } = string.Empty;

    public string AlbumArtist { get; init; } = string.Empty;

    public List<CueTrackCandidate> Tracks { get; } = new();

    public CueCandidateStatus Status { get; init; }

    public string? Message { get; init; }
}
