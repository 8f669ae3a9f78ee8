/*
 * Looks up track metadata for a music file through public online catalogues. It searches first
 * with text taken from the file's tags or its file name, and falls back to audio fingerprinting
 * when that text is incomplete or missing. When identity confirmation is requested, it also falls
 * back whenever the text search finds nothing. A text search tries iTunes, then Deezer, then
 * MusicBrainz, and stops at the first one that finds a match. Each provider scores its candidates
 * with the same normalize-and-compare rules and rejects its best candidate if it falls below a
 * threshold. A found result missing year, genre or cover gets a second text search, using the
 * found artist and title, to fill those fields.
 */
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using MusicCleaner.Core.Models;
using MusicCleaner.Core.Parsing;
using MusicCleaner.Localization;
using TagLib;

namespace MusicCleaner.Infrastructure.Repairs;

/// <summary>
/// The HTTP client and the text cache are static and shared by every instance; only the fingerprint
/// service belongs to one instance.
/// </summary>
internal sealed class MetadataLookupService
{
    /// <summary>
    /// One client serves all providers, so its 12-second timeout, redirect handler and user agent
    /// apply to every request this class sends.
    /// </summary>
    private static readonly HttpClient HttpClient = CreateHttpClient();
    /// <summary>
    /// Text-search results are shared across files and instances, keyed by BuildTextLookupCacheKey,
    /// so files that normalize to the same artist, title and album reuse one round of provider
    /// calls.
    /// </summary>
    private static readonly OnlineLookupCache<MetadataLookupResult?> TextLookupCache = new(512, TimeSpan.FromHours(12), TimeSpan.FromDays(1), "metadata-text");
    private readonly AudioFingerprintLookupService _fingerprintLookupService = new();

    /// <summary>
    /// Fingerprinting runs here only when the query has no text, or lacks either artist or title.
    /// </summary>
    public Task<MetadataLookupResult?> TryLookupAsync(
        MusicFileRecord record,
        RepairItemProgressReporter itemProgress,
        CancellationToken cancellationToken)
        => TryLookupCoreAsync(record, itemProgress, forceFingerprintFallbackOnMiss: false, cancellationToken);

    /// <summary>
    /// Forces a fingerprint attempt whenever text search finds nothing, even when artist and title
    /// are both present.
    /// </summary>
    public Task<MetadataLookupResult?> TryConfirmIdentityAsync(
        MusicFileRecord record,
        RepairItemProgressReporter itemProgress,
        CancellationToken cancellationToken)
        => TryLookupCoreAsync(record, itemProgress, forceFingerprintFallbackOnMiss: true, cancellationToken);

    private async Task<MetadataLookupResult?> TryLookupCoreAsync(
        MusicFileRecord record,
        RepairItemProgressReporter itemProgress,
        bool forceFingerprintFallbackOnMiss,
        CancellationToken cancellationToken)
    {
        SearchQuery query = BuildQuery(record);
        bool hasUsableText = query.HasUsableText;
        // For example, tags with artist "Adele" and no title give hasUsableText true and
        // ShouldTryFingerprintFallback true, so text search runs first and fingerprinting follows
        // on a miss.
        bool shouldTryFingerprint = forceFingerprintFallbackOnMiss || !hasUsableText || query.ShouldTryFingerprintFallback;

        MetadataLookupResult? result = null;
        if (hasUsableText)
        {
            itemProgress.Report(LanguageCatalog.Get("repair.progress.id3.lookup_text"));
            result = await TryLookupFromTextAsync(query, cancellationToken);
        }

        // A fingerprint result replaces the text result entirely; nothing from a failed text
        // search is kept.
        if ((result is null || !result.Found) && shouldTryFingerprint)
        {
            itemProgress.Report(LanguageCatalog.Get("repair.progress.id3.lookup_fingerprint"));
            result = await _fingerprintLookupService.TryLookupAsync(record.FilePath, itemProgress, cancellationToken);
        }

        if (result is null || !result.Found)
        {
            return null;
        }

        // Enrichment runs only when at least one of year, genre or cover is missing, and only if
        // the result names both artist and title to search with.
        if (!HasValue(result.Year) || !HasValue(result.Genre) || !HasValue(result.CoverUrl))
        {
            if (HasValue(result.Artist) && HasValue(result.Title))
            {
                itemProgress.Report(LanguageCatalog.Get("repair.progress.id3.lookup_enrichment"));
                // The query uses the found values rather than the file's own tags, and goes
                // through the same cache as any other text search.
                MetadataLookupResult? enrichment = await TryLookupFromTextAsync(
                    new SearchQuery(result.Artist, result.Title, result.Album),
                    cancellationToken);
                if (enrichment?.Found == true)
                {
                    // Fields from the first result win; the enrichment only fills fields that are
                    // null there.
                    result = Merge(result, enrichment);
                }
            }
        }

        return result;
    }

