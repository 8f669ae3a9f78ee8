
namespace MusicCleaner;

/// <summary>
/// Represents the batch ID3 metadata template that can be reused for every
/// currently selected audio file.
/// </summary>
public sealed class BatchId3Metadata
{
    /// <summary>
    /// Gets or sets the artist / performer value to assign to every selected file.
    /// </summary>
    public string? Artist { get; set; }

    /// <summary>
    /// Gets or sets the album value to assign to every selected file.
    /// </summary>
    public string? Album { get; set; }

    /// <summary>
    /// Gets or sets the album artist value to assign to every selected file.
    /// </summary>
    public string? AlbumArtist { get; set; }

    /// <summary>
    /// Gets or sets the genre value to assign to every selected file.
    /// </summary>
    public string? Genre { get; set; }

    /// <summary>
    /// Gets or sets the composer value to assign to every selected file.
    /// </summary>
    public string? Composer { get; set; }

    /// <summary>
    /// Gets or sets the comment / description value to assign to every selected file.
    /// </summary>
    public string? Comment { get; set; }

    /// <summary>
    /// Gets or sets the release year value to assign to every selected file.
    /// </summary>
    public uint? Year { get; set; }

    /// <summary>
    /// Gets or sets the track number value to assign to every selected file.
    /// </summary>
    public uint? TrackNumber { get; set; }

    /// <summary>
    /// Gets or sets the disc number value to assign to every selected file.
    /// </summary>
    public uint? DiscNumber { get; set; }

    /// <summary>
    /// Gets or sets the disc count value to assign to every selected file.
    /// </summary>
    public uint? DiscCount { get; set; }

    /// <summary>
    /// Gets or sets the track count value to assign to every selected file.
    /// </summary>
    public uint? TrackCount { get; set; }

    /// <summary>
    /// Gets or sets whether track numbers should be generated as an increasing sequence.
    /// </summary>
    public bool UseTrackNumberSequence { get; set; }

    /// <summary>
    /// Gets or sets the starting value used for track-number sequencing.
    /// </summary>
    public uint? TrackNumberSequenceStart { get; set; }

    /// <summary>
    /// Gets or sets the shared cover image bytes to assign to every selected file.
    /// </summary>
    public byte[]? CoverBytes { get; set; }

    /// <summary>
    /// Gets or sets the MIME type for <see cref="CoverBytes"/> when a cover is selected.
    /// </summary>
    public string? CoverMimeType { get; set; }

    /// <summary>
    /// Gets or sets whether the artist field should be applied.
    /// </summary>
    public bool ApplyArtist { get; set; }

    /// <summary>
    /// Gets or sets whether the album field should be applied.
    /// </summary>
    public bool ApplyAlbum { get; set; }

    /// <summary>
    /// Gets or sets whether the album artist field should be applied.
    /// </summary>
    public bool ApplyAlbumArtist { get; set; }

    /// <summary>
    /// Gets or sets whether the genre field should be applied.
    /// </summary>
    public bool ApplyGenre { get; set; }

    /// <summary>
    /// Gets or sets whether the composer field should be applied.
    /// </summary>
    public bool ApplyComposer { get; set; }

    /// <summary>
    /// Gets or sets whether the comment field should be applied.
    /// </summary>
    public bool ApplyComment { get; set; }

    /// <summary>
    /// Gets or sets whether the year field should be applied.
    /// </summary>
    public bool ApplyYear { get; set; }

    /// <summary>
    /// Gets or sets whether the track number field should be applied.
    /// </summary>
    public bool ApplyTrackNumber { get; set; }

    /// <summary>
    /// Gets or sets whether the disc number field should be applied.
    /// </summary>
    public bool ApplyDiscNumber { get; set; }

    /// <summary>
    /// Gets or sets whether the disc count field should be applied.
    /// </summary>
    public bool ApplyDiscCount { get; set; }

    /// <summary>
    /// Gets or sets whether the track count field should be applied.
    /// </summary>
    public bool ApplyTrackCount { get; set; }

    /// <summary>
    /// Gets or sets whether the cover image should be applied.
    /// </summary>
    public bool ApplyCover { get; set; }

