using MusicCleaner.Core.Models;

namespace MusicCleaner.Infrastructure.Repairs;

/// <summary>
/// One progress report of a repair run. A start report has IsFinal=false and may carry the current
/// StageDetail; a final report carries the item's Status and Message.
/// </summary>
public sealed class RepairProgressInfo
{
    public RepairActionType ActionType { get; init; }

    public string FilePath { get; init; } = string.Empty;

    public string FileName { get; init; } = string.Empty;

    public RepairExecutionStatus Status { get; init; }

    public string Message { get; init; } = string.Empty;

    public string? StageDetail { get; init; }

    public int ProcessedCount { get; init; }

    public int TotalCount { get; init; }

    public bool IsFinal { get; init; }
}
