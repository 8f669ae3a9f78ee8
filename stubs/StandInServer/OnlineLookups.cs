// Stand-in: the online catalogues MusicCleaner's song info, cover, lyrics and fingerprint lookups
// call (iTunes Search, Deezer, MusicBrainz, Cover Art Archive and the image hosts, LRCLIB, Genius,
// NetEase, AcoustID), which cannot be reached here. With MUSIC_CLEANER_ONLINE_BASE_URL set, the
// program sends https://host/path to {base}/host/path; each endpoint below answers in the reply
// shape the program's parser reads, from the recordings in Catalog/catalog.json.
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Mvc;

namespace StandInServer;

public static partial class StandIn
{
    /// <summary>
    /// AcoustID answers only fingerprints this similar; unrelated audio scores about 0.
    /// </summary>
    private const double MinimumFingerprintScore = 0.5;
    /// <summary>
    /// AcoustID compares only recordings whose lengths differ by at most a few seconds.
    /// </summary>
    private const int MaximumDurationDifferenceSeconds = 7;

    static partial void MapOnlineLookups(WebApplication app)
    {
        var catalog = OnlineCatalog.Load(Path.Combine(AppContext.BaseDirectory, "Catalog"));
        MapSongInfoLookups(app, catalog);
        MapCoverImages(app, catalog);
        MapLyricsLookups(app, catalog);
        MapFingerprintLookup(app, catalog);
    }

    private static void MapSongInfoLookups(WebApplication app, OnlineCatalog catalog)
    {
        app.MapGet("/itunes.apple.com/search", (string? term, string? entity, int? limit) =>
        {
            var albums = entity == "album";
            var found = catalog.Recordings
                .Where(recording => albums
                    ? OnlineCatalog.MatchesAllWords(term, recording.Artist, recording.Album)
                    : OnlineCatalog.MatchesAllWords(term, recording.Artist, recording.Title, recording.Album));
            var results = albums
                ? found.DistinctBy(recording => recording.ReleaseId).Select(recording => (object)new
                {
                    wrapperType = "collection",
                    collectionType = "Album",
                    artistName = recording.Artist,
                    collectionName = recording.Album,
                    artworkUrl100 = ItunesArtworkUrl(recording),
                    primaryGenreName = recording.Genre,
                    releaseDate = recording.ReleaseDate + "T07:00:00Z"
                })
                : found.Select(recording => (object)new
                {
                    wrapperType = "track",
                    kind = "song",
                    artistName = recording.Artist,
                    trackName = recording.Title,
                    collectionName = recording.Album,
                    artworkUrl100 = ItunesArtworkUrl(recording),
                    primaryGenreName = recording.Genre,
                    releaseDate = recording.ReleaseDate + "T07:00:00Z",
                    trackNumber = recording.TrackNumber,
                    discNumber = recording.DiscNumber
                });
            var page = results.Take(limit ?? 50).ToList();
            return Results.Json(new { resultCount = page.Count, results = page });
        });

        app.MapGet("/api.deezer.com/search/track", (string? q, int? limit) =>
        {
            var data = catalog.Recordings
                .Where(recording => MatchesFields(q, recording, "track"))
                .Take(limit ?? 25)
                .Select(recording => new
                {
                    id = recording.Id,
                    title = recording.Title,
                    track_position = recording.TrackNumber,
                    disk_number = recording.DiscNumber,
                    release_date = recording.ReleaseDate,
                    artist = new { name = recording.Artist },
                    album = new
                    {
                        title = recording.Album,
                        cover_big = DeezerCoverUrl(recording, 500),
                        cover_xl = DeezerCoverUrl(recording, 1000)
                    }
                })
                .ToList();
            // total here is the size of the returned page after the limit. Deezer reports the
            // count of all matches and pages the rest through a next link.
            return Results.Json(new { data, total = data.Count });
        });

        app.MapGet("/api.deezer.com/search/album", (string? q, int? limit) =>
        {
            var data = catalog.Recordings
                .Where(recording => MatchesFields(q, recording, "track"))
                .DistinctBy(recording => recording.ReleaseId)
                .Take(limit ?? 25)
                .Select(recording => new
                {
                    title = recording.Album,
                    artist = new { name = recording.Artist },
                    cover_big = DeezerCoverUrl(recording, 500),
                    cover_xl = DeezerCoverUrl(recording, 1000)
                })
                .ToList();
            return Results.Json(new { data, total = data.Count });
        });

        app.MapGet("/musicbrainz.org/ws/2/recording", (string? query, int? limit) =>
        {
            // Every hit scores 100 and results keep catalog order in this stub. MusicBrainz search
            // scores and ranks each result by how well it fits the query.
            var recordings = catalog.Recordings
                .Where(recording => MatchesFields(query, recording, "recording"))
                .Take(limit ?? 25)
                .Select(recording => new Dictionary<string, object?>
                {
                    ["id"] = recording.RecordingId,
                    ["score"] = 100,
                    ["title"] = recording.Title,
                    ["artist-credit"] = MusicBrainzArtistCredit(recording),
                    ["releases"] = new[] { MusicBrainzRelease(recording) }
                })
                .ToList();
            return Results.Json(new { count = recordings.Count, offset = 0, recordings });
        });

        app.MapGet("/musicbrainz.org/ws/2/recording/{id}", (string id) =>
        {
            var recording = catalog.Recordings.FirstOrDefault(item => string.Equals(item.RecordingId, id, StringComparison.OrdinalIgnoreCase));
            if (recording is null)
            {
                return Results.Json(new { error = "Not Found" }, statusCode: StatusCodes.Status404NotFound);
            }

            // The releases and genres lists are always included here and any inc parameter is
            // ignored. MusicBrainz adds them to a lookup only when inc asks for them.
            return Results.Json(new Dictionary<string, object?>
            {
                ["id"] = recording.RecordingId,
                ["title"] = recording.Title,
                ["artist-credit"] = MusicBrainzArtistCredit(recording),
                ["releases"] = new[] { new { id = recording.ReleaseId, title = recording.Album, date = recording.ReleaseDate } },
                ["genres"] = new[] { new { name = recording.Genre, count = 1 } }
            });
        });

        app.MapGet("/musicbrainz.org/ws/2/release", (string? query, int? limit) =>
        {
            var releases = catalog.Recordings
                .Where(recording => MatchesFields(query, recording, "recording"))
                .DistinctBy(recording => recording.ReleaseId)
                .Take(limit ?? 25)
                .Select(recording => MusicBrainzRelease(recording))
                .ToList();
            return Results.Json(new { count = releases.Count, offset = 0, releases });
        });
    }

