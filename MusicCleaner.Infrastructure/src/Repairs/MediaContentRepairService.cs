/*
 * Repairs one music file's embedded content: lyrics, front cover art and ReplayGain track
 * loudness. Each public Apply method gets data from a lookup or analysis service, opens the file
 * with TagLib, sets one tag field and saves through TagWriteCompatibility. It returns a
 * RepairExecutionStepResult with a success flag and a localized message. Lyrics and cover repair
 * share ResolveLookupArtistAndTitle, which fills a blank artist or title from the file name. Cover
 * repair has a second pass: if the first lookup yields no image, it confirms the track identity
 * online, retries with the confirmed fields, and may attach a suggestion comparing them with the
 * saved tags.
 */
using MusicCleaner.Core.Models;
using MusicCleaner.Core.Parsing;
using MusicCleaner.Infrastructure.Tags;
using MusicCleaner.Localization;
using TagLib;

namespace MusicCleaner.Infrastructure.Repairs;

internal sealed class MediaContentRepairService
{
    private readonly LyricsLookupService _lyricsLookupService;
    private readonly CoverLookupService _coverLookupService;
    private readonly ReplayGainAnalyzer _replayGainAnalyzer;
    /// <summary>
    /// Unlike the three injected services, the identity lookup is created here and is used only by
    /// the cover fallback path.
    /// </summary>
    private readonly MetadataLookupService _metadataLookupService = new();

    public MediaContentRepairService(
        LyricsLookupService lyricsLookupService,
        CoverLookupService coverLookupService,
        ReplayGainAnalyzer replayGainAnalyzer)
    {
        _lyricsLookupService = lyricsLookupService;
        _coverLookupService = coverLookupService;
        _replayGainAnalyzer = replayGainAnalyzer;
    }

    /// <summary>
    /// The lookup runs before the file is opened, so the existing-lyrics check happens after the
    /// network call. If the file already has non-blank lyrics and overwriteExistingLyrics is false,
    /// the method returns a failure and the file is never saved.
    /// </summary>
    public async Task<RepairExecutionStepResult> ApplyLyricsFixAsync(
        MusicFileRecord record,
        RepairItemProgressReporter itemProgress,
        CancellationToken cancellationToken,
        bool overwriteExistingLyrics = false)
    {
        var (artist, title) = ResolveLookupArtistAndTitle(record);

        // The blank check runs after the file-name fallback, so it fails only when neither the
        // tags nor the file name supply both values.
        if (string.IsNullOrWhiteSpace(artist) || string.IsNullOrWhiteSpace(title))
        {
            return new RepairExecutionStepResult(false, LanguageCatalog.Get("repair.lyrics.missing_artist_title"), null, null, null);
        }

        itemProgress.Report(LanguageCatalog.Get("repair.progress.lyrics.lookup"));
        var lyrics = await _lyricsLookupService.TryGetLyricsAsync(artist, title, record.Album, itemProgress, cancellationToken);
        if (string.IsNullOrWhiteSpace(lyrics))
        {
            return new RepairExecutionStepResult(false, LanguageCatalog.Get("repair.lyrics.not_found"), null, null, null);
        }

        itemProgress.Report(LanguageCatalog.Get("repair.progress.lyrics.writing"));
        // The using declaration disposes the file at every exit below, including the early return
        // that skips saving.
        using var file = TagLib.File.Create(record.FilePath);
        if (!overwriteExistingLyrics && !string.IsNullOrWhiteSpace(file.Tag.Lyrics))
        {
            return new RepairExecutionStepResult(false, LanguageCatalog.Get("repair.lyrics.already_exists"), null, null, null);
        }

        file.Tag.Lyrics = lyrics;
        TagWriteCompatibility.SaveWithConservativeCompatibility(file, record.FilePath);
        return new RepairExecutionStepResult(true, LanguageCatalog.Get("repair.lyrics.saved"), null, null, null);
    }