    private static async Task<MetadataLookupResult?> TryLookupFromTextAsync(
        SearchQuery query,
        CancellationToken cancellationToken)
    {
        // The factory runs only when the cache has no entry for the key; cancellation of the
        // caller's token flows into the provider calls.
        return await TextLookupCache.GetOrAddAsync(
            BuildTextLookupCacheKey(query),
            async token => await TryLookupFromTextCoreAsync(query, token),
            cancellationToken);
    }

    /// <summary>
    /// Providers are tried in a fixed order and the first found result wins. Each call is wrapped
    /// so that a failing provider counts as a miss and the next one is tried.
    /// </summary>
    private static async Task<MetadataLookupResult?> TryLookupFromTextCoreAsync(
        SearchQuery query,
        CancellationToken cancellationToken)
    {
        MetadataLookupResult? itunesResult = await TryProviderAsync(
            () => SearchItunesTrackAsync(query, cancellationToken),
            cancellationToken);
        if (itunesResult?.Found == true)
        {
            return itunesResult;
        }
        
        MetadataLookupResult? deezerResult = await TryProviderAsync(
            () => SearchDeezerTrackAsync(query, cancellationToken),
            cancellationToken);
        if (deezerResult?.Found == true)
        {
            return deezerResult;
        }

        MetadataLookupResult? musicBrainzResult = await TryProviderAsync(
            () => SearchMusicBrainzAsync(query, cancellationToken),
            cancellationToken);
        if (musicBrainzResult?.Found == true)
        {
            return musicBrainzResult;
        }

        return null;
    }

    /// <summary>
    /// Any of the three fields may be null; whitespace-only values count as absent in both rules
    /// below.
    /// </summary>
    private sealed record SearchQuery(
        string? Artist,
        string? Title,
        string? Album)
    {
        /// <summary>
        /// Text search needs at least an artist or a title.
        /// </summary>
        public bool HasUsableText => HasValue(Artist) || HasValue(Title);
        /// <summary>
        /// Fingerprinting is worth trying whenever either artist or title is missing.
        /// </summary>
        public bool ShouldTryFingerprintFallback => !HasValue(Artist) || !HasValue(Title);
    }

    /// <summary>
    /// Each field prefers the trimmed tag value and falls back to the file name parse (artist,
    /// title) or the folder path guess (album). Whitespace-only tags count as absent.
    /// </summary>
    private static SearchQuery BuildQuery(MusicFileRecord record)
    {
        (string? Artist, string? Title) parsed = FileNameHeuristics.ParseArtistAndTitle(
            Path.GetFileNameWithoutExtension(record.FileName));

        string? title = TakeUseful(record.Title);
        if (title is null)
        {
            title = TakeUseful(parsed.Title);
        }

        string? artist = TakeUseful(record.Artist);
        if (artist is null)
        {
            artist = TakeUseful(parsed.Artist);
        }

        string? album = TakeUseful(record.Album);
        if (album is null)
        {
            album = TakeUseful(FileNameHeuristics.GuessAlbumFromPath(record.FilePath));
        }

        return new SearchQuery(artist, title, album);
    }

