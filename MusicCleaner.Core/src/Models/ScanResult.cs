/*
 * Output of scanning one source path: file records, per-category issue summaries, CUE album
 * candidates and a settable total.
 */
namespace MusicCleaner.Core.Models;

public sealed class ScanResult
{
    public required string SourcePath { get; init; }

    public int TotalFiles { get; set; }

    public List<MusicFileRecord> Files { get; } = [];

    public List<IssueCategorySummary> Summaries { get; } = [];

    public List<CueAlbumCandidate> CueAlbums { get; } = [];
}
