namespace MusicCleaner.Infrastructure.Backups;

/// <summary>
/// One backed-up file of a session: where it was, where its copy sits, and where the repair moved
/// it, so a restore can put the original back and remove the moved copy.
/// </summary>
internal sealed class BackupManifestEntry
{
    public string OriginalFilePath { get; init; } = string.Empty;

    public string BackupFilePath { get; init; } = string.Empty;

    public string FileName { get; init; } = string.Empty;

    /// <summary>
    /// Set after the backup is taken, once a rename or move has reported the file's new path.
    /// </summary>
    public string? NewFilePath { get; set; }
}
