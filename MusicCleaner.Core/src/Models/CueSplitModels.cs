/*
 * Describes a planned split of one CUE sheet's source audio into per-track output files: album
 * metadata, each track's timing and output path, and the warnings gathered alongside.
 */
namespace MusicCleaner.Core.Models;

public sealed class CueSplitPlan
{
    public required string CuePath { get; init; }

    public required string SourceAudioPath { get; init; }

    public required string OutputDirectory { get; init; }

    public string AlbumTitle { get; init; } = string.Empty;

    public string AlbumArtist { get; init; } = string.Empty;

    public List<CueSplitTrackPlan> Tracks { get; } = [];

    public List<CueSplitWarning> Warnings { get; } = [];

    /// <summary>
    /// Executable only with at least one track and no missing-audio, unsupported-layout or
    /// invalid-output-path warning; any other warning kind still allows it.
    /// </summary>
    public bool CanExecute =>
        Tracks.Count > 0 &&
        Warnings.All(warning => warning.Kind is not (CueSplitWarningKind.MissingAudioFile
            or CueSplitWarningKind.UnsupportedCueLayout
            or CueSplitWarningKind.InvalidOutputPath));
}

public sealed class CueSplitTrackPlan
{
    public required int Number { get; init; }

    public required string Title { get; init; }

    public required string Artist { get; init; }

    public TimeSpan StartTime { get; init; }

    public TimeSpan? EndTime { get; init; }

    /// <summary>
    /// Null while EndTime is unset; e.g. start 3:10 and end 7:45 give 4:35.
    /// </summary>
    public TimeSpan? Duration => EndTime.HasValue ? EndTime.Value - StartTime : null;

    public required string OutputFileName { get; init; }

    public required string OutputPath { get; init; }
}

public sealed class CueSplitWarning
{
    public required CueSplitWarningKind Kind { get; init; }

    public int? TrackNumber { get; init; }

    public required string Message { get; init; }
}
