/*
 * Options for a library scan: which costly details to read, which issue checks to run, and the
 * file-name template and folder settings to apply. Every flag defaults to true.
 */
using MusicCleaner.Core.Parsing;

namespace MusicCleaner.Core.Models;

public sealed class MusicLibraryScanOptions
{
    public static MusicLibraryScanOptions Default { get; } = new();

    /// <summary>
    /// Same as Default except that cover dimensions and ReplayGain data are skipped; every check
    /// stays on.
    /// </summary>
    public static MusicLibraryScanOptions Lightweight { get; } = new()
    {
        IncludeCoverDimensions = false,
        IncludeReplayGainData = false
    };

    public bool IncludeCoverDimensions { get; init; } = true;

    public bool IncludeReplayGainData { get; init; } = true;
    public bool CheckSongInfo { get; init; } = true;
    public bool CheckLyrics { get; init; } = true;
    public bool CheckDuplicateSongs { get; init; } = true;
    public bool CheckCoverArt { get; init; } = true;
    public bool CheckFileName { get; init; } = true;
    public bool CheckFolderStructure { get; init; } = true;
    public bool CheckVolume { get; init; } = true;
    public string FileNameTemplate { get; init; } = FileNameHeuristics.DefaultFileNameTemplate;
    public FolderOrganizationSettings FolderOrganizationSettings { get; init; } = FolderOrganizationSettings.Default;
}
