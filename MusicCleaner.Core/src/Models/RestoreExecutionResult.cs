/*
 * Per-file restore outcomes with an optional backup session id; the restored and failed counts are
 * recomputed from item statuses.
 */
namespace MusicCleaner.Core.Models;

public sealed class RestoreExecutionResult
{
    public List<RepairExecutionItemResult> Items { get; } = [];

    public string? BackupSessionId { get; set; }

    public int RestoredCount => Items.Count(item => item.Status == RepairExecutionStatus.Succeeded);

    public int FailedCount => Items.Count(item => item.Status == RepairExecutionStatus.Failed);
}
