/*
 * Plain data shapes for a library database that is stored and reloaded: a schema version plus one
 * record per audio file. Each record keeps the facts used to recognise the file again (path, size,
 * modification time, content hash), the last scan result together with the signature of the
 * options it ran with, a confirmed online match, ignored issue keys and a list of repair outcomes.
 * The types hold no logic; every member is a settable property with a default.
 */
using MusicCleaner.Core.Models;

namespace MusicCleaner.Infrastructure.Library;

public sealed class LocalLibraryDatabase
{
    /// <summary>
    /// New databases start at schema version 1.
    /// </summary>
    public int SchemaVersion { get; set; } = 1;

    public List<LocalLibraryRecord> Records { get; set; } = new();
}

public sealed class LocalLibraryRecord
{
    public string FilePath { get; set; } = string.Empty;

    public long FileSizeBytes { get; set; }

    public DateTimeOffset? LastModifiedUtc { get; set; }

    public string? ContentHashSha256 { get; set; }

    public DateTimeOffset? LastScannedAtUtc { get; set; }

    public string? LastScanOptionSignature { get; set; }

    public MusicFileRecord? LastScanRecord { get; set; }

    public LocalLibraryOnlineMatch? ConfirmedOnlineMatch { get; set; }

    public string? MusicBrainzRecordingId { get; set; }

    public string? MusicBrainzReleaseId { get; set; }

    /// <summary>
    /// Keys compare ordinally and without regard to case, so adding "Tag" after "tag" leaves a
    /// single entry.
    /// </summary>
    public HashSet<string> IgnoredIssueKeys { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public List<LocalLibraryRepairHistory> RepairHistory { get; set; } = new();
}

public sealed class LocalLibraryOnlineMatch
{
    public DateTimeOffset ConfirmedAtUtc { get; set; }

    public string? Title { get; set; }

    public string? Artist { get; set; }

    public string? Album { get; set; }

    public string? MusicBrainzRecordingId { get; set; }

    public string? MusicBrainzReleaseId { get; set; }
}

public sealed class LocalLibraryRepairHistory
{
    public DateTimeOffset CompletedAtUtc { get; set; }

    public RepairActionType ActionType { get; set; }

    public RepairExecutionStatus Status { get; set; }

    public string? OriginalFilePath { get; set; }

    public string? FinalFilePath { get; set; }

    public string? Message { get; set; }

    public string? DetailMessage { get; set; }
}
