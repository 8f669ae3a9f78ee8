/*
 * Finds and downloads album cover art for a track from its artist, album and title by querying
 * public music services and returning the first image that passes size checks. A lookup runs in
 * two stages, each behind its own cache. First, three variants of the tags (raw, normalized, and
 * normalized with title badges stripped) are sent to iTunes, Deezer and MusicBrainz, and every
 * cover URL found is joined into one '|'-separated string in search order. Then each URL in that
 * order is downloaded until one image is large enough. All requests share one static HttpClient
 * and go through OnlineRequestThrottle under a provider tag.
 */
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using MusicCleaner.Localization;

namespace MusicCleaner.Infrastructure.Repairs;

/// <summary>
/// Each instance holds no state of its own: the client and both caches are static, so every
/// instance and concurrent caller shares them.
/// </summary>
internal sealed class CoverLookupService
{
    /// <summary>
    /// Shared for the whole process so that all lookups reuse one client and its handler rather
    /// than building a new client per request.
    /// </summary>
    private static readonly HttpClient HttpClient = CreateHttpClient();
    /// <summary>
    /// Keyed by tag key plus image URL, so the same URL found for two different tracks is
    /// downloaded and judged separately per track key.
    /// </summary>
    private static readonly OnlineLookupCache<CoverLookupResult> ImageCache = new(
        maxEntries: 256,
        successTtl: TimeSpan.FromHours(12),
        missingTtl: TimeSpan.FromMinutes(30));
    /// <summary>
    /// Holds the joined candidate URL string per tag key, or null when no service found anything;
    /// the disk cache name suggests it also persists between runs.
    /// </summary>
    private static readonly OnlineLookupCache<string?> CoverUrlCache = new(
        maxEntries: 512,
        successTtl: TimeSpan.FromDays(7),
        missingTtl: TimeSpan.FromDays(1),
        diskCacheName: "cover-url");
    /// <summary>
    /// Requested edge length in pixels, put into iTunes artwork URLs and Cover Art Archive size
    /// parameters.
    /// </summary>
    private const int TargetCoverSize = 1200;
    /// <summary>
    /// Downloads smaller than this (8192 bytes) are treated as placeholders or broken images and
    /// skipped.
    /// </summary>
    private const int MinUsefulCoverBytes = 8 * 1024;
    /// <summary>
    /// A decoded image whose longer edge is known and below this is rejected; images whose size
    /// could not be read are still accepted.
    /// </summary>
    private const int MinPreferredCoverEdge = 500;

    /// <summary>
    /// Returns null when no candidate URL exists or when every candidate fails to download or is
    /// too small; it only throws when the caller's token is cancelled.
    /// </summary>
    public async Task<CoverLookupResult?> TryGetCoverAsync(
        string artist,
        string album,
        string title,
        RepairItemProgressReporter itemProgress,
        CancellationToken cancellationToken)
    {
        var cacheKey = BuildCacheKey(artist, album, title);
        itemProgress.Report(LanguageCatalog.Get("repair.progress.cover.searching"));
        // Searching runs only on a cache miss; a hit returns the stored '|'-joined URL list
        // without contacting any service.
        var candidateUrl = await CoverUrlCache.GetOrAddAsync(
            cacheKey,
            token => TryGetCoverUrlAsync(artist, album, title, token),
            cancellationToken);
        if (string.IsNullOrWhiteSpace(candidateUrl))
        {
            return null;
        }

        // Order matters: the first acceptable image wins, so URLs from earlier search attempts and
        // earlier services take priority.
        foreach (var singleCandidateUrl in SplitCandidateCoverUrls(candidateUrl))
        {
            // Artist portraits are not album covers, so any URL with an artist image path is
            // skipped without downloading.
            if (IsArtistImageUrl(singleCandidateUrl))
            {
                continue;
            }

            var result = await ImageCache.GetOrAddAsync(
                cacheKey + "|" + singleCandidateUrl,
                async token =>
                {
                    try
                    {
                        itemProgress.Report(LanguageCatalog.Get("repair.progress.cover.downloading"));
                        // The provider tag is chosen from the URL host so Cover Art Archive
                        // downloads are throttled separately from other image hosts.
                        var bytes = await OnlineRequestThrottle.GetByteArrayAsync(
                            HttpClient,
                            ResolveCoverDownloadProvider(singleCandidateUrl),
                            singleCandidateUrl,
                            token);
                        if (bytes.Length < MinUsefulCoverBytes)
                        {
                            return null;
                        }

                        TryReadImageDimensions(bytes, out var width, out var height);
                        // Example: a 600x400 image passes because 600 >= 500; a 300x300 image
                        // returns null; a format whose size reads as 0x0 skips this check
                        // entirely.
                        if (Math.Max(width, height) > 0 && Math.Max(width, height) < MinPreferredCoverEdge)
                        {
                            return null;
                        }

                        return new CoverLookupResult(
                            bytes,
                            DetectMimeType(bytes),
                            width,
                            height);
                    }
                    catch (OperationCanceledException) when (!token.IsCancellationRequested)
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
                },
                cancellationToken);
            if (result is not null)
            {
                return result;
            }
        }

        return null;
    }