    /// <summary>
    /// There are three outcomes. If the first lookup finds an image, it is written with no
    /// suggestion. If the identity retry finds one, it is written and a suggestion may be attached.
    /// If neither finds one, the result is a failure that may still carry a suggestion.
    /// </summary>
    public async Task<RepairExecutionStepResult> ApplyCoverFixAsync(
        MusicFileRecord record,
        RepairItemProgressReporter itemProgress,
        CancellationToken cancellationToken)
    {
        var (artist, title) = ResolveLookupArtistAndTitle(record);

        CoverLookupResult? cover = null;
        // The first lookup needs only an artist; album and title may be blank. With no artist, the
        // method goes straight to the identity check.
        if (!string.IsNullOrWhiteSpace(artist))
        {
            itemProgress.Report(LanguageCatalog.Get("repair.progress.cover.lookup"));
            cover = await _coverLookupService.TryGetCoverAsync(artist, record.Album, title, itemProgress, cancellationToken);
        }

        // A result with an empty byte array is treated the same as no result.
        if (cover is null || cover.Bytes.Length == 0)
        {
            itemProgress.Report(LanguageCatalog.Get("repair.progress.cover.identity_check"));
            var confirmedIdentity = await _metadataLookupService.TryConfirmIdentityAsync(record, itemProgress, cancellationToken);
            // The retry runs only when the identity was found with a non-blank artist and at least
            // one of title or album. Otherwise cover keeps its value from the first attempt.
            if (confirmedIdentity?.Found == true && !string.IsNullOrWhiteSpace(confirmedIdentity.Artist))
            {
                if (!string.IsNullOrWhiteSpace(confirmedIdentity.Title) || !string.IsNullOrWhiteSpace(confirmedIdentity.Album))
                {
                    cover = await _coverLookupService.TryGetCoverAsync(
                        confirmedIdentity.Artist,
                        confirmedIdentity.Album,
                        confirmedIdentity.Title,
                        itemProgress,
                        cancellationToken);
                }
            }

            if (cover is null || cover.Bytes.Length == 0)
            {
                // The suggestion is built even on failure, so the caller can still show an online
                // match that differs from the saved tags.
                var onlineSuggestionAfterFailure = BuildOnlineMatchSuggestion(record, confirmedIdentity);
                // The message key tells whether the identity was confirmed or the whole chain came
                // up empty.
                var notFoundKey = confirmedIdentity?.Found == true
                    ? "repair.cover.not_found_after_identity_check"
                    : "repair.cover.not_found_after_local_and_identity_check";
                return new RepairExecutionStepResult(false, LanguageCatalog.Get(notFoundKey), null, null, onlineSuggestionAfterFailure);
            }

            // This is null when the identity was not found or all three fields match the saved
            // tags.
            var onlineSuggestion = BuildOnlineMatchSuggestion(record, confirmedIdentity);
            if (onlineSuggestion is not null)
            {
                itemProgress.Report(LanguageCatalog.Get("repair.progress.cover.identity_match_found"));
            }

            itemProgress.Report(LanguageCatalog.Get("repair.progress.cover.writing"));
            using var confirmedFile = TagLib.File.Create(record.FilePath);
            var (confirmedCoverBytes, confirmedCoverMimeType) = TagWriteCompatibility.NormalizeCoverForEmbedding(cover.Bytes, cover.MimeType);
            // Assigning a new array replaces every existing picture with this single front cover.
            confirmedFile.Tag.Pictures =
            [
                new Picture(new ByteVector(confirmedCoverBytes))
                {
                    Type = PictureType.FrontCover,
                    Description = "Cover",
                    MimeType = confirmedCoverMimeType
                }
            ];

            TagWriteCompatibility.SaveWithConservativeCompatibility(confirmedFile, record.FilePath);
            return new RepairExecutionStepResult(true, LanguageCatalog.Get("repair.cover.replaced"), null, null, onlineSuggestion);
        }

        itemProgress.Report(LanguageCatalog.Get("repair.progress.cover.writing"));
        using var file = TagLib.File.Create(record.FilePath);
        var (coverBytes, coverMimeType) = TagWriteCompatibility.NormalizeCoverForEmbedding(cover.Bytes, cover.MimeType);
        file.Tag.Pictures =
        [
            new Picture(new ByteVector(coverBytes))
            {
                Type = PictureType.FrontCover,
                Description = "Cover",
                MimeType = coverMimeType
            }
        ];

        TagWriteCompatibility.SaveWithConservativeCompatibility(file, record.FilePath);
        return new RepairExecutionStepResult(true, LanguageCatalog.Get("repair.cover.replaced"), null, null, null);
    }

