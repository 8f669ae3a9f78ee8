/*
 * Writes a shared metadata template onto one audio file: it opens the file with TagLib, copies
 * each field whose Apply flag is set, then saves through the compatibility helper. Fields whose
 * flag is clear keep the tag value the file already had. The caller passes each file's position in
 * the batch as recordIndex, which only affects sequenced track numbers.
 */
using MusicCleaner.Infrastructure.Tags;
using TagLib;

namespace MusicCleaner;

/// <summary>
/// Applies one batch metadata template to a single audio file.
/// The service writes only selected fields and keeps the original file name untouched.
/// </summary>
internal static class BatchId3EditService
{
    /// <summary>
    /// Writes the selected batch metadata fields to one target audio file.
    /// </summary>
    public static void ApplyToFile(string filePath, BatchId3Metadata metadata, int recordIndex = 0)
    {
        using var file = TagLib.File.Create(filePath);

        if (metadata.ApplyArtist)
        {
            // A blank artist clears the performer list instead of writing an empty entry;
            // otherwise one trimmed name replaces all existing performers.
            file.Tag.Performers = string.IsNullOrWhiteSpace(metadata.Artist)
                ? Array.Empty<string>()
                : new[] { metadata.Artist!.Trim() };
        }

        if (metadata.ApplyAlbum)
        {
            // Null becomes an empty string, and a whitespace-only value also ends up empty after
            // trimming.
            file.Tag.Album = metadata.Album?.Trim() ?? string.Empty;
        }

        if (metadata.ApplyAlbumArtist)
        {
            file.Tag.AlbumArtists = string.IsNullOrWhiteSpace(metadata.AlbumArtist)
                ? Array.Empty<string>()
                : new[] { metadata.AlbumArtist!.Trim() };
        }

        if (metadata.ApplyGenre)
        {
            file.Tag.Genres = string.IsNullOrWhiteSpace(metadata.Genre)
                ? Array.Empty<string>()
                : new[] { metadata.Genre!.Trim() };
        }

        if (metadata.ApplyComposer)
        {
            file.Tag.Composers = string.IsNullOrWhiteSpace(metadata.Composer)
                ? Array.Empty<string>()
                : new[] { metadata.Composer!.Trim() };
        }

        if (metadata.ApplyComment)
        {
            file.Tag.Comment = metadata.Comment?.Trim() ?? string.Empty;
        }

        if (metadata.ApplyYear)
        {
            file.Tag.Year = metadata.Year ?? default;
        }

        if (metadata.ApplyTrackNumber)
        {
            // With sequencing on, start 5 and recordIndex 2 give track 7; a missing start or a
            // negative index yields null, which is written as 0 like every other unset number
            // here.
            file.Tag.Track = metadata.GetTrackNumberForIndex(recordIndex) ?? default;
        }

        if (metadata.ApplyDiscNumber)
        {
            file.Tag.Disc = metadata.DiscNumber ?? default;
        }

        if (metadata.ApplyDiscCount)
        {
            file.Tag.DiscCount = metadata.DiscCount ?? default;
        }

        if (metadata.ApplyTrackCount)
        {
            file.Tag.TrackCount = metadata.TrackCount ?? default;
        }

        // A missing or empty cover leaves existing pictures alone even when ApplyCover is set;
        // otherwise this single front cover replaces every existing picture.
        if (metadata.ApplyCover && metadata.CoverBytes is not null && metadata.CoverBytes.Length > 0)
        {
            var normalizedCover = TagWriteCompatibility.NormalizeCoverForEmbedding(metadata.CoverBytes, metadata.CoverMimeType);
            file.Tag.Pictures = new IPicture[]
            {
                new Picture(new ByteVector(normalizedCover.Item1))
                {
                    Type = PictureType.FrontCover,
                    Description = "Cover",
                    MimeType = normalizedCover.Item2
                }
            };
        }

        TagWriteCompatibility.SaveWithConservativeCompatibility(file, filePath);
    }
}