    /// <summary>
    /// Always queries every distinct attempt against every service and collects all hits, rather
    /// than stopping at the first, so the download stage has fallbacks.
    /// </summary>
    private static async Task<string?> TryGetCoverUrlAsync(string artist, string album, string title, CancellationToken cancellationToken)
    {
        var cleanArtist = NormalizeHumanText(artist);
        var cleanAlbum = NormalizeHumanText(album ?? string.Empty);
        var cleanTitle = NormalizeHumanText(title ?? string.Empty);
        var candidates = new List<string>();
        // Example: title "Night Drive (Radio Edit) - Live" gives the raw tags, then "Night Drive -
        // Live" cleaned to "Night Drive Live", then "Night Drive" with the badge removed.
        var attempts = new[]
        {
            (Artist: artist, Album: album, Title: title),
            (Artist: cleanArtist, Album: cleanAlbum, Title: cleanTitle),
            (Artist: cleanArtist, Album: cleanAlbum, Title: SanitizeTitleForCover(cleanTitle))
        };

        // Tuples compare by value, so when the tags are already clean the repeated variants
        // collapse and no service is queried twice with the same text.
        foreach (var attempt in attempts.Distinct())
        {
            var itunesTrackMatch = await SearchItunesTrackAsync(attempt.Artist, attempt.Title, cancellationToken);
            if (!string.IsNullOrWhiteSpace(itunesTrackMatch))
            {
                candidates.Add(itunesTrackMatch);
            }

            var deezerTrackMatch = await SearchDeezerTrackAsync(attempt.Artist, attempt.Title, cancellationToken);
            if (!string.IsNullOrWhiteSpace(deezerTrackMatch))
            {
                candidates.Add(deezerTrackMatch);
            }

            var itunesAlbumMatch = await SearchItunesAlbumAsync(attempt.Artist, attempt.Album, cancellationToken);
            if (!string.IsNullOrWhiteSpace(itunesAlbumMatch))
            {
                candidates.Add(itunesAlbumMatch);
            }

            var deezerAlbumMatch = await SearchDeezerAlbumAsync(attempt.Artist, attempt.Album, cancellationToken);
            if (!string.IsNullOrWhiteSpace(deezerAlbumMatch))
            {
                candidates.Add(deezerAlbumMatch);
            }

            var musicBrainzMatch = await SearchMusicBrainzCoverAsync(attempt.Artist, attempt.Album, attempt.Title, cancellationToken);
            if (!string.IsNullOrWhiteSpace(musicBrainzMatch))
            {
                // MusicBrainz can return a release URL and a release-group URL joined by '|', so
                // it is split here into separate candidates.
                candidates.AddRange(SplitCandidateCoverUrls(musicBrainzMatch));
            }
        }

        // Removes empty-id placeholder links and case-insensitive duplicates while keeping the
        // first occurrence, so search order is preserved.
        var validCandidates = candidates
            .Where(url => !string.IsNullOrWhiteSpace(url) && !IsPlaceholderUrl(url))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Joining into one string lets the result be stored in the string-typed URL cache;
        // TryGetCoverAsync splits it again with the same separator.
        return validCandidates.Count == 0 ? null : string.Join('|', validCandidates);
    }

    /// <summary>
    /// Requires both artist and title; otherwise no request is made and null is returned.
    /// </summary>
    private static async Task<string?> SearchItunesTrackAsync(string artist, string title, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(artist) || string.IsNullOrWhiteSpace(title))
        {
            return null;
        }

