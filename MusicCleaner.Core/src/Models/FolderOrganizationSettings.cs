namespace MusicCleaner.Core.Models;

public sealed class FolderOrganizationSettings
{
    /// <summary>
    /// One shared instance; its properties are init-only, so it cannot be changed after creation.
    /// </summary>
    public static FolderOrganizationSettings Default { get; } = new();

    /// <summary>
    /// Placeholders in braces; the default nests album folders under artist folders with a Windows
    /// separator.
    /// </summary>
    public string Template { get; init; } = "{artist}\\{album}";

    /// <summary>
    /// When set, organized folders are created under this path.
    /// </summary>
    public string? TargetRootFolderPath { get; init; }

    /// <summary>
    /// When true, empty source directories that remain after organizing are removed.
    /// </summary>
    public bool DeleteEmptySourceFoldersAfterOrganizing { get; init; }
}
