namespace MusicCleaner.Core.Models;

/// <summary>
/// Proposed changes shown before a repair runs; nothing is changed on disk.
/// </summary>
public sealed class RepairPreviewResult
{
    public required RepairActionType ActionType { get; init; }

    public required string Title { get; init; }

    public List<RepairPreviewItem> Items { get; } = [];

    /// <summary>
    /// The file changes the preview stands for, so it can be turned into a runnable action. Empty
    /// (action None) when the builder made no plan.
    /// </summary>
    public RepairExecutionPlan Plan { get; init; } = new();
}

public sealed class RepairPreviewItem
{
    public required string FilePath { get; init; }

    public required string FileName { get; init; }

    public required string Description { get; init; }

    /// <summary>
    /// CurrentValue and SuggestedValue default to empty rather than null.
    /// </summary>
    public string CurrentValue { get; init; } = "";

    public string SuggestedValue { get; init; } = "";

    /// <summary>
    /// True when applying the suggestion would replace an existing value.
    /// </summary>
    public bool WillOverwrite { get; init; }

    public string IssueType { get; init; } = "";

    public string Source { get; init; } = "";
}
