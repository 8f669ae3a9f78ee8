using System.Globalization;
using MusicCleaner.Core.Models;
using MusicCleaner.Localization;

namespace MusicCleaner.Core.Parsing;

/// <summary>
/// Reads a cue sheet into a CueAlbumCandidate. Only the commands the candidate holds are read:
/// FILE, TRACK, TITLE, PERFORMER and INDEX 01; everything else (REM, FLAGS, other indexes) is
/// skipped.
/// </summary>
public static class CueSheetParser
{
    /// <summary>
    /// Cue times are minutes, seconds and CD frames, 75 frames to the second.
    /// </summary>
    private const int FramesPerSecond = 75;

    /// <summary>
    /// Never throws: a sheet that cannot be read or understood comes back with status ParseError.
    /// The FILE path is taken relative to the sheet's folder, and AudioPath is set only when that
    /// file exists.
    /// </summary>
    public static CueAlbumCandidate Parse(string cuePath)
    {
        string[] lines;
        try
        {
            lines = File.ReadAllLines(cuePath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Failed(cuePath, ex.Message);
        }

        string? albumTitle = null;
        string? albumArtist = null;
        var audioFiles = new List<string>();
        var tracks = new List<(int Number, string? Title, string? Artist, TimeSpan? Start)>();
        for (var index = 0; index < lines.Length; index++)
        {
            var line = lines[index].Trim();
            var keywordEnd = line.IndexOf(' ');
            if (keywordEnd < 0)
            {
                continue;
            }

            var keyword = line[..keywordEnd].ToUpperInvariant();
            var value = line[(keywordEnd + 1)..].Trim();
            switch (keyword)
            {
                case "FILE":
                    audioFiles.Add(ReadFileName(value));
                    break;
                case "TRACK":
                    var numberText = value.Split(' ', 2)[0];
                    if (!int.TryParse(numberText, NumberStyles.None, CultureInfo.InvariantCulture, out var number))
                    {
                        return Failed(cuePath, LanguageCatalog.Format("cue.discovery.parse.line", index + 1, line));
                    }

                    tracks.Add((number, null, null, null));
                    break;
                case "TITLE" when tracks.Count == 0:
                    albumTitle = Unquote(value);
                    break;
                case "TITLE":
                    tracks[^1] = tracks[^1] with { Title = Unquote(value) };
                    break;
                case "PERFORMER" when tracks.Count == 0:
                    albumArtist = Unquote(value);
                    break;
                case "PERFORMER":
                    tracks[^1] = tracks[^1] with { Artist = Unquote(value) };
                    break;
                case "INDEX" when tracks.Count > 0:
                    var parts = value.Split(' ', 2, StringSplitOptions.TrimEntries);
                    if (parts.Length == 2 && parts[0] == "01")
                    {
                        if (!TryParseTime(parts[1], out var start))
                        {
                            return Failed(cuePath, LanguageCatalog.Format("cue.discovery.parse.line", index + 1, line));
                        }

                        tracks[^1] = tracks[^1] with { Start = start };
                    }

                    break;
            }
        }

        // A track with no INDEX 01 has no start to cut from.
        var trackWithoutStart = tracks.FindIndex(track => track.Start is null);
        if (trackWithoutStart >= 0)
        {
            return Failed(cuePath, LanguageCatalog.Format("cue.discovery.parse.no_start", tracks[trackWithoutStart].Number));
        }

        var distinctFiles = audioFiles.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var audioPath = distinctFiles.Count == 1
            ? Path.Combine(Path.GetDirectoryName(Path.GetFullPath(cuePath)) ?? string.Empty, distinctFiles[0])
            : null;
        var (status, message) = tracks.Count == 0
            ? (CueCandidateStatus.NoTracks, LanguageCatalog.Get("cue.discovery.status.no_tracks"))
            : distinctFiles.Count > 1
                ? (CueCandidateStatus.UnsupportedMultipleAudioFiles, LanguageCatalog.Format("cue.discovery.status.multiple_files", distinctFiles.Count))
                : audioPath is null || !File.Exists(audioPath)
                    ? (CueCandidateStatus.MissingAudioFile, LanguageCatalog.Format("cue.discovery.status.missing_audio", distinctFiles.FirstOrDefault() ?? string.Empty))
                    : (CueCandidateStatus.Ready, (string?)null);

        var candidate = new CueAlbumCandidate
        {
            CuePath = cuePath,
            AudioPath = status == CueCandidateStatus.MissingAudioFile ? null : audioPath,
            AlbumTitle = albumTitle ?? string.Empty,
            AlbumArtist = albumArtist ?? string.Empty,
            Status = status,
            Message = message
        };
        foreach (var track in tracks)
        {
            candidate.Tracks.Add(new CueTrackCandidate
            {
                Number = track.Number,
                Title = track.Title ?? string.Empty,
                // A track without its own PERFORMER is by the album's performer.
                Artist = track.Artist ?? albumArtist ?? string.Empty,
                StartTime = track.Start ?? TimeSpan.Zero
            });
        }

        return candidate;
    }

    private static CueAlbumCandidate Failed(string cuePath, string message)
    {
        return new CueAlbumCandidate
        {
            CuePath = cuePath,
            Status = CueCandidateStatus.ParseError,
            Message = message
        };
    }

    /// <summary>
    /// FILE "name with spaces.flac" WAVE: the name is quoted, or runs up to the file type when
    /// not; the file type itself is not needed.
    /// </summary>
    private static string ReadFileName(string value)
    {
        if (value.StartsWith('"'))
        {
            var closing = value.IndexOf('"', 1);
            return closing > 0 ? value[1..closing] : value[1..];
        }

        var space = value.LastIndexOf(' ');
        return space > 0 ? value[..space] : value;
    }

    private static string Unquote(string value)
    {
        return value.Length >= 2 && value.StartsWith('"') && value.EndsWith('"') ? value[1..^1] : value;
    }

    /// <summary>
    /// "mm:ss:ff", where minutes may pass 59 (a 74-minute disc gives "73:59:74").
    /// </summary>
    private static bool TryParseTime(string value, out TimeSpan time)
    {
        time = TimeSpan.Zero;
        var parts = value.Split(':');
        if (parts.Length != 3
            || !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var minutes)
            || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var seconds)
            || !int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out var frames)
            || seconds >= 60
            || frames >= FramesPerSecond)
        {
            return false;
        }

        time = TimeSpan.FromSeconds(minutes * 60 + seconds) + TimeSpan.FromTicks(frames * TimeSpan.TicksPerSecond / FramesPerSecond);
        return true;
    }
}
