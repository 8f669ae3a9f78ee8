namespace MusicCleaner.Infrastructure.Backups;

/// <summary>
/// The record of one backup session, saved beside its copied files; restore reads it back.
/// </summary>
internal sealed class BackupManifest
{
    public string SessionId { get; init; } = string.Empty;

    /// <summary>
    /// The repair action name, or "QuickRepair" for a run of several actions.
    /// </summary>
    public string ActionType { get; init; } = string.Empty;

    public DateTimeOffset CreatedAtUtc { get; init; }

    public List<BackupManifestEntry> Files { get; init; } = [];
}