    private static void MapCoverImages(WebApplication app, OnlineCatalog catalog)
    {
        app.MapGet("/coverartarchive.org/release/{id}/front", (string id) => CoverImage(catalog, catalog.FindByReleaseId(id)));
        app.MapGet("/coverartarchive.org/release-group/{id}/front", (string id) => CoverImage(catalog, catalog.FindByReleaseId(id)));
        app.MapGet("/is1-ssl.mzstatic.com/image/thumb/Music/{id}/{size}", (string id) => CoverImage(catalog, catalog.FindByReleaseId(id)));
        app.MapGet("/e-cdns-images.dzcdn.net/images/cover/{key}/{size}", (string key) => CoverImage(
            catalog,
            catalog.Recordings.FirstOrDefault(recording => recording.ReleaseId.Replace("-", string.Empty) == key)));
    }

    private static void MapLyricsLookups(WebApplication app, OnlineCatalog catalog)
    {
        app.MapGet("/lrclib.net/api/get", (
            [FromQuery(Name = "artist_name")] string? artistName,
            [FromQuery(Name = "track_name")] string? trackName,
            [FromQuery(Name = "album_name")] string? albumName) =>
        {
            var recording = catalog.Recordings.FirstOrDefault(item =>
                OnlineCatalog.MatchesAllWords(artistName, item.Artist)
                && OnlineCatalog.MatchesAllWords(trackName, item.Title)
                && (string.IsNullOrWhiteSpace(albumName) || OnlineCatalog.MatchesAllWords(albumName, item.Album)));
            return recording is null
                ? Results.Json(
                    new { code = 404, name = "TrackNotFound", message = "Failed to find specified track" },
                    statusCode: StatusCodes.Status404NotFound)
                : Results.Json(LrclibTrack(recording));
        });

        app.MapGet("/lrclib.net/api/search", (string? q) => Results.Json(catalog.Recordings
            .Where(recording => OnlineCatalog.MatchesAllWords(q, recording.Artist, recording.Title, recording.Album))
            .Select(LrclibTrack)
            .ToList()));

        app.MapGet("/api.genius.com/search", (HttpRequest request, string? q) =>
        {
            // Any header that starts with "Bearer " passes in this stub, whereas Genius rejects
            // tokens it did not issue.
            if (!request.Headers.Authorization.ToString().StartsWith("Bearer ", StringComparison.Ordinal))
            {
                return Results.Json(
                    new { meta = new { status = 401, message = "This call requires an access_token." } },
                    statusCode: StatusCodes.Status401Unauthorized);
            }

            var hits = catalog.Recordings
                .Where(recording => OnlineCatalog.MatchesAllWords(q, recording.Artist, recording.Title))
                .Select(recording => new
                {
                    index = "song",
                    type = "song",
                    result = new
                    {
                        id = recording.Id,
                        title = recording.Title,
                        full_title = $"{recording.Title} by {recording.Artist}",
                        primary_artist = new { name = recording.Artist },
                        url = "https://genius.com/" + GeniusSlug(recording)
                    }
                })
                .ToList();
            return Results.Json(new { meta = new { status = 200 }, response = new { hits } });
        });

        app.MapGet("/genius.com/{slug}", (string slug) =>
        {
            var recording = catalog.Recordings.FirstOrDefault(item => GeniusSlug(item) == slug);
            if (recording is null)
            {
                return Results.NotFound();
            }

            var lines = recording.Lyrics.Split('\n').Select(WebUtility.HtmlEncode);
            var html = "<!DOCTYPE html><html><head><title>" + WebUtility.HtmlEncode($"{recording.Artist} – {recording.Title} Lyrics")
                       + "</title></head><body><div class=\"Lyrics__Container\" data-lyrics-container=\"true\">"
                       + string.Join("<br/>", lines) + "</div></body></html>";
            return Results.Content(html, "text/html; charset=utf-8");
        });

        app.MapGet("/music.163.com/api/search/get", (string? s, int? limit) =>
        {
            var songs = catalog.Recordings
                .Where(recording => OnlineCatalog.MatchesAllWords(s, recording.Artist, recording.Title, recording.Album))
                .Take(limit ?? 30)
                .Select(recording => new
                {
                    id = recording.Id,
                    name = recording.Title,
                    artists = new[] { new { name = recording.Artist, alias = Array.Empty<string>() } },
                    album = new { name = recording.Album }
                })
                .ToList();
            return Results.Json(new { result = new { songs, songCount = songs.Count }, code = 200 });
        });

        app.MapGet("/music.163.com/api/song/lyric", (long? id) =>
        {
            var recording = catalog.Recordings.FirstOrDefault(item => item.Id == id);
            return recording is null
                ? Results.Json(new { nolyric = true, code = 200 })
                : Results.Json(new { lrc = new { version = 1, lyric = recording.Lyrics }, code = 200 });
        });
    }

