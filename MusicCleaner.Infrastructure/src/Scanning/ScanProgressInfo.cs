using MusicCleaner.Core.Models;

namespace MusicCleaner.Infrastructure.Scanning;

/// <summary>
/// One progress report of a scan. Phase is "Discover", "Prepare", "Scan" or "Finalize"; a
/// TotalFiles of zero means the count is not known yet. CompletedRecords hands over the records
/// finished since the last report, so the library view can grow while the scan runs.
/// </summary>
public sealed class ScanProgressInfo
{
    public string Phase { get; init; } = string.Empty;

    public string Message { get; init; } = string.Empty;

    public int ProcessedFiles { get; init; }

    public int TotalFiles { get; init; }

    public string? CurrentItem { get; init; }

    public IReadOnlyList<MusicFileRecord>? CompletedRecords { get; init; }
}
