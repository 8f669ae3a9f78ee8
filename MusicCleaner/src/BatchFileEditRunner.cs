/*
 * Applies a caller-supplied edit to each music file record, optionally on several worker threads,
 * and gathers the success count, the updated paths and formatted failure messages. Workers claim
 * record indexes from a shared counter, write the file name they are working on into their own
 * slot for progress snapshots, and report progress before and after each record. When the edit
 * returns false, the record counts as processed but neither updated nor failed.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using MusicCleaner.Core.Models;

namespace MusicCleaner;

internal static class BatchFileEditRunner
{
    /// <summary>
    /// Blocking wrapper with no progress and one worker, so RunAsync runs inline on the calling
    /// thread without awaiting and its task is already finished.
    /// </summary>
    public static BatchFileEditResult Run(
        IReadOnlyList<MusicFileRecord> records,
        Func<MusicFileRecord, int, bool> applyEdit,
        Func<MusicFileRecord, Exception, string> formatFailure)
        => RunAsync(records, applyEdit, formatFailure).GetAwaiter().GetResult();

    public static async Task<BatchFileEditResult> RunAsync(
        IReadOnlyList<MusicFileRecord> records,
        Func<MusicFileRecord, int, bool> applyEdit,
        Func<MusicFileRecord, Exception, string> formatFailure,
        IProgress<BatchFileEditProgress>? progress = null,
        int maxDegreeOfParallelism = 1,
        CancellationToken cancellationToken = default)
    {
        if (records.Count == 0)
        {
            return new BatchFileEditResult(0, Array.Empty<string>(), Array.Empty<string>());
        }

        // Clamped between 1 and the smaller of record count and processor count: 8 requested for 3
        // records on 16 cores gives 3, and 0 requested gives 1.
        var workerCount = Math.Clamp(maxDegreeOfParallelism, 1, Math.Min(records.Count, Environment.ProcessorCount));
        var failures = new ConcurrentQueue<string>();
        // Indexed by record position, so UpdatedPaths keeps input order while Failures keep
        // completion order.
        var updatedPaths = new string[records.Count];
        var successCount = 0;
        var processedCount = 0;
        // Starts at -1 so the first Interlocked.Increment hands out index 0.
        var nextIndex = -1;
        var slotItems = new string?[workerCount];
        var slotLock = new object();
        var stopwatch = Stopwatch.StartNew();

        void ReportProgress()
        {
            if (progress is null)
            {
                return;
            }

            string[] activeItems;
            int processed;
            lock (slotLock)
            {
                activeItems = slotItems
                    .Where(item => !string.IsNullOrWhiteSpace(item))
                    .Select(item => item!.Trim())
                    .ToArray();
                processed = processedCount;
            }

            progress.Report(new BatchFileEditProgress(
                processed,
                records.Count,
                stopwatch.Elapsed,
                activeItems,
                Math.Max(0, records.Count - processed)));
        }

        void Worker(int slot)
        {
            while (true)
            {
                // Checked only before claiming a record, so an edit already running finishes
                // before the OperationCanceledException propagates out of RunAsync.
                cancellationToken.ThrowIfCancellationRequested();
                var index = Interlocked.Increment(ref nextIndex);
                if (index >= records.Count)
                {
                    return;
                }

                var record = records[index];
                lock (slotLock)
                {
                    slotItems[slot] = Path.GetFileName(record.FilePath);
                }
                ReportProgress();

                try
                {
                    if (applyEdit(record, index))
                    {
                        Interlocked.Increment(ref successCount);
                        updatedPaths[index] = record.FilePath;
                    }
                }
                catch (Exception ex)
                {
                    // An exception from applyEdit becomes a failure message, and the worker moves
                    // on to the next record.
                    failures.Enqueue(formatFailure(record, ex));
                }
                finally
                {
                    // Runs after success, false and failure alike, so processed reaches
                    // records.Count once every record is done.
                    Interlocked.Increment(ref processedCount);
                    lock (slotLock)
                    {
                        slotItems[slot] = null;
                    }
                    ReportProgress();
                }
            }
        }

        if (workerCount == 1)
        {
            Worker(0);
        }
        else
        {
            await Task.WhenAll(
                Enumerable.Range(0, workerCount)
                    .Select(slot => Task.Run(() => Worker(slot), cancellationToken)));
        }

        return new BatchFileEditResult(
            successCount,
            updatedPaths.Where(path => !string.IsNullOrWhiteSpace(path)).Cast<string>().ToArray(),
            failures.ToArray());
    }
}

internal sealed record BatchFileEditResult(
    int SuccessCount,
    IReadOnlyList<string> UpdatedPaths,
    IReadOnlyList<string> Failures);
