/*
 * Mutable per-file snapshot of tag metadata, audio properties, size, content hash, MusicBrainz
 * identifiers and presence flags for lyrics, cover art and ReplayGain; only the path and name are
 * fixed at creation.
 */
namespace MusicCleaner.Core.Models;

public sealed class MusicFileRecord
{
    public required string FilePath { get; init; }

    public required string FileName { get; init; }

    public string? Title { get; set; }

    public string? Artist { get; set; }

    public string? Album { get; set; }

    public string? AlbumArtist { get; set; }

    public string? Genre { get; set; }

    public uint? Year { get; set; }

    public uint? TrackNumber { get; set; }

    public uint? DiscNumber { get; set; }

    public TimeSpan? Duration { get; set; }

    public int? AudioBitrateKbps { get; set; }

    public long FileSizeBytes { get; set; }

    public DateTimeOffset? LastModifiedUtc { get; set; }

    public string? ContentHashSha256 { get; set; }

    public string? MusicBrainzRecordingId { get; set; }

    public string? MusicBrainzReleaseId { get; set; }

    public bool HasConfirmedOnlineSongInfo { get; set; }

    /// <summary>
    /// These presence flags are stored apart from the nullable Title, Artist and Album values and
    /// are not computed from them.
    /// </summary>
    public bool HasTitleMetadata { get; set; }

    public bool HasArtistMetadata { get; set; }

    public bool HasAlbumMetadata { get; set; }

    public bool HasLyrics { get; set; }

    public bool HasCoverArt { get; set; }

    public int CoverWidth { get; set; }

    public int CoverHeight { get; set; }

    public bool HasReplayGainData { get; set; }

    /// <summary>
    /// Categories attempted for this file, kept apart from Issues, so an attempted category can
    /// appear here with no matching issue.
    /// </summary>
    public List<IssueCategory> AttemptedIssueCategories { get; } = [];

    public List<MusicFileIssue> Issues { get; } = [];
}