    private static void MapFingerprintLookup(WebApplication app, OnlineCatalog catalog)
    {
        app.MapGet("/api.acoustid.org/v2/lookup", async (string? client, string? meta, string? duration, string? fingerprint) =>
        {
            // Any non-empty client value is accepted here, unlike AcoustID, which rejects an
            // application key it does not know.
            if (string.IsNullOrWhiteSpace(client))
            {
                return AcoustIdError(2, "missing required parameter \"client\"");
            }

            if (string.IsNullOrWhiteSpace(fingerprint))
            {
                return AcoustIdError(2, "missing required parameter \"fingerprint\"");
            }

            if (!int.TryParse(duration, out var seconds) || seconds <= 0)
            {
                return AcoustIdError(8, "invalid duration");
            }

            var items = ChromaprintFingerprint.Decompress(fingerprint);
            if (items is null || items.Length == 0)
            {
                return AcoustIdError(3, "invalid fingerprint");
            }

            // meta=recordings+releases arrives as "recordings releases".
            var metaParts = (meta ?? string.Empty).Split([' ', '+'], StringSplitOptions.RemoveEmptyEntries);
            var results = (await catalog.GetFingerprintsAsync())
                .Where(entry => Math.Abs(entry.DurationSeconds - seconds) <= MaximumDurationDifferenceSeconds)
                .Select(entry => (entry.Recording, Score: ChromaprintFingerprint.Similarity(items, entry.Fingerprint)))
                .Where(match => match.Score >= MinimumFingerprintScore)
                .OrderByDescending(match => match.Score)
                .Select(match => AcoustIdResult(match.Recording, match.Score, metaParts))
                .ToList();
            return Results.Json(new { status = "ok", results });
        });
    }

