using MusicCleaner.Core.Models;

namespace MusicCleaner;

/// <summary>
/// What can be reopened of the last library at startup: the saved source, how many files the
/// session listed, and the remembered scan records still valid for them (possibly fewer).
/// </summary>
internal sealed record LastLibraryRestoreSnapshot(
    string? SourcePath,
    int SessionFileCount,
    IReadOnlyList<MusicFileRecord> Records)
{
    public static LastLibraryRestoreSnapshot Empty { get; } = new(null, 0, []);
}
