/*
 * Enumerates the status values a cue candidate can carry, from Ready through ParseError.
 */
namespace MusicCleaner.Core.Models;

public enum CueCandidateStatus
{
    Ready,
    MissingAudioFile,
    UnsupportedMultipleAudioFiles,
    NoTracks,
    ParseError
}