    /// <summary>
    /// Combines results field by field, with primary winning on every non-null value; Found is true
    /// whenever either side is found. The source label is combined only when primary came from the
    /// one recognizer label named here; otherwise primary's source stands alone.
    /// </summary>
    private static MetadataLookupResult Merge(MetadataLookupResult primary, MetadataLookupResult enrichment)
    {
        return new MetadataLookupResult
        {
            Found = primary.Found || enrichment.Found,
            Title = primary.Title ?? enrichment.Title,
            Artist = primary.Artist ?? enrichment.Artist,
            Album = primary.Album ?? enrichment.Album,
            Year = primary.Year ?? enrichment.Year,
            Genre = primary.Genre ?? enrichment.Genre,
            TrackNumber = primary.TrackNumber ?? enrichment.TrackNumber,
            DiscNumber = primary.DiscNumber ?? enrichment.DiscNumber,
            CoverUrl = primary.CoverUrl ?? enrichment.CoverUrl,
            MusicBrainzRecordingId = primary.MusicBrainzRecordingId ?? enrichment.MusicBrainzRecordingId,
            MusicBrainzReleaseId = primary.MusicBrainzReleaseId ?? enrichment.MusicBrainzReleaseId,
            Source = primary.Source == "Audiomark recognizer"
                ? $"{primary.Source} + {enrichment.Source}"
                : primary.Source
        };
    }

    /// <summary>
    /// Walks the property path and returns null when a segment is missing, or when the final value
    /// is not a positive number that fits Int32. For example, "trackNumber": 0 or 3.5 both yield
    /// null.
    /// </summary>
    private static uint? ReadUInt(JsonElement element, params string[] path)
    {
        JsonElement current = element;
        foreach (string segment in path)
        {
            if (!current.TryGetProperty(segment, out current))
            {
                return null;
            }
        }

        if (current.ValueKind == JsonValueKind.Number && current.TryGetInt32(out int value) && value > 0)
        {
            return (uint)value;
        }

        return null;
    }

    /// <summary>
    /// Returns null for a missing path or for any non-string final value, including JSON null and
    /// numbers.
    /// </summary>
    private static string? ReadString(JsonElement element, params string[] path)
    {
        JsonElement current = element;
        foreach (string segment in path)
        {
            if (!current.TryGetProperty(segment, out current))
            {
                return null;
            }
        }

        return current.ValueKind == JsonValueKind.String ? current.GetString() : null;
    }

    /// <summary>
    /// Variant for providers whose artist, title and album are flat top-level properties, as in
    /// iTunes results.
    /// </summary>
    private static int ScoreTrackMatch(
        JsonElement item,
        SearchQuery query,
        string artistKey,
        string titleKey,
        string albumKey)
    {
        return ScoreValues(
            query,
            ReadString(item, artistKey),
            ReadString(item, titleKey),
            ReadString(item, albumKey));
    }

    /// <summary>
    /// Variant for providers that nest these values, as in Deezer's artist.name and album.title.
    /// </summary>
    private static int ScoreTrackMatch(
        JsonElement item,
        SearchQuery query,
        string[] artistPath,
        string[] titlePath,
        string[] albumPath)
    {
        return ScoreValues(
            query,
            ReadString(item, artistPath),
            ReadString(item, titlePath),
            ReadString(item, albumPath));
    }

    /// <summary>
    /// Artist is the joined artist credit, and album is the first non-blank release title. The
    /// provider's own relevance score adds a bonus of one fifth, capped between 0 and 20, so a
    /// provider score of 100 adds 20 and 87 adds 17.
    /// </summary>
    private static int ScoreMusicBrainzRecording(JsonElement item, SearchQuery query)
    {
        string? artist = JoinArtistCredit(item);
        string? title = ReadString(item, "title");
        string? album = null;
        if (item.TryGetProperty("releases", out JsonElement releaseArray) && releaseArray.ValueKind == JsonValueKind.Array)
        {
            album = releaseArray
                .EnumerateArray()
                .Select(release => ReadString(release, "title"))
                .FirstOrDefault(HasValue);
        }

        int score = ScoreValues(query, artist, title, album);
        if (item.TryGetProperty("score", out JsonElement scoreElement) && scoreElement.TryGetInt32(out int providerScore))
        {
            score += Math.Clamp(providerScore / 5, 0, 20);
        }

        return score;
    }

