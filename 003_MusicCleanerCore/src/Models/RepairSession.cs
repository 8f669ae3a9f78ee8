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
    OrganizeLibrary
}

public enum RepairExecutionStatus
{
    Succeeded,
    Skipped,
    Failed
}