        return await SearchItunesAsync(
            artist + " " + title,
            "song",
            item => IsMatchingItem(item, artist, title, "artistName", "trackName"),
            cancellationToken);
    }

    /// <summary>
    /// Requires both artist and album; otherwise no request is made and null is returned.
    /// </summary>
    private static async Task<string?> SearchItunesAlbumAsync(string artist, string album, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(artist) || string.IsNullOrWhiteSpace(album))
        {
            return null;
        }

        return await SearchItunesAsync(
            artist + " " + album,
            "album",
            item => IsMatchingItem(item, artist, album, "artistName", "collectionName"),
            cancellationToken);
    }

    /// <summary>
    /// Returns the first result among at most ten that passes isMatch and has an artworkUrl100
    /// value, with that URL upgraded to the target size; every failure other than caller
    /// cancellation yields null.
    /// </summary>
    private static async Task<string?> SearchItunesAsync(
        string query,
        string entity,
        Func<JsonElement, bool> isMatch,
        CancellationToken cancellationToken)
    {
        try
        {
            var url = $"https://itunes.apple.com/search?term={Uri.EscapeDataString(query)}&media=music&entity={entity}&limit=10";
            using var response = await OnlineRequestThrottle.GetAsync(HttpClient, OnlineLookupProvider.Itunes, url, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            await using var json = await response.Content.ReadAsStreamAsync(cancellationToken);
            using var document = await JsonDocument.ParseAsync(json, cancellationToken: cancellationToken);
            // A response without a "results" array, for example an error object, is treated as no
            // match.
            if (!document.RootElement.TryGetProperty("results", out var results) || results.ValueKind != JsonValueKind.Array)
            {
                return null;
            }

            foreach (var item in results.EnumerateArray())
            {
                if (!isMatch(item))
                {
                    continue;
                }

                var artwork = ReadString(item, "artworkUrl100");
                if (!string.IsNullOrWhiteSpace(artwork))
                {
                    return UpgradeArtworkUrl(artwork!);
                }
            }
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
        }

        return null;
    }

    private static async Task<string?> SearchDeezerAlbumAsync(string artist, string album, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(artist) || string.IsNullOrWhiteSpace(album))
        {
            return null;
        }

        // Quotes each field in Deezer's field:"value" search syntax, then escapes the whole
        // expression for the query string.
        var query = Uri.EscapeDataString($"artist:\"{artist}\" album:\"{album}\"");
        var url = $"https://api.deezer.com/search/album?q={query}&limit=5";
        return await SearchDeezerAsync(
            url,
            item =>
            {
                var itemArtist = ReadString(item, "artist", "name");
                var itemAlbum = ReadString(item, "title");
                return IsLooseMatch(itemArtist, artist) && IsLooseMatch(itemAlbum, album);
            },
            item => ReadString(item, "cover_xl") ?? ReadString(item, "cover_big"),
            cancellationToken);
    }

    private static async Task<string?> SearchDeezerTrackAsync(string artist, string title, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(artist) || string.IsNullOrWhiteSpace(title))
        {
            return null;
        }

        // Same query style as the album search, but matched on track title, with the cover read
        // from the track's nested album object.
        var query = Uri.EscapeDataString($"artist:\"{artist}\" track:\"{title}\"");
        var url = $"https://api.deezer.com/search/track?q={query}&limit=5";
        return await SearchDeezerAsync(
            url,
            item =>
            {
                var itemArtist = ReadString(item, "artist", "name");
                var itemTitle = ReadString(item, "title");
                return IsLooseMatch(itemArtist, artist) && IsLooseMatch(itemTitle, title);
            },
            item => ReadString(item, "album", "cover_xl") ?? ReadString(item, "album", "cover_big"),
            cancellationToken);
    }

    /// <summary>
    /// Returns the first item among at most five that passes isMatch and has a cover URL which is
    /// not an empty-id placeholder; any failure other than caller cancellation yields null.
    /// </summary>
    private static async Task<string?> SearchDeezerAsync(
        string url,
        Func<JsonElement, bool> isMatch,
        Func<JsonElement, string?> readCoverUrl,
        CancellationToken cancellationToken)
    {
        try
        {
            using var response = await OnlineRequestThrottle.GetAsync(HttpClient, OnlineLookupProvider.Deezer, url, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            await using var json = await response.Content.ReadAsStreamAsync(cancellationToken);
            using var document = await JsonDocument.ParseAsync(json, cancellationToken: cancellationToken);
            if (!document.RootElement.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Array)
            {
                return null;
            }

            foreach (var item in data.EnumerateArray())
            {
                // readCoverUrl is called only for matching items, so covers of unrelated results
                // are never read.
                var cover = isMatch(item) ? readCoverUrl(item) : null;
                if (!string.IsNullOrWhiteSpace(cover) && !IsPlaceholderUrl(cover))
                {
                    return cover;
                }
            }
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
        }

        return null;
    }

    private static IEnumerable<string> SplitCandidateCoverUrls(string value)
    {
        // Example: "a | |b" yields "a" and "b"; whitespace is trimmed and empty pieces are
        // dropped.
        return value.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    /// <summary>
    /// Both fields must loosely match; the property names are passed in so the same check serves
    /// song results (trackName) and album results (collectionName).
    /// </summary>
    private static bool IsMatchingItem(JsonElement item, string artist, string titleOrAlbum, string artistProperty, string titleProperty)
    {
        var itemArtist = ReadString(item, artistProperty);
        var itemTitle = ReadString(item, titleProperty);
        return IsLooseMatch(itemArtist, artist) && IsLooseMatch(itemTitle, titleOrAlbum);
    }

    /// <summary>
    /// Walks nested properties, e.g. ("album", "cover_xl") reads item.album.cover_xl; returns null
    /// when any step is missing or the final value is not a JSON string. TryGetProperty throws when
    /// the current value is not an object, which the callers' catch blocks absorb.
    /// </summary>
    private static string? ReadString(JsonElement item, params string[] path)
    {
        var current = item;
        foreach (var segment in path)
        {
            if (!current.TryGetProperty(segment, out current))
            {
                return null;
            }
        }

        return current.ValueKind == JsonValueKind.String ? current.GetString() : null;
    }

    private static bool IsPlaceholderUrl(string url)
    {
        // A double slash after these paths means the id segment is empty, which marks a generic
        // image rather than a real cover.
        return url.Contains("/images/artist//", StringComparison.OrdinalIgnoreCase)
            || url.Contains("/images/cover//", StringComparison.OrdinalIgnoreCase)
            || url.Contains("/images/album//", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsArtistImageUrl(string url)
    {
        // Matches any artist image path, including the empty-id form that IsPlaceholderUrl also
        // catches.
        return url.Contains("/images/artist/", StringComparison.OrdinalIgnoreCase);
    }

    private static string UpgradeArtworkUrl(string url)
    {
        // Example: ".../100x100bb.jpg" becomes ".../1200x1200bb.jpg"; URLs without a "NxNbb" part
        // are returned unchanged.
        return Regex.Replace(url, @"\d+x\d+bb", $"{TargetCoverSize}x{TargetCoverSize}bb", RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Produces search-friendly text; null or blank input gives an empty string, which the search
    /// methods treat as missing.
    /// </summary>
    private static string NormalizeHumanText(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        // Drops bracketed parts lazily from the first opening bracket to the nearest closing
        // bracket of any of the three kinds, e.g. "Night Drive (Radio Edit)" becomes "Night Drive
        // ".
        value = Regex.Replace(value, @"\s*[\(\[\{].*?[\)\]\}]", " ");
        // Whole-word removal only, so "mix" is removed on its own but not inside "remix" or
        // "mixtape".
        value = Regex.Replace(
            value,
            @"\b(feat\.|featuring|ft\.|with|remix|mix|version|edit|remastered|explicit)\b",
            " ",
            RegexOptions.IgnoreCase);
        value = RemoveDiacritics(value);
        // Applied after the keyword removal, so "Night Drive - Remastered" becomes "Night Drive  -
        // " and then "Night Drive" once spaces are collapsed and trimmed.
        value = value.Replace(" - ", " ");
        return Regex.Replace(value, @"\s{2,}", " ").Trim();
    }

    /// <summary>
    /// Example: artist "Night Owls", album "Blue Hour (Remastered)" gives
    /// "cover-album:nightowls|bluehour". Album takes priority over title, so all tracks of one
    /// album share one cache entry; with no album the key uses the title; with no usable artist it
    /// is empty.
    /// </summary>
    private static string BuildCacheKey(string artist, string album, string title)
    {
        var artistKey = Keyify(NormalizeHumanText(artist));
        var albumKey = Keyify(NormalizeHumanText(album ?? string.Empty));
        var titleKey = Keyify(NormalizeHumanText(title ?? string.Empty));
        if (!string.IsNullOrWhiteSpace(artistKey) && !string.IsNullOrWhiteSpace(albumKey))
        {
            return "cover-album:" + artistKey + "|" + albumKey;
        }

        if (!string.IsNullOrWhiteSpace(artistKey) && !string.IsNullOrWhiteSpace(titleKey))
        {
            return "cover-track:" + artistKey + "|" + titleKey;
        }

        return string.Empty;
    }

    /// <summary>
    /// Only the provider tag for throttling depends on the host: Cover Art Archive hosts get their
    /// own tag, and every other host, including an unparsable URL, uses CoverImage.
    /// </summary>
    private static OnlineLookupProvider ResolveCoverDownloadProvider(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return OnlineLookupProvider.CoverImage;
        }

        if (uri.Host.Contains("coverartarchive.org", StringComparison.OrdinalIgnoreCase))
        {
            return OnlineLookupProvider.CoverArtArchive;
        }

        if (uri.Host.Contains("dzcdn.net", StringComparison.OrdinalIgnoreCase)
            || uri.Host.Contains("mzstatic.com", StringComparison.OrdinalIgnoreCase))
        {
            return OnlineLookupProvider.CoverImage;
        }

        return OnlineLookupProvider.CoverImage;
    }

    /// <summary>
    /// Runs the normal cleanup first, then removes whole-word variant badges and turns '-' and ':'
    /// into spaces, e.g. "Night Drive Live Acoustic" becomes "Night Drive".
    /// </summary>
    private static string SanitizeTitleForCover(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var result = NormalizeHumanText(value);
        foreach (var badge in new[]
        {
            "live",
            "acoustic",
            "demo",
            "deluxe",
            "bonus",
            "extended",
            "club mix",
            "slowed",
            "reverb",
            "sped up",
            "nightcore",
            "bootleg",
            "rework",
            "vip"
        })
        {
            result = Regex.Replace(
                result,
                @"\b" + Regex.Escape(badge) + @"\b",
                " ",
                RegexOptions.IgnoreCase);
        }

        return Regex.Replace(result.Replace("-", " ").Replace(":", " "), @"\s{2,}", " ").Trim();
    }

    /// <summary>
    /// Compares letter-and-digit keys of both strings after cleanup and accepts containment either
    /// way, so "Drive" matches "Night Drive" and vice versa; an empty key on either side never
    /// matches.
    /// </summary>
    private static bool IsLooseMatch(string? source, string target)
    {
        var normalizedSource = Keyify(NormalizeHumanText(source ?? string.Empty));
        var normalizedTarget = Keyify(NormalizeHumanText(target ?? string.Empty));
        if (string.IsNullOrWhiteSpace(normalizedSource) || string.IsNullOrWhiteSpace(normalizedTarget))
        {
            return false;
        }

        return normalizedSource.Contains(normalizedTarget, StringComparison.OrdinalIgnoreCase)
            || normalizedTarget.Contains(normalizedSource, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Keeps only letters and digits, lowercased invariantly, e.g. "Rock &amp; Roll, Pt. 2" becomes
    /// "rockrollpt2".
    /// </summary>
    private static string Keyify(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var builder = new StringBuilder(value.Length);
        foreach (var ch in value)
        {
            if (char.IsLetterOrDigit(ch))
            {
                builder.Append(char.ToLowerInvariant(ch));
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Decomposes to FormD, drops combining marks and recomposes, e.g. "Café" becomes "Cafe";
    /// characters without a decomposition are left as they are.
    /// </summary>
    private static string RemoveDiacritics(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return value;
        }

        var normalized = value.Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(normalized.Length);
        foreach (var ch in normalized)
        {
            var category = CharUnicodeInfo.GetUnicodeCategory(ch);
            if (category != UnicodeCategory.NonSpacingMark)
            {
                builder.Append(ch);
            }
        }

        return builder.ToString().Normalize(NormalizationForm.FormC);
    }

    /// <summary>
    /// The 12-second timeout applies per request; when it fires, HttpClient throws an
    /// OperationCanceledException while the caller's token is not cancelled, which the lookup
    /// methods treat as a miss.
    /// </summary>
    private static HttpClient CreateHttpClient()
    {
        var client = new HttpClient(new OnlineLookupRedirectHandler())
        {
            Timeout = TimeSpan.FromSeconds(12)
        };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("MusicCleaner/1.0 (Windows)");
        return client;
    }

    /// <summary>
    /// Checks only the signatures the code maps to PNG and WebP; every other payload, including GIF
    /// or BMP data, is labelled JPEG.
    /// </summary>
    private static string DetectMimeType(byte[] bytes)
    {
        if (bytes.Length >= 8 &&
            bytes[0] == 0x89 &&
            bytes[1] == 0x50 &&
            bytes[2] == 0x4E &&
            bytes[3] == 0x47)
        {
            return "image/png";
        }

        if (bytes.Length >= 12 &&
            bytes[0] == 0x52 &&
            bytes[1] == 0x49 &&
            bytes[2] == 0x46 &&
            bytes[3] == 0x46 &&
            bytes[8] == 0x57 &&
            bytes[9] == 0x45 &&
            bytes[10] == 0x42 &&
            bytes[11] == 0x50)
        {
            return "image/webp";
        }

        return "image/jpeg";
    }

    /// <summary>
    /// Tries each format reader in turn and returns true from the first whose signature matches;
    /// any exception during parsing is caught and reported as false with both sizes set to zero.
    /// </summary>
    internal static bool TryReadImageDimensions(byte[] bytes, out int width, out int height)
    {
        width = 0;
        height = 0;

        try
        {
            if (TryReadPngDimensions(bytes, out width, out height))
            {
                return true;
            }

            if (TryReadGifDimensions(bytes, out width, out height))
            {
                return true;
            }

            if (TryReadBmpDimensions(bytes, out width, out height))
            {
                return true;
            }

            return TryReadJpegDimensions(bytes, out width, out height);
        }
        catch
        {
            width = 0;
            height = 0;
            return false;
        }
    }

    private static bool TryReadPngDimensions(byte[] bytes, out int width, out int height)
    {
        width = 0;
        height = 0;
        // Needs at least 24 bytes, since width and height are read as big-endian 32-bit values at
        // offsets 16 and 20 in the IHDR chunk that follows the signature.
        if (bytes.Length < 24 || bytes[0] != 0x89 || bytes[1] != 0x50 || bytes[2] != 0x4E || bytes[3] != 0x47)
        {
            return false;
        }

        width = ReadInt32BigEndian(bytes, 16);
        height = ReadInt32BigEndian(bytes, 20);
        return true;
    }

    private static bool TryReadGifDimensions(byte[] bytes, out int width, out int height)
    {
        width = 0;
        height = 0;
        if (bytes.Length < 10 || bytes[0] != 'G' || bytes[1] != 'I' || bytes[2] != 'F')
        {
            return false;
        }

        // GIF logical screen width and height are 16-bit little-endian values at offsets 6 and 8,
        // so each is at most 65535.
        width = bytes[6] | (bytes[7] << 8);
        height = bytes[8] | (bytes[9] << 8);
        return true;
    }

    private static bool TryReadBmpDimensions(byte[] bytes, out int width, out int height)
    {
        width = 0;
        height = 0;
        if (bytes.Length < 26 || bytes[0] != (byte)'B' || bytes[1] != (byte)'M')
        {
            return false;
        }

        width = ReadInt32LittleEndian(bytes, 18);
        // The BMP header height is negative for top-down images, so its absolute value is used as
        // the pixel height.
        height = Math.Abs(ReadInt32LittleEndian(bytes, 22));
        return true;
    }

    /// <summary>
    /// Walks JPEG segments from just after the start marker until it reaches a start-of-frame
    /// segment, which holds the image size.
    /// </summary>
    private static bool TryReadJpegDimensions(byte[] bytes, out int width, out int height)
    {
        width = 0;
        height = 0;
        if (bytes.Length < 4 || bytes[0] != 0xFF || bytes[1] != 0xD8)
        {
            return false;
        }

        var index = 2;
        // Keeping index + 8 below the length guarantees that, after stepping past the marker, the
        // frame fields up to index + 6 are in range.
        while (index + 8 < bytes.Length)
        {
            if (bytes[index] != 0xFF)
            {
                // Bytes that are not a marker prefix, such as fill or stray data, are skipped one
                // at a time.
                index++;
                continue;
            }

            var marker = bytes[index + 1];
            index += 2;
            // Start and end-of-image markers carry no length field, so scanning resumes straight
            // after them.
            if (marker == 0xD8 || marker == 0xD9)
            {
                continue;
            }

            if (index + 1 >= bytes.Length)
            {
                break;
            }

            // The segment length is big-endian and counts its own two bytes, so index +
            // segmentLength lands on the next marker; a length below 2 or past the buffer ends the
            // walk.
            var segmentLength = (bytes[index] << 8) | bytes[index + 1];
            if (segmentLength < 2 || index + segmentLength > bytes.Length)
            {
                break;
            }

            var isStartOfFrame =
                (marker >= 0xC0 && marker <= 0xC3) ||
                (marker >= 0xC5 && marker <= 0xC7) ||
                (marker >= 0xC9 && marker <= 0xCB) ||
                (marker >= 0xCD && marker <= 0xCF);
            if (isStartOfFrame)
            {
                // After the two length bytes comes one precision byte, then height and width as
                // big-endian 16-bit values, e.g. bytes 0x04 0xB0 give 1200.
                height = (bytes[index + 3] << 8) | bytes[index + 4];
                width = (bytes[index + 5] << 8) | bytes[index + 6];
                return true;
            }

            index += segmentLength;
        }

        return false;
    }

    private static int ReadInt32BigEndian(byte[] bytes, int offset)
    {
        return (bytes[offset] << 24) | (bytes[offset + 1] << 16) | (bytes[offset + 2] << 8) | bytes[offset + 3];
    }

    private static int ReadInt32LittleEndian(byte[] bytes, int offset)
    {
        return bytes[offset] | (bytes[offset + 1] << 8) | (bytes[offset + 2] << 16) | (bytes[offset + 3] << 24);
    }

    /// <summary>
    /// Returns one or two '|'-joined Cover Art Archive URLs, or null when artist is blank, when
    /// album and title are both blank, or when no release clears the score threshold.
    /// </summary>
    private static async Task<string?> SearchMusicBrainzCoverAsync(string artist, string album, string title, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(artist) || (string.IsNullOrWhiteSpace(album) && string.IsNullOrWhiteSpace(title)))
        {
            return null;
        }

        // Search for releases by album name,
        // falling back to artist+title (recording) search if album is missing.
        MusicBrainzReleaseCoverCandidate? release;
        if (!string.IsNullOrWhiteSpace(album))
        {
            release = await FindMusicBrainzReleaseIdByAlbumAsync(artist, album, cancellationToken);
        }
        else
        {
            release = await FindMusicBrainzReleaseIdByTrackAsync(artist, title, cancellationToken);
        }

        return release is null || string.IsNullOrWhiteSpace(release.ReleaseId)
            ? null
            : BuildMusicBrainzCoverCandidateUrls(release);
    }

    private static async Task<MusicBrainzReleaseCoverCandidate?> FindMusicBrainzReleaseIdByAlbumAsync(
        string artist,
        string album,
        CancellationToken cancellationToken)
    {
        // Both fields are quoted in MusicBrainz's Lucene-style search syntax and the whole
        // expression is then URL-escaped.
        var query = Uri.EscapeDataString($"release:\"{album}\" AND artist:\"{artist}\"");
        var url = $"https://musicbrainz.org/ws/2/release?query={query}&fmt=json&limit=5";
        // Title is passed as null, so the title bonus in ScoreMusicBrainzRelease never applies
        // here and a release reaches 40 only when its title matches the album.
        return await FindMusicBrainzReleaseIdAsync(url, artist, null, album, cancellationToken);
    }

    private static async Task<MusicBrainzReleaseCoverCandidate?> FindMusicBrainzReleaseIdByTrackAsync(
        string artist,
        string title,
        CancellationToken cancellationToken)
    {
        // Searches recordings instead of releases because there is no album to search by; the
        // release comes from the recording's own release list.
        var query = Uri.EscapeDataString($"recording:\"{title}\" AND artist:\"{artist}\"");
        var url = $"https://musicbrainz.org/ws/2/recording?query={query}&fmt=json&limit=5";
        try
        {
            using var response = await OnlineRequestThrottle.GetAsync(HttpClient, OnlineLookupProvider.MusicBrainz, url, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            await using var json = await response.Content.ReadAsStreamAsync(cancellationToken);
            using var document = await JsonDocument.ParseAsync(json, cancellationToken: cancellationToken);
            if (!document.RootElement.TryGetProperty("recordings", out var recordings) || recordings.ValueKind != JsonValueKind.Array)
            {
                return null;
            }

            // Each recording is scored, paired with its first listed release, and dropped if it
            // has none; the highest score wins, with ties kept in response order.
            var bestRecording = recordings
                .EnumerateArray()
                .Select(recording => new
                {
                    Recording = recording,
                    Score = ScoreMusicBrainzRecording(recording, artist, title)
                })
                .Select(entry => new
                {
                    entry.Recording,
                    entry.Score,
                    Release = entry.Recording.TryGetProperty("releases", out var releases) && releases.ValueKind == JsonValueKind.Array
                        ? releases.EnumerateArray().FirstOrDefault()
                        : default
                })
                .Where(entry => entry.Release.ValueKind != JsonValueKind.Undefined)
                .OrderByDescending(entry => entry.Score)
                .FirstOrDefault();

            // Example: an artist match (35) plus an online score of 100 (100 / 5 = 20) gives 55
            // and passes; a title match alone with no online score gives 45 and also passes.
            if (bestRecording is null || bestRecording.Score < 40)
            {
                return null;
            }

            var releaseId = ReadString(bestRecording.Release, "id");
            return string.IsNullOrWhiteSpace(releaseId)
                ? null
                : new MusicBrainzReleaseCoverCandidate(releaseId, ReadMusicBrainzReleaseGroupId(bestRecording.Release));
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// Scores up to five search hits and returns the best one's release and release-group ids when
    /// its score is at least 40; HTTP failures, bad JSON or a missing id give null.
    /// </summary>
    private static async Task<MusicBrainzReleaseCoverCandidate?> FindMusicBrainzReleaseIdAsync(
        string url,
        string artist,
        string? title,
        string? album,
        CancellationToken cancellationToken)
    {
        try
        {
            using var response = await OnlineRequestThrottle.GetAsync(HttpClient, OnlineLookupProvider.MusicBrainz, url, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            await using var json = await response.Content.ReadAsStreamAsync(cancellationToken);
            using var document = await JsonDocument.ParseAsync(json, cancellationToken: cancellationToken);
            if (!document.RootElement.TryGetProperty("releases", out var releases) || releases.ValueKind != JsonValueKind.Array)
            {
                return null;
            }

            var bestRelease = releases
                .EnumerateArray()
                .Select(release => new
                {
                    Release = release,
                    Score = ScoreMusicBrainzRelease(release, artist, title, album)
                })
                .OrderByDescending(entry => entry.Score)
                .FirstOrDefault();

            if (bestRelease is null || bestRelease.Score < 40)
            {
                return null;
            }

            var releaseId = ReadString(bestRelease.Release, "id");
            return string.IsNullOrWhiteSpace(releaseId)
                ? null
                : new MusicBrainzReleaseCoverCandidate(
                    releaseId,
                    ReadMusicBrainzReleaseGroupId(bestRelease.Release));
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
        }

        return null;
    }

    private static string BuildMusicBrainzCoverCandidateUrls(MusicBrainzReleaseCoverCandidate release)
    {
        // The specific release's front cover is listed first and the release-group cover second,
        // so the group image is used only when the release URL fails to produce an acceptable
        // image.
        var releaseCoverUrl = $"https://coverartarchive.org/release/{release.ReleaseId}/front?size={TargetCoverSize}";
        if (string.IsNullOrWhiteSpace(release.ReleaseGroupId))
        {
            return releaseCoverUrl;
        }

        var releaseGroupCoverUrl =
            $"https://coverartarchive.org/release-group/{release.ReleaseGroupId}/front?size={TargetCoverSize}";
        return releaseCoverUrl + "|" + releaseGroupCoverUrl;
    }

    private static string? ReadMusicBrainzReleaseGroupId(JsonElement release)
    {
        return ReadString(release, "release-group", "id");
    }

    /// <summary>
    /// Weights: album title match 45, credited artist match 35, non-blank title 5. Multiple credits
    /// are joined with ", ", so a single artist tag can match a collaboration by containment.
    /// </summary>
    private static int ScoreMusicBrainzRelease(JsonElement release, string artist, string? title, string? album)
    {
        var score = 0;
        var releaseTitle = ReadString(release, "title");
        score += IsLooseMatch(releaseTitle, album ?? string.Empty) ? 45 : 0;

        if (release.TryGetProperty("artist-credit", out var artistCredits) && artistCredits.ValueKind == JsonValueKind.Array)
        {
            var creditArtist = string.Join(
                ", ",
                artistCredits.EnumerateArray()
                    .Select(entry => ReadString(entry, "name"))
                    .Where(value => !string.IsNullOrWhiteSpace(value)));
            score += IsLooseMatch(creditArtist, artist) ? 35 : 0;
        }

        if (!string.IsNullOrWhiteSpace(title))
        {
            score += 5;
        }

        return score;
    }

    /// <summary>
    /// Weights: title match 45, credited artist match 35, plus the service's own relevance score
    /// divided by five and clamped to 0–20, so a perfect 100 adds 20 and a negative score adds
    /// nothing.
    /// </summary>
    private static int ScoreMusicBrainzRecording(JsonElement recording, string artist, string title)
    {
        var score = 0;
        var recordingTitle = ReadString(recording, "title");
        score += IsLooseMatch(recordingTitle, title) ? 45 : 0;

        var recordingArtist = recording.TryGetProperty("artist-credit", out var artistCredits) && artistCredits.ValueKind == JsonValueKind.Array
            ? string.Join(", ", artistCredits.EnumerateArray().Select(entry => ReadString(entry, "name")).Where(value => !string.IsNullOrWhiteSpace(value)))
            : string.Empty;
        score += IsLooseMatch(recordingArtist, artist) ? 35 : 0;
        if (recording.TryGetProperty("score", out var scoreElement) && scoreElement.TryGetInt32(out var onlineScore))
        {
            score += Math.Clamp(onlineScore / 5, 0, 20);
        }

        return score;
    }
}
