using MusicCleaner.Core.Models;

namespace MusicCleaner;

/// <summary>
/// Turns the user's import checks and templates into scan options, and copies the settings objects
/// so a dialog can edit its own copy.
/// </summary>
internal static class ScanWorkflowSettingsFactory
{
    /// <summary>
    /// The options depend only on the settings, never on the scan mode or the number of picked
    /// files: the library store keys remembered scans on these options, so a folder import, a
    /// refresh and a restored library must build the same options to reuse each other's results.
    /// Cover sizes and ReplayGain are read only when the check that needs them is on.
    /// </summary>
    public static MusicLibraryScanOptions BuildScanOptions(
        string scanProgressMode,
        int selectedFileCount,
        ImportCheckSettings importChecks,
        FolderOrganizationSettings folderOrganizationSettings,
        string fileNameTemplate)
    {
        return new MusicLibraryScanOptions
        {
            IncludeCoverDimensions = importChecks.CheckCoverArt,
            IncludeReplayGainData = importChecks.CheckVolume,
            CheckSongInfo = importChecks.CheckSongInfo,
            CheckLyrics = importChecks.CheckLyrics,
            CheckDuplicateSongs = importChecks.CheckDuplicateSongs,
            CheckCoverArt = importChecks.CheckCoverArt,
            CheckFileName = importChecks.CheckFileName,
            CheckFolderStructure = importChecks.CheckFolderStructure,
            CheckVolume = importChecks.CheckVolume,
            FileNameTemplate = fileNameTemplate,
            FolderOrganizationSettings = folderOrganizationSettings
        };
    }

    public static FolderOrganizationSettings CloneFolderOrganizationSettings(FolderOrganizationSettings settings)
    {
        return new FolderOrganizationSettings
        {
            Template = settings.Template,
            TargetRootFolderPath = settings.TargetRootFolderPath,
            DeleteEmptySourceFoldersAfterOrganizing = settings.DeleteEmptySourceFoldersAfterOrganizing
        };
    }

    public static ImportCheckSettings CloneImportCheckSettings(ImportCheckSettings settings)
    {
        return new ImportCheckSettings
        {
            CheckSongInfo = settings.CheckSongInfo,
            CheckLyrics = settings.CheckLyrics,
            CheckDuplicateSongs = settings.CheckDuplicateSongs,
            CheckCoverArt = settings.CheckCoverArt,
            CheckFileName = settings.CheckFileName,
            CheckFolderStructure = settings.CheckFolderStructure,
            CheckVolume = settings.CheckVolume
        };
    }
}
