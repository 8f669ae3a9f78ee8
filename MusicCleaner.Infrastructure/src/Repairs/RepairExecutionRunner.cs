using MusicCleaner.Core.Models;
using MusicCleaner.Infrastructure.Backups;
using MusicCleaner.Localization;

namespace MusicCleaner.Infrastructure.Repairs;

/// <summary>
/// Runs one repair action over its targets: each file is copied into the run's backup session
/// just before its step, steps run in parallel up to the given degree, and every item ends as one
/// result and one final progress report. A failing file becomes a Failed item and the others go
/// on; only the caller's cancellation stops the run.
/// </summary>
internal sealed class RepairExecutionRunner
{
    private readonly BackupStore _backupStore;

    public RepairExecutionRunner(BackupStore backupStore)
    {
        _backupStore = backupStore;
    }

    public async Task<RepairExecutionResult> RunAsync(
        IReadOnlyList<MusicFileRecord> targets,
        RepairActionType actionType,
        Func<MusicFileRecord, RepairItemProgressReporter, CancellationToken, Task<RepairExecutionStepResult>> step,
        IProgress<RepairProgressInfo>? progress,
        CancellationToken cancellationToken,
        TimeSpan? throttleDelay = null,
        int parallelism = 1)
    {
        var result = new RepairExecutionResult
        {
            ActionType = actionType,
            Title = RepairExecutionCatalog.GetExecutionTitle(actionType)
        };

        if (targets.Count == 0)
        {
            return result;
        }

        // The same id form as quick repair, so all sessions sort by their UTC start.
        var sessionId = $"{DateTimeOffset.UtcNow:yyyyMMddHHmmss}-{actionType}-{Guid.NewGuid():N}";
        var sessionDirectory = _backupStore.CreateSessionDirectory(sessionId);
        var manifest = new BackupManifest
        {
            SessionId = sessionId,
            ActionType = actionType.ToString(),
            CreatedAtUtc = DateTimeOffset.UtcNow
        };

        var gate = new object();
        var processedCount = 0;
        var nextStartUtc = DateTimeOffset.MinValue;
        // Stored by input index, so the items keep the input order whichever worker ends first.
        var itemResults = new RepairExecutionItemResult[targets.Count];

        try
        {
            await Parallel.ForEachAsync(
                targets.Select((record, index) => (record, index)),
                new ParallelOptions
                {
                    CancellationToken = cancellationToken,
                    MaxDegreeOfParallelism = Math.Max(1, parallelism)
                },
                async (item, token) =>
                {
                    if (throttleDelay is { } delay)
                    {
                        // Each start reserves the next slot, so starts are at least one delay apart
                        // however many workers run.
                        TimeSpan wait;
                        lock (gate)
                        {
                            var now = DateTimeOffset.UtcNow;
                            var start = nextStartUtc > now ? nextStartUtc : now;
                            nextStartUtc = start + delay;
                            wait = start - now;
                        }

                        if (wait > TimeSpan.Zero)
                        {
                            await Task.Delay(wait, token);
                        }
                    }

                    var record = item.record;
                    void ReportStarted(string? stageDetail)
                    {
                        var processed = Volatile.Read(ref processedCount);
                        progress?.Report(new RepairProgressInfo
                        {
                            ActionType = actionType,
                            FilePath = record.FilePath,
                            FileName = record.FileName,
                            Status = RepairExecutionStatus.Skipped,
                            Message = string.Empty,
                            StageDetail = stageDetail,
                            ProcessedCount = processed,
                            TotalCount = Math.Max(targets.Count, processed),
                            IsFinal = false
                        });
                    }

                    ReportStarted(null);
                    RepairExecutionItemResult itemResult;
                    try
                    {
                        BackupManifestEntry backupEntry;
                        // The backup number and the Add happen under one lock, so two workers never
                        // take the same number.
                        lock (gate)
                        {
                            backupEntry = BackupRecord(record, sessionDirectory, manifest);
                        }

                        var stepResult = await step(record, new RepairItemProgressReporter(ReportStarted), token);
                        // A moved file keeps its new path on the entry, so restore can remove it.
                        backupEntry.NewFilePath = stepResult.NewFilePath;
                        itemResult = new RepairExecutionItemResult
                        {
                            FilePath = stepResult.NewFilePath ?? record.FilePath,
                            TargetFilePath = stepResult.NewFilePath,
                            OriginalFilePath = record.FilePath,
                            FileName = Path.GetFileName(stepResult.NewFilePath ?? record.FilePath),
                            Status = stepResult.Changed ? RepairExecutionStatus.Succeeded : RepairExecutionStatus.Skipped,
                            Message = stepResult.Message,
                            DetailMessage = stepResult.DetailMessage,
                            OnlineMatchSuggestion = stepResult.OnlineMatchSuggestion
                        };
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
                    {
                        // A move failure brings its own reason and target; anything else gets the
                        // generic reason with the exception text as detail.
                        var moveFailure = ex as RepairMoveFailureException;
                        itemResult = new RepairExecutionItemResult
                        {
                            FilePath = record.FilePath,
                            TargetFilePath = moveFailure?.TargetPath,
                            OriginalFilePath = record.FilePath,
                            FileName = record.FileName,
                            Status = RepairExecutionStatus.Failed,
                            Message = moveFailure?.FriendlyReason ?? LanguageCatalog.Get("repair.error.action_failed"),
                            DetailMessage = moveFailure?.SystemDetail ?? ex.Message
                        };
                    }

                    itemResults[item.index] = itemResult;
                    var processedNow = Interlocked.Increment(ref processedCount);
                    progress?.Report(new RepairProgressInfo
                    {
                        ActionType = actionType,
                        FilePath = itemResult.FilePath,
                        FileName = itemResult.FileName,
                        Status = itemResult.Status,
                        Message = itemResult.Message,
                        ProcessedCount = processedNow,
                        TotalCount = Math.Max(targets.Count, processedNow),
                        IsFinal = true
                    });
                });
        }
        catch (OperationCanceledException) when (manifest.Files.Count > 0)
        {
            // Files already backed up keep a restore point even when the run is cancelled.
            await _backupStore.SaveManifestAsync(sessionDirectory, manifest, CancellationToken.None);
            throw;
        }

        result.Items.AddRange(itemResults);

        // Without any backed-up file no restore point is written and BackupSessionId stays null.
        if (manifest.Files.Count > 0)
        {
            await _backupStore.SaveManifestAsync(sessionDirectory, manifest, cancellationToken);
            result.BackupSessionId = sessionId;
        }

        return result;
    }

    /// <summary>
    /// The zero-padded index keeps same-named files from different folders apart.
    /// </summary>
    private static BackupManifestEntry BackupRecord(MusicFileRecord record, string sessionDirectory, BackupManifest manifest)
    {
        var backupPath = Path.Combine(sessionDirectory, "files", $"{manifest.Files.Count:D4}_{record.FileName}");
        File.Copy(record.FilePath, backupPath, overwrite: true);
        var entry = new BackupManifestEntry
        {
            OriginalFilePath = record.FilePath,
            BackupFilePath = backupPath,
            FileName = record.FileName
        };
        manifest.Files.Add(entry);
        return entry;
    }
}
