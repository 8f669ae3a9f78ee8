namespace MusicCleaner.Core.Models;

/// <summary>
/// Implicit numbering from zero; append new actions to keep existing values.
/// </summary>
public enum RepairActionType
{
    FixId3Info,
    RefreshSongInfo,
    FixLyrics,
    UpgradeCoverArt,
    NormalizeVolume,
    RenameFiles,
    OrganizeLibrary,

    /// <summary>
    /// No action: a plan with nothing to run. Appended last so the saved values above keep their
    /// numbers.
    /// </summary>
    None
}

public enum RepairExecutionStatus
{
    Succeeded,
    Skipped,
    Failed
}
