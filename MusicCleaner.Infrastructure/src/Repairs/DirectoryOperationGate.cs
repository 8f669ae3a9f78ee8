/*
 * Serializes file moves per directory across the process: the caller gets one single-slot
 * semaphore for each distinct full directory path and holds all of them until the returned handle
 * is disposed, which releases them in reverse order. Blank paths are ignored; if none remain, a
 * do-nothing handle is returned.
 */
using System.Collections.Concurrent;

namespace MusicCleaner.Infrastructure.Repairs;

internal static class DirectoryOperationGate
{
    /// <summary>
    /// Entries are never removed, so each directory ever locked keeps its semaphore for the life of
    /// the process.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates = new(StringComparer.OrdinalIgnoreCase);

    public static async Task<IDisposable> AcquireAsync(IEnumerable<string?> directoryPaths, CancellationToken cancellationToken)
    {
        var normalizedPaths = directoryPaths
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(path => Path.GetFullPath(path!))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (normalizedPaths.Count == 0)
        {
            return NoopReleaser.Instance;
        }

        var acquired = new List<SemaphoreSlim>(normalizedPaths.Count);
        try
        {
            foreach (var path in normalizedPaths)
            {
                var gate = Gates.GetOrAdd(path, static _ => new SemaphoreSlim(1, 1));
                await gate.WaitAsync(cancellationToken);
                acquired.Add(gate);
            }

            return new Releaser(acquired);
        }
        catch
        {
            // A cancelled or failed wait leaves earlier gates held, so they are released here
            // before rethrowing.
            for (var index = acquired.Count - 1; index >= 0; index--)
            {
                acquired[index].Release();
            }

            throw;
        }
    }

    private sealed class Releaser(IReadOnlyList<SemaphoreSlim> gates) : IDisposable
    {
        public void Dispose()
        {
            for (var index = gates.Count - 1; index >= 0; index--)
            {
                gates[index].Release();
            }
        }
    }

    private sealed class NoopReleaser : IDisposable
    {
        public static NoopReleaser Instance { get; } = new();

        public void Dispose()
        {
        }
    }
}