    /// <summary>
    /// Weights are title 40 exact or 18 loose, artist 30 or 12, and album 20 or 8, for a maximum of
    /// 90 before any provider bonus. A field absent from the query adds nothing, so a title-only
    /// query scores at most 40.
    /// </summary>
    private static int ScoreValues(SearchQuery query, string? artist, string? title, string? album)
    {
        int score = 0;
        if (HasValue(query.Title))
        {
            score += ScoreField(query.Title!, title, 40, 18);
        }

        if (HasValue(query.Artist))
        {
            score += ScoreField(query.Artist!, artist, 30, 12);
        }

        if (HasValue(query.Album))
        {
            score += ScoreField(query.Album!, album, 20, 8);
        }

        return score;
    }

    /// <summary>
    /// Both sides are normalized first. An empty side scores 0, equal keys score exactScore, and
    /// containment in either direction scores looseScore. For example, "Hello" against "Hello
    /// (Live)" normalizes to "hello" on both sides and scores exact, while "love" against "Love
    /// Song" scores loose.
    /// </summary>
    private static int ScoreField(string expected, string? actual, int exactScore, int looseScore)
    {
        string normalizedExpected = NormalizeKey(expected);
        string normalizedActual = NormalizeKey(actual ?? string.Empty);
        if (string.IsNullOrWhiteSpace(normalizedExpected) || string.IsNullOrWhiteSpace(normalizedActual))
        {
            return 0;
        }

        if (string.Equals(normalizedExpected, normalizedActual, StringComparison.OrdinalIgnoreCase))
        {
            return exactScore;
        }

        return normalizedExpected.Contains(normalizedActual, StringComparison.OrdinalIgnoreCase)
               || normalizedActual.Contains(normalizedExpected, StringComparison.OrdinalIgnoreCase)
            ? looseScore
            : 0;
    }

    /// <summary>
    /// Returns an empty string, not null, when there is no credit array; entries without a name are
    /// skipped.
    /// </summary>
    private static string JoinArtistCredit(JsonElement item)
    {
        if (!item.TryGetProperty("artist-credit", out JsonElement artistCredit) || artistCredit.ValueKind != JsonValueKind.Array)
        {
            return string.Empty;
        }

        return string.Join(
            ", ",
            artistCredit
                .EnumerateArray()
                .Select(entry => ReadString(entry, "name"))
                .Where(HasValue));
    }

    /// <summary>
    /// Trims useful values and turns null, empty or whitespace-only strings into null, so callers
    /// can chain fallbacks with a simple null check.
    /// </summary>
    private static string? TakeUseful(string? value)
    {
        return !string.IsNullOrWhiteSpace(value) ? value.Trim() : null;
    }

