/*
 * A mutable set of column flags and a column order for the library view. Track, Artist, Album,
 * Duration and Problems start shown, the other fourteen columns start hidden, and ColumnOrder
 * starts empty.
 */
namespace MusicCleaner;

internal sealed class LibraryColumnVisibilitySettings
{
    public List<string> ColumnOrder { get; set; } = [];

    public bool ShowAlbumArtist { get; set; }

    public bool ShowGenre { get; set; }

    public bool ShowYear { get; set; }

    public bool ShowTrackNumber { get; set; }

    public bool ShowDiscNumber { get; set; }

    public bool ShowBitrate { get; set; }

    public bool ShowFileSize { get; set; }

    public bool ShowLyrics { get; set; }

    public bool ShowCover { get; set; }

    public bool ShowModified { get; set; }

    public bool ShowFileName { get; set; }

    public bool ShowFolder { get; set; }

    public bool ShowStatus { get; set; }

    public bool ShowDetails { get; set; }

    public bool ShowTrack { get; set; } = true;

    public bool ShowArtist { get; set; } = true;

    public bool ShowAlbum { get; set; } = true;

    public bool ShowDuration { get; set; } = true;

    public bool ShowProblems { get; set; } = true;
}