    /// <summary>
    /// Returns null unless a found result differs in title, artist or album. For example, a saved
    /// title " Song " against an online "song" counts as equal, because values are trimmed and
    /// compared ignoring case.
    /// </summary>
    private static RepairOnlineMatchSuggestion? BuildOnlineMatchSuggestion(
        MusicFileRecord record,
        MetadataLookupResult? metadata)
    {
        if (metadata is null || !metadata.Found)
        {
            return null;
        }

        if (SameValue(record.Title, metadata.Title) &&
            SameValue(record.Artist, metadata.Artist) &&
            SameValue(record.Album, metadata.Album))
        {
            return null;
        }

        return new RepairOnlineMatchSuggestion
        {
            SavedTitle = record.Title,
            SavedArtist = record.Artist,
            SavedAlbum = record.Album,
            OnlineTitle = metadata.Title,
            OnlineArtist = metadata.Artist,
            OnlineAlbum = metadata.Album,
            Source = metadata.Source
        };
    }

    private static bool SameValue(string? first, string? second)
    {
        return string.Equals(NormalizeDisplayValue(first), NormalizeDisplayValue(second), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Null, empty and whitespace-only values all become the empty string, so a missing tag matches
    /// a blank online field.
    /// </summary>
    private static string NormalizeDisplayValue(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
    }

    /// <summary>
    /// Only the track gain and peak are written; album-level ReplayGain fields are left as they
    /// were.
    /// </summary>
    public async Task<RepairExecutionStepResult> ApplyVolumeFixAsync(
        MusicFileRecord record,
        RepairItemProgressReporter itemProgress,
        CancellationToken cancellationToken)
    {
        itemProgress.Report(LanguageCatalog.Get("repair.progress.volume.analyzing"));
        var analysis = await _replayGainAnalyzer.AnalyzeAsync(record.FilePath, itemProgress, cancellationToken);
        // A null analysis means nothing was produced, and the method returns before the file is
        // opened.
        if (analysis is null)
        {
            return new RepairExecutionStepResult(false, LanguageCatalog.Get("repair.volume.analysis_missing"), null, null, null);
        }

        itemProgress.Report(LanguageCatalog.Get("repair.progress.volume.writing"));
        using var file = TagLib.File.Create(record.FilePath);
        file.Tag.ReplayGainTrackGain = analysis.Value.TrackGain;
        file.Tag.ReplayGainTrackPeak = analysis.Value.TrackPeak;
        TagWriteCompatibility.SaveWithConservativeCompatibility(file, record.FilePath);
        // For display, the gain always carries a sign: 3.2 becomes "+3.20" and -6.5 becomes
        // "-6.50". The peak shows six decimals, so 0.98765 becomes "0.987650".
        return new RepairExecutionStepResult(true, LanguageCatalog.Format("repair.volume.written",
            analysis.Value.TrackGain.ToString("+0.00;-0.00"),
            analysis.Value.TrackPeak.ToString("0.000000")), null, null, null);
    }

    /// <summary>
    /// The fallback is parsed every time but is applied per field. With a tagged artist and a blank
    /// title, the artist comes from the tag and the title from the file name.
    /// </summary>
    private static (string artist, string title) ResolveLookupArtistAndTitle(MusicFileRecord record)
    {
        var fallback = FileNameHeuristics.ParseArtistAndTitle(Path.GetFileNameWithoutExtension(record.FileName));
        var artist = string.IsNullOrWhiteSpace(record.Artist) ? fallback.Artist : record.Artist;
        var title = string.IsNullOrWhiteSpace(record.Title) ? fallback.Title : record.Title;
        return (artist, title);
    }
}

/// <summary>
/// Found gates each use of this result in this file. Source defaults to "Unknown" when the producer
/// does not set it, and it is copied into suggestions as is.
/// </summary>
internal sealed class MetadataLookupResult
{
    public bool Found { get; init; }
    public string Title { get; init; }
    public string Artist { get; init; }
    public string Album { get; init; }
    public string Year { get; init; }
    public string Genre { get; init; }
    public uint? TrackNumber { get; init; }
    public uint? DiscNumber { get; init; }
    public string? CoverUrl { get; init; }
    public string? MusicBrainzRecordingId { get; init; }
    public string? MusicBrainzReleaseId { get; init; }
    public string Source { get; init; } = "Unknown";
}
