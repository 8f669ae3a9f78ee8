/*
 * Enumerates the library issue categories, from missing song info to volume not unified.
 */
namespace MusicCleaner.Core.Models;

public enum IssueCategory
{
    MissingSongInfo,
    LowConfidenceSongInfo,
    MissingLyrics,
    MissingCoverArt,
    LowQualityCoverArt,
    FilenameIssues,
    DirectoryIssues,
    VolumeNotUnified
}