    /// <summary>
    /// Field filters (artist:"A" track:"T" album:"R" for Deezer, recording:"T" AND artist:"A" AND
    /// release:"R" for MusicBrainz) must each match their field; a query without filters is matched
    /// word by word against artist, title and album.
    /// </summary>
    private static bool MatchesFields(string? query, CatalogRecording recording, string titleField)
    {
        var fields = OnlineCatalog.ParseFieldQuery(query);
        if (fields.Count == 0)
        {
            return OnlineCatalog.MatchesAllWords(query, recording.Artist, recording.Title, recording.Album);
        }

        return fields.All(field => field.Key switch
        {
            "artist" => OnlineCatalog.MatchesAllWords(field.Value, recording.Artist),
            "album" or "release" => OnlineCatalog.MatchesAllWords(field.Value, recording.Album),
            _ when field.Key == titleField => OnlineCatalog.MatchesAllWords(field.Value, recording.Title),
            _ => false
        });
    }

    private static IResult CoverImage(OnlineCatalog catalog, CatalogRecording? recording)
    {
        return recording is null
            ? Results.NotFound()
            : Results.File(catalog.CoverPath(recording), "image/jpeg");
    }

    private static string ItunesArtworkUrl(CatalogRecording recording)
        => $"https://is1-ssl.mzstatic.com/image/thumb/Music/{recording.ReleaseId}/100x100bb.jpg";

    private static string DeezerCoverUrl(CatalogRecording recording, int size)
        => $"https://e-cdns-images.dzcdn.net/images/cover/{recording.ReleaseId.Replace("-", string.Empty)}/{size}x{size}-000000-80-0-0.jpg";

    private static object[] MusicBrainzArtistCredit(CatalogRecording recording)
        => [new { name = recording.Artist, artist = new { name = recording.Artist } }];

    private static Dictionary<string, object?> MusicBrainzRelease(CatalogRecording recording) => new()
    {
        ["id"] = recording.ReleaseId,
        ["score"] = 100,
        ["title"] = recording.Album,
        ["date"] = recording.ReleaseDate,
        ["artist-credit"] = MusicBrainzArtistCredit(recording),
        ["release-group"] = new { id = recording.ReleaseGroupId }
    };

    /// <summary>
    /// instrumental is always false and syncedLyrics always null in this stub. LRCLIB returns
    /// time-stamped lyrics for tracks that have them.
    /// </summary>
    private static object LrclibTrack(CatalogRecording recording) => new
    {
        id = recording.Id,
        name = recording.Title,
        trackName = recording.Title,
        artistName = recording.Artist,
        albumName = recording.Album,
        instrumental = false,
        plainLyrics = recording.Lyrics,
        syncedLyrics = (string?)null
    };

    /// <summary>
    /// Genius page names: artist and title words joined by hyphens, capitalised once, e.g.
    /// "The-tidewater-band-harbour-lights-lyrics".
    /// </summary>
    private static string GeniusSlug(CatalogRecording recording)
    {
        var slug = Regex.Replace($"{recording.Artist} {recording.Title} lyrics".ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
        return char.ToUpperInvariant(slug[0]) + slug[1..];
    }

    private static Dictionary<string, object?> AcoustIdResult(CatalogRecording recording, double score, string[] meta)
    {
        var result = new Dictionary<string, object?>
        {
            ["id"] = recording.AcoustId,
            ["score"] = Math.Round(score, 4)
        };
        if (meta.Contains("recordings"))
        {
            var entry = new Dictionary<string, object?>
            {
                ["id"] = recording.RecordingId,
                ["title"] = recording.Title,
                ["artists"] = new[] { new { name = recording.Artist } }
            };
            if (meta.Contains("releases"))
            {
                entry["releases"] = new[] { new { id = recording.ReleaseId, title = recording.Album } };
            }

            result["recordings"] = new[] { entry };
        }

        return result;
    }

    private static IResult AcoustIdError(int code, string message)
        => Results.Json(new { status = "error", error = new { code, message } }, statusCode: StatusCodes.Status400BadRequest);
}
