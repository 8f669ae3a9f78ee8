/*
 * Enumerates the kinds of warning that cue splitting can report, all without explicit values.
 */
namespace MusicCleaner.Core.Models;

public enum CueSplitWarningKind
{
    MissingAudioFile,
    UnsupportedCueLayout,
    MissingTrackTitle,
    ExistingTargetFile,
    InvalidOutputPath,
    UnknownDuration
}
