/*
 * Records the outcomes of running repairs. A per-action result holds item results for one action
 * type, while a quick-repair result gathers entries from several action types, each pairing its
 * action and root original path with an item result. Both derive succeeded, skipped and failed
 * counts from item statuses and can carry a backup session id.
 */
namespace MusicCleaner.Core.Models;

/// <summary>
/// Pairs the saved tag values with the online match's values and source; every field is optional.
/// </summary>
public sealed class RepairOnlineMatchSuggestion
{
    public string? SavedTitle { get; init; }
    public string? SavedArtist { get; init; }
    public string? SavedAlbum { get; init; }
    public string? OnlineTitle { get; init; }
    public string? OnlineArtist { get; init; }
    public string? OnlineAlbum { get; init; }
    public string? Source { get; init; }
}

public sealed class RepairExecutionResult
{
    public required RepairActionType ActionType { get; init; }

    public required string Title { get; init; }

    public List<RepairExecutionItemResult> Items { get; } = [];

    public string? BackupSessionId { get; set; }

    /// <summary>
    /// Each count scans Items again on every read, so it stays in step as items are added.
    /// </summary>
    public int SucceededCount => Items.Count(item => item.Status == RepairExecutionStatus.Succeeded);

    public int SkippedCount => Items.Count(item => item.Status == RepairExecutionStatus.Skipped);

    public int FailedCount => Items.Count(item => item.Status == RepairExecutionStatus.Failed);
}

public sealed class RepairExecutionItemResult
{
    public required string FilePath { get; init; }

    /// <summary>
    /// Final path of the file after the repair, when it differs from <see cref="FilePath"/>.
    /// </summary>
    public string? TargetFilePath { get; init; }

    /// <summary>
    /// Source path recorded when it differs from <see cref="FilePath"/>.
    /// </summary>
    public string? OriginalFilePath { get; init; }

    public required string FileName { get; init; }

    public required RepairExecutionStatus Status { get; init; }

    public required string Message { get; init; }

    public string? DetailMessage { get; init; }

    public RepairOnlineMatchSuggestion? OnlineMatchSuggestion { get; init; }
}

public sealed class QuickRepairExecutionResult
{
    public List<QuickRepairExecutionEntry> Entries { get; } = [];

    public string? BackupSessionId { get; set; }

    /// <summary>
    /// Counts read each entry's Result status, so entries of different action types are totaled
    /// together.
    /// </summary>
    public int SucceededCount => Entries.Count(entry => entry.Result.Status == RepairExecutionStatus.Succeeded);

    public int SkippedCount => Entries.Count(entry => entry.Result.Status == RepairExecutionStatus.Skipped);

    public int FailedCount => Entries.Count(entry => entry.Result.Status == RepairExecutionStatus.Failed);
}

public sealed class QuickRepairExecutionEntry
{
    public required RepairActionType ActionType { get; init; }

    /// <summary>
    /// Original source path of the item before any rename or reorganization.
    /// </summary>
    public required string RootOriginalFilePath { get; init; }

    public required RepairExecutionItemResult Result { get; init; }
}
