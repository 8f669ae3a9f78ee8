using MusicCleaner.Core.Models;
using MusicCleaner.Core.Parsing;
using MusicCleaner.Core.Scanning;
using MusicCleaner.Localization;

namespace MusicCleaner.Core.Services;

/// <summary>
/// Turns one CUE album into the list of track files a split would write, without touching any
/// file. The preview window rebuilds the plan whenever the album or folder changes, and the split
/// runs the plan exactly as built, so every reason not to split is carried as a warning.
/// </summary>
public sealed class CueSplitPlanBuilder
{
    /// <summary>
    /// Track files keep the source format when the library can hold it; any other source (WAV, APE
    /// and the like, the usual CUE album images) becomes lossless FLAC.
    /// </summary>
    private const string LosslessOutputExtension = ".flac";

    /// <summary>
    /// With no folder given, the tracks go into a folder named after the cue sheet, next to it:
    /// "D:\Music\Live.cue" splits into "D:\Music\Live".
    /// </summary>
    public CueSplitPlan Build(CueAlbumCandidate candidate, string? outputDirectory = null)
    {
        outputDirectory ??= Path.Combine(
            Path.GetDirectoryName(candidate.CuePath) ?? string.Empty,
            Path.GetFileNameWithoutExtension(candidate.CuePath));
        var plan = new CueSplitPlan
        {
            CuePath = candidate.CuePath,
            SourceAudioPath = candidate.AudioPath ?? string.Empty,
            OutputDirectory = outputDirectory,
            AlbumTitle = candidate.AlbumTitle,
            AlbumArtist = candidate.AlbumArtist
        };

        if (candidate.Status is not (CueCandidateStatus.Ready or CueCandidateStatus.MissingAudioFile))
        {
            AddWarning(plan, CueSplitWarningKind.UnsupportedCueLayout, null, LanguageCatalog.Get("cue.plan.warning.unsupported_layout"));
        }
        else if (candidate.Status == CueCandidateStatus.MissingAudioFile || !File.Exists(plan.SourceAudioPath))
        {
            AddWarning(plan, CueSplitWarningKind.MissingAudioFile, null, LanguageCatalog.Get("cue.plan.warning.missing_audio"));
        }

        var outputDirectoryIsValid = IsValidOutputDirectory(outputDirectory);
        if (!outputDirectoryIsValid)
        {
            AddWarning(plan, CueSplitWarningKind.InvalidOutputPath, null, LanguageCatalog.Get("cue.plan.warning.invalid_output"));
        }

        var extension = SupportedAudioFileCatalog.IsSupported(plan.SourceAudioPath)
            ? Path.GetExtension(plan.SourceAudioPath).ToLowerInvariant()
            : LosslessOutputExtension;
        for (var index = 0; index < candidate.Tracks.Count; index++)
        {
            var track = candidate.Tracks[index];
            var title = track.Title.Trim();
            if (title.Length == 0)
            {
                title = LanguageCatalog.Format("cue.plan.track.untitled", track.Number);
                AddWarning(plan, CueSplitWarningKind.MissingTrackTitle, track.Number, LanguageCatalog.Format("cue.plan.warning.missing_title", track.Number));
            }

            // A track ends where the next one starts; the last one runs to the end of the audio,
            // whose length the cue sheet does not state.
            TimeSpan? endTime = index + 1 < candidate.Tracks.Count ? candidate.Tracks[index + 1].StartTime : null;
            if (endTime is null)
            {
                AddWarning(plan, CueSplitWarningKind.UnknownDuration, track.Number, LanguageCatalog.Format("cue.plan.warning.unknown_duration", track.Number));
            }

            // "01 - Intro.flac"; a title of nothing but invalid characters leaves "01.flac".
            var cleanTitle = FileNameHeuristics.CleanForPath(title);
            var outputFileName = $"{track.Number:00}{(cleanTitle is null ? string.Empty : " - " + cleanTitle)}{extension}";
            var outputPath = Path.Combine(outputDirectory, outputFileName);
            if (outputDirectoryIsValid && File.Exists(outputPath))
            {
                AddWarning(plan, CueSplitWarningKind.ExistingTargetFile, track.Number, LanguageCatalog.Format("cue.plan.warning.existing_target", outputFileName));
            }

            plan.Tracks.Add(new CueSplitTrackPlan
            {
                Number = track.Number,
                Title = title,
                Artist = string.IsNullOrWhiteSpace(track.Artist) ? candidate.AlbumArtist : track.Artist,
                StartTime = track.StartTime,
                EndTime = endTime,
                OutputFileName = outputFileName,
                OutputPath = outputPath
            });
        }

        return plan;
    }

    /// <summary>
    /// The folder must be a full path (a relative one would land wherever the program happens to
    /// run) and must not be an existing file; it need not exist yet.
    /// </summary>
    private static bool IsValidOutputDirectory(string outputDirectory)
    {
        return !string.IsNullOrWhiteSpace(outputDirectory)
            && outputDirectory.IndexOfAny(Path.GetInvalidPathChars()) < 0
            && Path.IsPathFullyQualified(outputDirectory)
            && !File.Exists(outputDirectory);
    }

    private static void AddWarning(CueSplitPlan plan, CueSplitWarningKind kind, int? trackNumber, string message)
    {
        plan.Warnings.Add(new CueSplitWarning { Kind = kind, TrackNumber = trackNumber, Message = message });
    }
}
