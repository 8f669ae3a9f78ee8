/*
 * Looks up plain lyrics for a track by trying LRCLIB first, then Genius, then NetEase, and returns
 * the first non-empty result after cleaning it for embedding. Artist, title and album are first
 * stripped of decorations such as "(Official Video)" or featured artists, and the cleaned values
 * both feed the requests and form the key of a static cache. Each provider call is wrapped in
 * TryProviderAsync, so a provider failure or timeout yields null and moves on to the next
 * provider, while cancellation by the caller still propagates. Remote search hits are accepted
 * only when their title and artist loosely match after normalization to lowercase letters and
 * digits. All requests share one static HttpClient, and most go through OnlineRequestThrottle.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using MusicCleaner.Localization;

namespace MusicCleaner.Infrastructure.Repairs;

internal sealed class LyricsLookupService
{
    private const string GeniusApiUrl = "https://api.genius.com";
    private const string GeniusAccessToken = "YOUR_GENIUS_ACCESS_TOKEN";
    private const string LrclibBaseUrl = "https://lrclib.net/api";
    /// <summary>
    /// Shared by every instance and request: a single client with a 12-second timeout and a fixed
    /// User-Agent, built once by CreateHttpClient.
    /// </summary>
    private static readonly HttpClient HttpClient = CreateHttpClient();
    /// <summary>
    /// Static, so lookups made through any instance share the same entries; found and missing
    /// results are given separate lifetimes.
    /// </summary>
    private static readonly OnlineLookupCache<string> Cache = new(
        maxEntries: 512,
        successTtl: TimeSpan.FromHours(12),
        missingTtl: TimeSpan.FromDays(1),
        diskCacheName: "lyrics");

    /// <summary>
    /// Returns cleaned lyrics or null; the three providers run only when the cache has nothing for
    /// the key, and the progress reporter is told which provider is being tried just before each
    /// attempt.
    /// </summary>
    public async Task<string?> TryGetLyricsAsync(
        string artist,
        string title,
        string? album,
        RepairItemProgressReporter itemProgress,
        CancellationToken cancellationToken)
    {
        // Blank input returns null at once, without touching the cache or the network.
        if (string.IsNullOrWhiteSpace(artist) || string.IsNullOrWhiteSpace(title))
        {
            return null;
        }

        var cleanArtist = CleanArtist(artist);
        var cleanTitle = CleanTitle(title);
        // The album only narrows the LRCLIB exact lookup and the cache key; Genius and NetEase
        // ignore it.
        var cleanAlbum = string.IsNullOrWhiteSpace(album) ? null : CleanTitle(album);

        // The factory receives its own token from the cache, and the providers use that token
        // rather than the caller's. Whatever the factory returns, including null after all three
        // providers miss, is handed to the cache.
        var lookup = await Cache.GetOrAddAsync(
            BuildCacheKey(cleanArtist, cleanTitle, cleanAlbum),
            async ct =>
            {
                itemProgress.Report(LanguageCatalog.Get("repair.progress.lyrics.trying_lrclib"));
                var lrclibResult = await TryProviderAsync(
                    () => TryGetFromLrclibAsync(cleanArtist, cleanTitle, cleanAlbum, ct),
                    ct);
                // Whitespace-only results count as a miss, so the next provider is tried.
                if (!string.IsNullOrWhiteSpace(lrclibResult))
                {
                    return NormalizeLyricsForEmbedding(lrclibResult);
                }

                itemProgress.Report(LanguageCatalog.Get("repair.progress.lyrics.trying_genius"));
                var geniusResult = await TryProviderAsync(
                    () => TryGetFromGeniusAsync(cleanArtist, cleanTitle, ct),
                    ct);
                if (!string.IsNullOrWhiteSpace(geniusResult))
                {
                    return NormalizeLyricsForEmbedding(geniusResult);
                }

                itemProgress.Report(LanguageCatalog.Get("repair.progress.lyrics.trying_netease"));
                // Last resort, so its result is returned even when null;
                // NormalizeLyricsForEmbedding turns blank text into null.
                return NormalizeLyricsForEmbedding(await TryProviderAsync(
                    () => TryGetFromNeteaseAsync(cleanArtist, cleanTitle, ct),
                    ct));
            },
            cancellationToken);

        return lookup;
    }

    /// <summary>
    /// Tries the exact /get endpoint first, then falls back to /search without the album and takes
    /// the first hit whose artist and title loosely match and that carries lyrics.
    /// </summary>
    private static async Task<string?> TryGetFromLrclibAsync(
        string artist,
        string title,
        string? album,
        CancellationToken cancellationToken)
    {
        // Every value is escaped, so an artist such as "AC/DC" or a title with "&" cannot break
        // the query string.
        var url = $"{LrclibBaseUrl}/get?artist_name={Uri.EscapeDataString(artist)}&track_name={Uri.EscapeDataString(title)}";
        if (!string.IsNullOrWhiteSpace(album))
        {
            url += $"&album_name={Uri.EscapeDataString(album)}";
        }

        var response = await OnlineRequestThrottle.GetAsync(
            HttpClient,
            OnlineLookupProvider.Lrclib,
            url,
            cancellationToken);

        // Any status other than 200, or a 200 whose body has no usable lyrics, falls through to
        // the search request instead of returning.
        if (response.StatusCode == HttpStatusCode.OK)
        {
            await using var contentStream = await response.Content.ReadAsStreamAsync(cancellationToken);
            using var document = await JsonDocument.ParseAsync(contentStream, cancellationToken: cancellationToken);
            var lyrics = ReadLyricsFromLrclib(document.RootElement);
            if (!string.IsNullOrWhiteSpace(lyrics))
            {
                return lyrics;
            }
        }

        // 精确匹配失败时，降级到搜索接口（不带 album 参数）
        var searchUrl = $"https://lrclib.net/api/search?q={Uri.EscapeDataString(artist + " " + title)}";
        // Both LRCLIB requests are counted against the same throttle provider.
        var searchResponse = await OnlineRequestThrottle.GetAsync(
            HttpClient,
            OnlineLookupProvider.Lrclib,
            searchUrl,
            cancellationToken);

        if (!searchResponse.IsSuccessStatusCode)
        {
            return null;
        }

        await using var searchStream = await searchResponse.Content.ReadAsStreamAsync(cancellationToken);
        using var searchDocument = await JsonDocument.ParseAsync(searchStream, cancellationToken: cancellationToken);
        if (searchDocument.RootElement.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        // Hits are checked in the order the service returns them, so the first acceptable one wins
        // even if a later hit matches more closely.
        foreach (var item in searchDocument.RootElement.EnumerateArray())
        {
            if (!IsLrclibMatch(item, artist, title))
            {
                continue;
            }

            var lyrics = ReadLyricsFromLrclib(item);
            if (!string.IsNullOrWhiteSpace(lyrics))
            {
                return lyrics;
            }
        }

        return null;
    }

    // Genius API 搜索 + 网页抓取歌词
    private static async Task<string?> TryGetFromGeniusAsync(
        string artist,
        string title,
        CancellationToken cancellationToken)
    {
        // The album is left out of the Genius search term.
        var searchTerm = $"{artist} {title}";
        var searchUrl = $"{GeniusApiUrl}/search?q={Uri.EscapeDataString(searchTerm)}";

        using var request = new HttpRequestMessage(HttpMethod.Get, searchUrl);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", GeniusAccessToken);

        // Sent directly through the shared client so the bearer header can be attached; unlike the
        // other requests, it does not pass through OnlineRequestThrottle.
        var response = await HttpClient.SendAsync(request, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            return null;
        }

        await using var searchStream = await response.Content.ReadAsStreamAsync(cancellationToken);
        using var searchDocument = await JsonDocument.ParseAsync(searchStream, cancellationToken: cancellationToken);

        var songUrl = ParseGeniusSongUrl(searchDocument.RootElement, artist, title);
        if (string.IsNullOrWhiteSpace(songUrl))
        {
            return null;
        }

        return await ScrapeGeniusLyricsAsync(songUrl, cancellationToken);
    }

    /// <summary>
    /// Walks response.hits and returns the url of the first result whose cleaned title loosely
    /// matches and whose primary artist, when present, also matches.
    /// </summary>
    private static string? ParseGeniusSongUrl(JsonElement root, string targetArtist, string targetTitle)
    {
        if (!root.TryGetProperty("response", out var response)
            || !response.TryGetProperty("hits", out var hits)
            || hits.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        var normalizedArtist = NormalizeString(targetArtist);
        var normalizedTitle = NormalizeString(targetTitle);

        foreach (var hit in hits.EnumerateArray())
        {
            if (!hit.TryGetProperty("result", out var result))
            {
                continue;
            }

            // A missing or null title becomes empty, and an empty string never loosely matches, so
            // such a hit is skipped.
            var resultTitle = result.TryGetProperty("title", out var rt) ? rt.GetString() ?? string.Empty : string.Empty;
            var cleanedResultTitle = CleanTitle(resultTitle);

            if (!IsLooseMatch(NormalizeString(cleanedResultTitle), normalizedTitle))
            {
                continue;
            }

            string? primaryArtist = null;
            if (result.TryGetProperty("primary_artist", out var pa))
            {
                primaryArtist = pa.TryGetProperty("name", out var pn) ? pn.GetString() : null;
            }

            // A hit with no primary_artist.name is accepted on its title alone.
            if (primaryArtist != null && !IsLooseMatch(NormalizeString(CleanArtist(primaryArtist)), normalizedArtist))
            {
                continue;
            }

            // A matching hit that lacks a url does not stop the search; later hits are still
            // checked.
            if (result.TryGetProperty("url", out var urlProp))
            {
                return urlProp.GetString();
            }
        }

        return null;
    }

    /// <summary>
    /// Fetches the song page and pulls text out of every element carrying
    /// data-lyrics-container="true", joining containers with a blank line between them.
    /// </summary>
    private static async Task<string?> ScrapeGeniusLyricsAsync(string url, CancellationToken cancellationToken)
    {
        var response = await OnlineRequestThrottle.GetAsync(
            HttpClient,
            OnlineLookupProvider.Generic,
            url,
            cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            return null;
        }

        var html = await response.Content.ReadAsStringAsync(cancellationToken);
        var lyricsBuilder = new StringBuilder();

        // Genius 歌词容器 divs 有 data-lyrics-container="true"，可能有也可能没有 class
        // 逐个匹配 div 开始标签到对应的 </div>
        var searchStart = 0;
        while (true)
        {
            // The marker is searched case-insensitively from searchStart, which moves past each
            // processed container so the loop ends once no marker remains.
            var markerIndex = html.IndexOf("data-lyrics-container=\"true\"", searchStart, StringComparison.OrdinalIgnoreCase);
            if (markerIndex < 0)
            {
                break;
            }

            // 向前找最近的 <div
            var divStart = html.LastIndexOf("<div", markerIndex, StringComparison.OrdinalIgnoreCase);
            // If no opening div tag precedes the marker, the search skips past this marker to
            // avoid finding it again forever.
            if (divStart < 0)
            {
                searchStart = markerIndex + "data-lyrics-container=\"true\"".Length;
                continue;
            }

            // 找到对应的 </div>，处理嵌套 div
            var innerEnd = FindClosingDivEnd(html, divStart);
            // An unbalanced div (no matching close) is likewise skipped rather than ending the
            // whole scrape.
            if (innerEnd < 0)
            {
                searchStart = markerIndex + "data-lyrics-container=\"true\"".Length;
                continue;
            }

            // The slice keeps the outer div tags; the tag-stripping pass below removes them along
            // with the inner markup.
            var divContent = html.Substring(divStart, innerEnd - divStart);

            // <br/> 转换行
            var lineText = Regex.Replace(divContent, @"<br\s*/?>", "\n", RegexOptions.IgnoreCase);
            // 去 HTML 标签
            lineText = Regex.Replace(lineText, @"<[^>]+>", string.Empty);
            // Entities are decoded only after the tags are removed, so an encoded "&lt;" in a
            // lyric survives as a literal "<" instead of being taken for a tag.
            lineText = WebUtility.HtmlDecode(lineText).Trim();

            if (!string.IsNullOrWhiteSpace(lineText))
            {
                lyricsBuilder.AppendLine(lineText);
                lyricsBuilder.AppendLine();
            }

            // Resuming after the closing tag means any container nested inside this one is not
            // extracted a second time.
            searchStart = innerEnd;
        }

        // Trimming first lets the header pattern anchor at the true start of the text.
        var lyricsContent = lyricsBuilder.ToString().Trim();

        // 清理 Genius 特有的头尾垃圾
        lyricsContent = Regex.Replace(lyricsContent, @"^\d+\s+Contributors.*?\n", string.Empty, RegexOptions.Singleline);
        // A trailing "Embed" is cut as exactly five characters, e.g. "...last line\n\nEmbed"
        // becomes "...last line".
        if (lyricsContent.EndsWith("Embed", StringComparison.OrdinalIgnoreCase))
        {
            lyricsContent = lyricsContent[..^5].Trim();
        }

        return string.IsNullOrWhiteSpace(lyricsContent) ? null : lyricsContent;
    }

    /// <summary>
    /// 从 &lt;div 开始位置找到匹配的 &lt;/div 闭合标签位置，正确处理嵌套 div。
    /// </summary>
    private static int FindClosingDivEnd(string html, int divStart)
    {
        // depth counts open divs from divStart, so the first "<div" brings it to 1 and the
        // matching close brings it back to 0.
        var depth = 0;
        var pos = divStart;

        while (pos < html.Length)
        {
            // The bounds check keeps the 4-character span inside the string near its end.
            if (pos + 4 <= html.Length
                && html.AsSpan(pos, 4).Equals("<div", StringComparison.OrdinalIgnoreCase))
            {
                depth++;
                pos += 4;
                continue;
            }

            if (pos + 6 <= html.Length
                && html.AsSpan(pos, 6).Equals("</div>", StringComparison.OrdinalIgnoreCase))
            {
                // Example: for "<div a><div>x</div>y</div>" depth goes 1, 2, 1, 0, and the
                // returned index is just past the final "</div>".
                depth--;
                if (depth == 0)
                {
                    return pos + 6;
                }

                pos += 6;
                continue;
            }

            pos++;
        }

        // -1 means the end of the HTML was reached before depth returned to zero.
        return -1;
    }

    /// <summary>
    /// Searches for up to five songs, picks an id whose title and artist (or artist alias) match,
    /// then fetches that song's lrc lyric text.
    /// </summary>
    private static async Task<string?> TryGetFromNeteaseAsync(
        string artist,
        string title,
        CancellationToken cancellationToken)
    {
        // 搜索歌曲获取 ID
        var searchUrl = $"https://music.163.com/api/search/get?s={Uri.EscapeDataString(artist + " " + title)}&type=1&limit=5";

        // A non-success status or a body without result.songs gives null rather than an error.
        var searchResponse = await OnlineRequestThrottle.GetAsync(
            HttpClient,
            OnlineLookupProvider.Netease,
            searchUrl,
            cancellationToken);

        if (!searchResponse.IsSuccessStatusCode)
        {
            return null;
        }

        await using var searchStream = await searchResponse.Content.ReadAsStreamAsync(cancellationToken);
        using var searchDocument = await JsonDocument.ParseAsync(searchStream, cancellationToken: cancellationToken);

        if (!searchDocument.RootElement.TryGetProperty("result", out var resultObj)
            || !resultObj.TryGetProperty("songs", out var songs)
            || songs.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        // Null when no returned song passes both the title check and an artist or alias check.
        var songId = ParseNeteaseSongId(songs, artist, title);
        if (songId is null)
        {
            return null;
        }

        // 获取歌词
        var lyricUrl = $"https://music.163.com/api/song/lyric?id={songId.Value}&lv=1";

        // The lyric request goes through the same NetEase throttle as the search.
        var lyricResponse = await OnlineRequestThrottle.GetAsync(
            HttpClient,
            OnlineLookupProvider.Netease,
            lyricUrl,
            cancellationToken);

        if (!lyricResponse.IsSuccessStatusCode)
        {
            return null;
        }

        await using var lyricStream = await lyricResponse.Content.ReadAsStreamAsync(cancellationToken);
        using var lyricDocument = await JsonDocument.ParseAsync(lyricStream, cancellationToken: cancellationToken);

        // Only the lrc.lyric field is read; it usually carries timestamps, which
        // NormalizeLyricsForEmbedding strips.
        if (lyricDocument.RootElement.TryGetProperty("lrc", out var lrcObj)
            && lrcObj.TryGetProperty("lyric", out var lyricValue))
        {
            return NormalizeLyricsForEmbedding(lyricValue.GetString());
        }

        return null;
    }

    /// <summary>
    /// For each song whose cleaned name loosely matches, each listed artist is tried by name and
    /// then by each alias; the first match with a readable 64-bit id wins.
    /// </summary>
    private static long? ParseNeteaseSongId(JsonElement songs, string targetArtist, string targetTitle)
    {
        var normalizedArtist = NormalizeString(targetArtist);
        var normalizedTitle = NormalizeString(targetTitle);

        foreach (var song in songs.EnumerateArray())
        {
            if (!song.TryGetProperty("name", out var nameProp))
            {
                continue;
            }

            var songName = nameProp.GetString() ?? string.Empty;
            var cleanedSongName = CleanTitle(songName);

            if (!IsLooseMatch(NormalizeString(cleanedSongName), normalizedTitle))
            {
                continue;
            }

            // 检查歌手
            if (!song.TryGetProperty("artists", out var artistsArr) || artistsArr.ValueKind != JsonValueKind.Array)
            {
                continue;
            }

            // A song is accepted if any one of its artists matches, so for a duet a query for
            // either performer finds it.
            foreach (var artistObj in artistsArr.EnumerateArray())
            {
                var artistName = artistObj.TryGetProperty("name", out var nameProp2)
                    ? nameProp2.GetString() ?? string.Empty
                    : string.Empty;
                var cleanedArtist = NormalizeString(CleanArtist(artistName));

                // A matching artist on a song whose id is missing or not an integer does not end
                // the search; later artists and songs are still tried.
                if (IsLooseMatch(cleanedArtist, normalizedArtist)
                    && song.TryGetProperty("id", out var idProp)
                    && idProp.TryGetInt64(out var id))
                {
                    return id;
                }

                // 也试试 alias 匹配
                if (artistObj.TryGetProperty("alias", out var aliases) && aliases.ValueKind == JsonValueKind.Array)
                {
                    // Aliases are normalized the same way as names, so a differently spelled or
                    // translated name can still match.
                    foreach (var alias in aliases.EnumerateArray())
                    {
                        var aliasName = alias.GetString() ?? string.Empty;
                        if (IsLooseMatch(NormalizeString(CleanArtist(aliasName)), normalizedArtist)
                            && song.TryGetProperty("id", out var aliasIdProp)
                            && aliasIdProp.TryGetInt64(out var aliasId))
                        {
                            return aliasId;
                        }
                    }
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Prefers plainLyrics; syncedLyrics is used only when plain text is absent or blank after
    /// cleaning.
    /// </summary>
    private static string? ReadLyricsFromLrclib(JsonElement element)
    {
        if (element.TryGetProperty("plainLyrics", out var plain) && plain.ValueKind == JsonValueKind.String)
        {
            var plainLyrics = NormalizeLyricsForEmbedding(plain.GetString());
            if (!string.IsNullOrWhiteSpace(plainLyrics))
            {
                return plainLyrics;
            }
        }

        // Synced text is reduced to plain lines here, because the timestamp tags are stripped
        // during normalization.
        if (element.TryGetProperty("syncedLyrics", out var synced) && synced.ValueKind == JsonValueKind.String)
        {
            return NormalizeLyricsForEmbedding(synced.GetString());
        }

        return null;
    }

    /// <summary>
    /// Turns raw text into plain lines: timestamps and metadata are dropped, runs of blank lines
    /// collapse to one, and leading and trailing blanks are removed. Returns null when nothing
    /// remains.
    /// </summary>
    private static string? NormalizeLyricsForEmbedding(string? lyrics)
    {
        if (string.IsNullOrWhiteSpace(lyrics))
        {
            return null;
        }

        // CRLF is replaced before lone CR, so "a\r\nb" gives two lines rather than three.
        var lines = lyrics
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n')
            .Split('\n');
        var cleanedLines = new List<string>();

        foreach (var rawLine in lines)
        {
            var line = rawLine.Trim();
            // Lines that were blank in the input feed AddBlankLine, which keeps at most one blank
            // between text lines.
            if (line.Length == 0)
            {
                AddBlankLine(cleanedLines);
                continue;
            }

            // Removes one or more leading LRC timestamps, e.g. "[01:23.45][02:10.00] Hello"
            // becomes "Hello".
            line = Regex.Replace(
                line,
                @"^\s*(\[\d{1,3}:\d{2}(?:[.:]\d{1,3})?\]\s*)+",
                string.Empty).Trim();

            // A line holding only a timestamp, such as "[00:12.00]", becomes empty and is dropped
            // without adding a blank separator.
            if (line.Length == 0 || IsLyricsMetadataLine(line))
            {
                continue;
            }

            cleanedLines.Add(line);
        }

        // Blanks left at either end are removed before joining.
        while (cleanedLines.Count > 0 && cleanedLines[0].Length == 0)
        {
            cleanedLines.RemoveAt(0);
        }

        while (cleanedLines.Count > 0 && cleanedLines[^1].Length == 0)
        {
            cleanedLines.RemoveAt(cleanedLines.Count - 1);
        }

        // Output uses the platform newline, so it differs on Windows and Unix.
        var normalized = string.Join(Environment.NewLine, cleanedLines);
        return string.IsNullOrWhiteSpace(normalized) ? null : normalized;
    }

    /// <summary>
    /// Adds a blank only after a non-blank line, so the list never starts with a blank and never
    /// has two in a row.
    /// </summary>
    private static void AddBlankLine(List<string> lines)
    {
        if (lines.Count > 0 && lines[^1].Length > 0)
        {
            lines.Add(string.Empty);
        }
    }

    /// <summary>
    /// True for LRC tag lines, for any line that is a single bracketed token, and for credit lines
    /// such as "Composer:" in English or Chinese, with an ASCII or full-width colon.
    /// </summary>
    private static bool IsLyricsMetadataLine(string line)
    {
        // Matches ID tags like "[ti:Song Name]" or "[offset:+100]".
        if (Regex.IsMatch(line, @"^\[(ti|ar|al|au|by|offset|length|re|ve):.*\]$", RegexOptions.IgnoreCase))
        {
            return true;
        }

        // Also drops section markers such as "[Chorus]" or "[Verse 1]", which Genius pages often
        // contain.
        if (Regex.IsMatch(line, @"^\[[^\]]+\]$"))
        {
            return true;
        }

        // Only the label at the line start followed by a colon counts, so ordinary lyrics
        // containing these words are kept.
        return Regex.IsMatch(
            line,
            @"^(作词|作曲|编曲|制作人|监制|出品|发行|混音|母带|录音|Composer|Lyricist|Lyrics\s*by|Written\s*by|Produced\s*by)\s*[:：]",
            RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Both the remote artist and the remote title must loosely match; an absent field normalizes
    /// to empty and fails the match.
    /// </summary>
    private static bool IsLrclibMatch(JsonElement element, string artist, string title)
    {
        var normalizedArtist = NormalizeString(artist);
        var normalizedTitle = NormalizeString(title);

        var remoteArtist = element.TryGetProperty("artistName", out var artistProp)
            ? NormalizeString(CleanArtist(artistProp.GetString() ?? string.Empty))
            : string.Empty;

        var remoteTitle = element.TryGetProperty("trackName", out var titleProp)
            ? NormalizeString(CleanTitle(titleProp.GetString() ?? string.Empty))
            : string.Empty;

        var artistLooksClose = IsLooseMatch(remoteArtist, normalizedArtist);
        var titleLooksClose = IsLooseMatch(remoteTitle, normalizedTitle);

        return artistLooksClose && titleLooksClose;
    }

    /// <summary>
    /// Turns provider failures into null so the next provider runs. An OperationCanceledException
    /// while the caller's token is not cancelled (such as an HttpClient timeout) is treated as a
    /// miss; real cancellation is rethrown.
    /// </summary>
    private static async Task<string?> TryProviderAsync(Func<Task<string?>> provider, CancellationToken cancellationToken)
    {
        try
        {
            return await provider();
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Filter order matters: this clause must precede the plain OperationCanceledException
            // clause, or every timeout would be rethrown.
            return null;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            // Any other exception, such as a network error or malformed JSON, also counts as a
            // miss.
            return null;
        }
    }

    /// <summary>
    /// Applies the patterns in order, then collapses repeated spaces; e.g. "Song (feat. X) -
    /// Remastered 2011" becomes "Song".
    /// </summary>
    private static string CleanTitle(string title)
    {
        if (string.IsNullOrWhiteSpace(title))
        {
            return string.Empty;
        }

        var cleaned = title;
        // Only parenthesized or bracketed decorations are removed, apart from the "- Remastered"
        // suffix; a bare "feat." in a title is left as is.
        var patterns = new[]
        {
            @"\s*\(Official\s*(Music\s*)?Video\)",
            @"\s*\(Official\s*Audio\)",
            @"\s*\(Lyric\s*Video\)",
            @"\s*\(Visualizer\)",
            @"\s*\[(Live|Explicit|Official)\]",
            @"\s*\((Live|Explicit|Remastered(\s*\d{4})?)\)",
            @"\s*-\s*Remastered(\s*\d{4})?",
            @"\s*\((feat\.|ft\.|featuring).+?\)",
            @"\s*\[(feat\.|ft\.|featuring).+?\]"
        };

        foreach (var pattern in patterns)
        {
            cleaned = Regex.Replace(cleaned, pattern, string.Empty, RegexOptions.IgnoreCase);
        }

        // Collapses the double spaces that removing a middle fragment can leave.
        return Regex.Replace(cleaned, @"\s{2,}", " ").Trim();
    }

    /// <summary>
    /// Keeps only the part before a featuring marker, "&amp;", ", " or " x ", so "A &amp; B" and "A
    /// x B" both become "A".
    /// </summary>
    private static string CleanArtist(string artist)
    {
        if (string.IsNullOrWhiteSpace(artist))
        {
            return string.Empty;
        }

        var cleaned = artist;
        // Each pattern cuts to the end of the string, so artists whose own name contains " & " or
        // ", " are shortened as well.
        var patterns = new[]
        {
            @"\s*(feat\.|ft\.|featuring)\s+.+$",
            @"\s*&\s+.+$",
            @"\s*,\s+.+$",
            @"\s+x\s+.+$"
        };

        foreach (var pattern in patterns)
        {
            cleaned = Regex.Replace(cleaned, pattern, string.Empty, RegexOptions.IgnoreCase);
        }

        return Regex.Replace(cleaned, @"\s{2,}", " ").Trim();
    }

    /// <summary>
    /// Containment in either direction, so "love" matches "loveyou"; empty input never matches.
    /// </summary>
    private static bool IsLooseMatch(string source, string target)
    {
        if (string.IsNullOrWhiteSpace(source) || string.IsNullOrWhiteSpace(target))
        {
            return false;
        }

        // The inputs are normally already lowercased by NormalizeString, so the ignore-case
        // comparison changes nothing for them.
        return source.Contains(target, StringComparison.OrdinalIgnoreCase)
               || target.Contains(source, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Lowercases, then keeps only Unicode letters and decimal digits, e.g. "AC/DC" becomes "acdc",
    /// so spacing and punctuation differences do not block a match.
    /// </summary>
    private static string NormalizeString(string input)
    {
        if (string.IsNullOrWhiteSpace(input))
        {
            return string.Empty;
        }

        var normalized = input.ToLowerInvariant();
        return Regex.Replace(normalized, @"[^\p{L}\p{Nd}]", string.Empty);
    }

    /// <summary>
    /// Builds "artist|title|album" from normalized parts, with an empty album segment when there is
    /// no album.
    /// </summary>
    private static string BuildCacheKey(string artist, string title, string? album)
    {
        var normalizedArtist = NormalizeString(artist);
        var normalizedTitle = NormalizeString(title);
        // An artist or title made only of punctuation, such as "!!!", normalizes to nothing and
        // yields an empty key.
        if (string.IsNullOrWhiteSpace(normalizedArtist) || string.IsNullOrWhiteSpace(normalizedTitle))
        {
            return string.Empty;
        }

        // Because the parts are normalized, "AC/DC" and "ac dc" share one cache entry.
        return $"{normalizedArtist}|{normalizedTitle}|{NormalizeString(album ?? string.Empty)}";
    }

    /// <summary>
    /// Called once, by the static field initializer.
    /// </summary>
    private static HttpClient CreateHttpClient()
    {
        // Redirects are handled by OnlineLookupRedirectHandler, and the 12-second timeout surfaces
        // as a cancellation that TryProviderAsync treats as a miss.
        var client = new HttpClient(new OnlineLookupRedirectHandler())
        {
            Timeout = TimeSpan.FromSeconds(12)
        };
        // ParseAdd throws if the value is malformed, and here it runs during static
        // initialization.
        client.DefaultRequestHeaders.UserAgent.ParseAdd("MusicCleaner/1.0 (Windows)");
        return client;
    }
}
