namespace MusicCleaner.Core.Models;

/// <summary>
/// How one planned file change affects the file on disk.
/// </summary>
public enum RepairChangeKind
{
    Unchanged,
    Modified,
    Moved
}

/// <summary>
/// One file touched by a repair. SourcePath is where the file is now and TargetPath where it ends
/// up; both are the same path when only tags change.
/// </summary>
public sealed record RepairFileChange(
    string FileName,
    string SourcePath,
    string TargetPath,
    string? OriginalFilePath)
{
    /// <summary>
    /// The file the change applies to; the same value as <see cref="SourcePath"/>.
    /// </summary>
    public string FilePath => SourcePath;

    public RepairChangeKind Kind { get; init; } = RepairChangeKind.Modified;

    public RepairOnlineMatchSuggestion? OnlineMatchSuggestion { get; init; }
}

/// <summary>
/// A repair that can be run: one action type over a set of file changes, with the text shown for
/// it.
/// </summary>
public sealed record RepairAction(
    RepairActionType ActionType,
    string Status,
    string Summary,
    string Details,
    IReadOnlyList<RepairFileChange> Changes);

/// <summary>
/// The changes a preview plans for one action type; <see cref="RepairActionType.None"/> means
/// nothing to run.
/// </summary>
public sealed class RepairExecutionPlan
{
    public RepairActionType ActionType { get; init; } = RepairActionType.None;

    public string Summary { get; init; } = "";

    public string Details { get; init; } = "";

    public IReadOnlyList<RepairFileChange> Changes { get; init; } = [];
}