    /// <summary>
    /// Loads the current metadata from a file so the dialog can start from the
    /// first selected track's existing tags as a template.
    /// </summary>
    /// <param name="filePath">Path to the source audio file.</param>
    /// <returns>The loaded batch metadata template.</returns>
    public static BatchId3Metadata FromFile(string filePath)
    {
        // Only tags are read here; the file is disposed before the template is returned to the
        // dialog.
        using var file = TagLib.File.Create(filePath);
        // TagLib reports missing numeric fields as 0, so zero maps to null to keep "not set" apart
        // from a real value and let validation catch it.
        var metadata = new BatchId3Metadata
        {
            Artist = file.Tag.FirstPerformer,
            Album = file.Tag.Album,
            AlbumArtist = file.Tag.FirstAlbumArtist,
            Genre = file.Tag.FirstGenre,
            Composer = file.Tag.FirstComposer,
            Comment = file.Tag.Comment,
            Year = file.Tag.Year > 0 ? file.Tag.Year : null,
            TrackNumber = file.Tag.Track > 0 ? file.Tag.Track : null,
            DiscNumber = file.Tag.Disc > 0 ? file.Tag.Disc : null,
            DiscCount = file.Tag.DiscCount > 0 ? file.Tag.DiscCount : null,
            TrackCount = file.Tag.TrackCount > 0 ? file.Tag.TrackCount : null
        };

        // Only the first embedded picture is taken as the template cover, whatever its picture
        // type.
        var pictures = file.Tag.Pictures;
        if (pictures is not null && pictures.Length > 0 && pictures[0].Data.Count > 0)
        {
            // The raw byte array from the tag is stored as is; it is normalized only when written
            // back.
            metadata.CoverBytes = pictures[0].Data.Data;
            metadata.CoverMimeType = pictures[0].MimeType;
        }

        return metadata;
    }

    /// <summary>
    /// Returns a validation error code when the template is missing required
    /// data for the selected fields, or <see langword="null"/> when it is valid.
    /// </summary>
    /// <returns>The localized failure code used by the dialog.</returns>
    public string? Validate()
    {
        // Validation fails early when no field is selected, because a save would then change
        // nothing but still rewrite each file.
        if (!ApplyArtist &&
            !ApplyAlbum &&
            !ApplyAlbumArtist &&
            !ApplyGenre &&
            !ApplyComposer &&
            !ApplyComment &&
            !ApplyYear &&
            !ApplyTrackNumber &&
            !ApplyDiscNumber &&
            !ApplyDiscCount &&
            !ApplyTrackCount &&
            !ApplyCover)
        {
            return "batch_id3.validation.select_field";
        }

        // Checks run in a fixed order and return the first failure, so the dialog shows one
        // message at a time, artist before album and so on down.
        if (ApplyArtist && string.IsNullOrWhiteSpace(Artist))
        {
            return "batch_id3.validation.artist_required";
        }

        if (ApplyAlbum && string.IsNullOrWhiteSpace(Album))
        {
            return "batch_id3.validation.album_required";
        }

        if (ApplyAlbumArtist && string.IsNullOrWhiteSpace(AlbumArtist))
        {
            return "batch_id3.validation.album_artist_required";
        }

        if (ApplyGenre && string.IsNullOrWhiteSpace(Genre))
        {
            return "batch_id3.validation.genre_required";
        }

        if (ApplyComposer && string.IsNullOrWhiteSpace(Composer))
        {
            return "batch_id3.validation.composer_required";
        }

        if (ApplyComment && string.IsNullOrWhiteSpace(Comment))
        {
            return "batch_id3.validation.comment_required";
        }

        if (ApplyYear && !Year.HasValue)
        {
            return "batch_id3.validation.year_required";
        }

        // In sequence mode only the start value is required; TrackNumber is ignored and may stay
        // null.
        if (ApplyTrackNumber && UseTrackNumberSequence && !TrackNumberSequenceStart.HasValue)
        {
            return "batch_id3.validation.track_number_sequence_required";
        }

        // Without sequencing, the same TrackNumber goes to every file in the batch.
        if (ApplyTrackNumber && !UseTrackNumberSequence && !TrackNumber.HasValue)
        {
            return "batch_id3.validation.track_number_required";
        }

        if (ApplyDiscNumber && !DiscNumber.HasValue)
        {
            return "batch_id3.validation.disc_number_required";
        }

        if (ApplyDiscCount && !DiscCount.HasValue)
        {
            return "batch_id3.validation.disc_count_required";
        }

        if (ApplyTrackCount && !TrackCount.HasValue)
        {
            return "batch_id3.validation.track_count_required";
        }

        // Mirrors the write guard: an empty cover is rejected here so ApplyToFile never silently
        // skips a selected cover.
        if (ApplyCover && (CoverBytes is null || CoverBytes.Length == 0))
        {
            return "batch_id3.validation.cover_required";
        }

        return null;
    }

    /// <summary>
    /// Resolves the effective track number for the record currently being processed.
    /// When sequencing is enabled, the number increments from the configured starting value.
    /// </summary>
    /// <param name="recordIndex">Zero-based index of the current record.</param>
    /// <returns>The track number to use for the record.</returns>
    public uint? GetTrackNumberForIndex(int recordIndex)
    {
        // Returns null when track numbers are not applied, so callers can call this without
        // checking the flag first.
        if (!ApplyTrackNumber)
        {
            return null;
        }

        if (!UseTrackNumberSequence)
        {
            return TrackNumber;
        }

        // A negative index yields null rather than wrapping when cast to uint, and the writer then
        // stores 0.
        if (!TrackNumberSequenceStart.HasValue || recordIndex < 0)
        {
            return null;
        }

        // Example: start 5 and index 2 give track 7. The sum is unchecked uint arithmetic, so a
        // start near uint.MaxValue wraps around to small numbers.
        return TrackNumberSequenceStart.Value + (uint)recordIndex;
    }
}