    /// <summary>
    /// Replaces every size token like "100x100bb" in the artwork URL with "1200x1200bb" to request
    /// a larger image.
    /// </summary>
    private static string? UpgradeItunesArtworkUrl(string? url)
    {
        return string.IsNullOrWhiteSpace(url)
            ? null
            : Regex.Replace(url, "\\d+x\\d+bb", "1200x1200bb", RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Builds a comparison key: bracketed segments and listed edition or credit words are removed,
    /// diacritics are stripped, and only lower-cased letters and digits are kept. For example,
    /// "Beyoncé - Halo (Remastered)" becomes "beyoncehalo".
    /// </summary>
    private static string NormalizeKey(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        // The lazy match removes text from an opening bracket of any kind to the nearest closing
        // bracket of any kind.
        string cleaned = Regex.Replace(value, "\\s*[\\(\\[\\{].*?[\\)\\]\\}]", " ");
        cleaned = Regex.Replace(cleaned, @"\b(feat\.|featuring|ft\.|with|remix|mix|version|edit|remastered|explicit)\b", " ", RegexOptions.IgnoreCase);
        cleaned = RemoveDiacritics(cleaned);
        cleaned = Regex.Replace(cleaned, @"\s{2,}", " ").Trim();

        var builder = new StringBuilder(cleaned.Length);
        foreach (char ch in cleaned)
        {
            if (char.IsLetterOrDigit(ch))
            {
                builder.Append(char.ToLowerInvariant(ch));
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Decomposes to FormD, drops non-spacing marks and recomposes, so "é" becomes "e". Letters
    /// with no canonical decomposition, such as "ø", pass through unchanged.
    /// </summary>
    private static string RemoveDiacritics(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        string normalized = value.Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(normalized.Length);
        foreach (char character in normalized)
        {
            UnicodeCategory category = CharUnicodeInfo.GetUnicodeCategory(character);
            if (category != UnicodeCategory.NonSpacingMark)
            {
                builder.Append(character);
            }
        }

        return builder.ToString().Normalize(NormalizationForm.FormC);
    }

    /// <summary>
    /// Keys are built from normalized values, so case, accents and bracketed suffixes don't split
    /// cache entries. Album stays part of the key, so the same song under different albums is
    /// cached separately. The key is empty when both artist and title normalize to nothing.
    /// </summary>
    private static string BuildTextLookupCacheKey(SearchQuery query)
    {
        string artist = NormalizeKey(query.Artist ?? string.Empty);
        string title = NormalizeKey(query.Title ?? string.Empty);
        string album = NormalizeKey(query.Album ?? string.Empty);
        return string.IsNullOrWhiteSpace(artist) && string.IsNullOrWhiteSpace(title)
            ? string.Empty
            : $"text:{artist}|{title}|{album}";
    }

    /// <summary>
    /// Cancellation not requested by the caller, such as an HttpClient timeout, becomes a miss.
    /// Cancellation requested by the caller propagates. Any other exception becomes null so the
    /// next provider is still tried.
    /// </summary>
    private static async Task<MetadataLookupResult?> TryProviderAsync(
        Func<Task<MetadataLookupResult?>> provider,
        CancellationToken cancellationToken)
    {
        try
        {
            return await provider();
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return null;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return null;
        }
    }

    private static bool HasValue(string? value)
    {
        return !string.IsNullOrWhiteSpace(value);
    }

    /// <summary>
    /// Falls back to version "1.0" for the user agent when the assembly has no version.
    /// </summary>
    private static HttpClient CreateHttpClient()
    {
        HttpClient client = new(new OnlineLookupRedirectHandler())
        {
            Timeout = TimeSpan.FromSeconds(12)
        };

        string version = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.0";
        client.DefaultRequestHeaders.UserAgent.ParseAdd($"MusicCleaner/{version} (support@tagtools.example)");
        return client;
    }

    /// <summary>
    /// The search term is the present query fields joined by spaces, and up to 10 songs are
    /// requested. Year is the first four characters of releaseDate.
    /// </summary>
    private static async Task<MetadataLookupResult?> SearchItunesTrackAsync(
        SearchQuery query,
        CancellationToken cancellationToken)
    {
        string term = string.Join(" ", new[] { query.Artist, query.Title, query.Album }.Where(HasValue));
        if (string.IsNullOrWhiteSpace(term))
        {
            return null;
        }

        string url = "https://itunes.apple.com/search?term=" + Uri.EscapeDataString(term)
                     + "&media=music&entity=song&limit=10";

        using HttpResponseMessage response = await OnlineRequestThrottle.GetAsync(HttpClient, OnlineLookupProvider.Itunes, url, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            return null;
        }

        await using Stream stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        using JsonDocument document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
        JsonElement root = document.RootElement;
        if (!root.TryGetProperty("results", out JsonElement results) || results.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        // OrderByDescending is stable, so tied scores keep the provider's own result order.
        var ranked = results.EnumerateArray()
            .Select(item => new
            {
                Item = item,
                Score = ScoreTrackMatch(item, query, "artistName", "trackName", "collectionName")
            })
            .OrderByDescending(entry => entry.Score)
            .FirstOrDefault();

        // A score of 40 passes with an exact title alone, or with a loose title and an exact
        // artist (18 + 30 = 48).
        if (ranked is null || ranked.Score < 40)
        {
            return null;
        }

        JsonElement item = ranked.Item;
        string? releaseDate = ReadString(item, "releaseDate");
        string? artwork = UpgradeItunesArtworkUrl(ReadString(item, "artworkUrl100"));

        return new MetadataLookupResult
        {
            Found = true,
            Title = ReadString(item, "trackName"),
            Artist = ReadString(item, "artistName"),
            Album = ReadString(item, "collectionName"),
            Year = releaseDate is { Length: >= 4 } ? releaseDate[..4] : null,
            Genre = ReadString(item, "primaryGenreName"),
            TrackNumber = ReadUInt(item, "trackNumber"),
            DiscNumber = ReadUInt(item, "discNumber"),
            CoverUrl = artwork,
            Source = "iTunes search"
        };
    }

    /// <summary>
    /// Builds a field-qualified query from the present fields and ranks up to 10 tracks with the
    /// same threshold as iTunes. This provider sets no genre, so enrichment may still be needed
    /// after it.
    /// </summary>
    private static async Task<MetadataLookupResult?> SearchDeezerTrackAsync(
        SearchQuery query,
        CancellationToken cancellationToken)
    {
        List<string> queryParts = [];
        if (HasValue(query.Artist))
        {
            queryParts.Add($"artist:\"{query.Artist}\"");
        }

        if (HasValue(query.Title))
        {
            queryParts.Add($"track:\"{query.Title}\"");
        }

        if (HasValue(query.Album))
        {
            queryParts.Add($"album:\"{query.Album}\"");
        }

        if (queryParts.Count == 0)
        {
            return null;
        }

        // The combined query is escaped once as a whole; field values sit inside literal quotes.
        string url = "https://api.deezer.com/search/track?q=" + Uri.EscapeDataString(string.Join(" ", queryParts)) + "&limit=10";
        using HttpResponseMessage response = await OnlineRequestThrottle.GetAsync(HttpClient, OnlineLookupProvider.Deezer, url, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            return null;
        }

        await using Stream stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        using JsonDocument document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
        JsonElement root = document.RootElement;
        if (!root.TryGetProperty("data", out JsonElement data) || data.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        var ranked = data.EnumerateArray()
            .Select(item => new
            {
                Item = item,
                Score = ScoreTrackMatch(item, query, new[] { "artist", "name" }, new[] { "title" }, new[] { "album", "title" })
            })
            .OrderByDescending(entry => entry.Score)
            .FirstOrDefault();

        if (ranked is null || ranked.Score < 40)
        {
            return null;
        }

        JsonElement item = ranked.Item;
        string? releaseDate = ReadString(item, "release_date");
        return new MetadataLookupResult
        {
            Found = true,
            Title = ReadString(item, "title"),
            Artist = ReadString(item, "artist", "name"),
            Album = ReadString(item, "album", "title"),
            Year = releaseDate is { Length: >= 4 } ? releaseDate[..4] : null,
            TrackNumber = ReadUInt(item, "track_position"),
            DiscNumber = ReadUInt(item, "disk_number"),
            CoverUrl = ReadString(item, "album", "cover_xl") ?? ReadString(item, "album", "cover_big"),
            Source = "Deezer search"
        };
    }

    /// <summary>
    /// Requires a title and joins the present fields with AND. The best of up to 5 recordings must
    /// reach 45, including the provider bonus, before a second request fetches its releases,
    /// artists and genres.
    /// </summary>
    private static async Task<MetadataLookupResult?> SearchMusicBrainzAsync(
        SearchQuery query,
        CancellationToken cancellationToken)
    {
        if (!HasValue(query.Title))
        {
            return null;
        }

        List<string> parts = [$"recording:\"{query.Title}\""];
        if (HasValue(query.Artist))
        {
            parts.Add($"artist:\"{query.Artist}\"");
        }

        if (HasValue(query.Album))
        {
            parts.Add($"release:\"{query.Album}\"");
        }

        string url = "https://musicbrainz.org/ws/2/recording?query=" + Uri.EscapeDataString(string.Join(" AND ", parts)) + "&fmt=json&limit=5";
        using HttpResponseMessage response = await OnlineRequestThrottle.GetAsync(HttpClient, OnlineLookupProvider.MusicBrainz, url, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            return null;
        }

        await using Stream stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        using JsonDocument document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
        JsonElement root = document.RootElement;
        if (!root.TryGetProperty("recordings", out JsonElement recordings) || recordings.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        var ranked = recordings.EnumerateArray()
            .Select(item => new
            {
                Item = item,
                Score = ScoreMusicBrainzRecording(item, query)
            })
            .OrderByDescending(entry => entry.Score)
            .FirstOrDefault();

        // For example, an exact title (40) plus a provider score of 100 (bonus 20) gives 60 and
        // passes, while a loose title with the full bonus gives 38 and fails.
        if (ranked is null || ranked.Score < 45)
        {
            return null;
        }

        JsonElement item = ranked.Item;
        string? recordingId = ReadString(item, "id");
        // The detail request needs the recording id, so a candidate without one is a miss.
        if (!HasValue(recordingId))
        {
            return null;
        }

        string detailUrl = $"https://musicbrainz.org/ws/2/recording/{recordingId}?inc=artists+releases+genres&fmt=json";
        using HttpResponseMessage detailResponse = await OnlineRequestThrottle.GetAsync(HttpClient, OnlineLookupProvider.MusicBrainz, detailUrl, cancellationToken);
        if (!detailResponse.IsSuccessStatusCode)
        {
            return null;
        }

        await using Stream detailStream = await detailResponse.Content.ReadAsStreamAsync(cancellationToken);
        using JsonDocument detailDocument = await JsonDocument.ParseAsync(detailStream, cancellationToken: cancellationToken);
        JsonElement detailRoot = detailDocument.RootElement;

        string? album = null;
        string? releaseId = null;
        string? releaseDate = null;
        if (detailRoot.TryGetProperty("releases", out JsonElement releaseArray) && releaseArray.ValueKind == JsonValueKind.Array)
        {
            // Picks the earliest release by its date string, with undated releases placed last
            // through the placeholder. A year-only date like "2001" sorts before "2001-05-01".
            JsonElement firstRelease = releaseArray
                .EnumerateArray()
                .OrderBy(release => ReadString(release, "date") ?? "9999-99-99")
                .FirstOrDefault();

            // An empty release array yields a default JsonElement, whose ValueKind is Undefined,
            // so album, release id and date stay null.
            if (firstRelease.ValueKind != JsonValueKind.Undefined)
            {
                album = ReadString(firstRelease, "title");
                releaseId = ReadString(firstRelease, "id");
                releaseDate = ReadString(firstRelease, "date");
            }
        }

        string? genre = null;
        if (detailRoot.TryGetProperty("genres", out JsonElement genreArray) && genreArray.ValueKind == JsonValueKind.Array)
        {
            // Joins at most three genre names; an empty array gives an empty string, which
            // HasValue treats as missing.
            genre = string.Join(
                ", ",
                genreArray
                    .EnumerateArray()
                    .Select(entry => ReadString(entry, "name"))
                    .Where(HasValue)
                    .Take(3));
        }

        // Year comes from the earliest release's date. The cover URL is built from the release id
        // without checking that an image exists.
        return new MetadataLookupResult
        {
            Found = true,
            Title = ReadString(detailRoot, "title"),
            Artist = JoinArtistCredit(detailRoot),
            Album = album,
            Year = releaseDate is { Length: >= 4 } ? releaseDate[..4] : null,
            Genre = genre,
            CoverUrl = HasValue(releaseId) ? $"https://coverartarchive.org/release/{releaseId}/front?size=1200" : null,
            MusicBrainzRecordingId = recordingId,
            MusicBrainzReleaseId = releaseId,
            Source = "MusicBrainz search"
        };
    }
}
