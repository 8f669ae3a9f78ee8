/*
 * Import check switches, each on by default, so a new instance enables all seven checks.
 */
namespace MusicCleaner;

internal sealed class ImportCheckSettings
{
    public bool CheckSongInfo { get; set; } = true;

    public bool CheckLyrics { get; set; } = true;

    public bool CheckDuplicateSongs { get; set; } = true;

    public bool CheckCoverArt { get; set; } = true;

    public bool CheckFileName { get; set; } = true;

    public bool CheckFolderStructure { get; set; } = true;

    public bool CheckVolume { get; set; } = true;
}
