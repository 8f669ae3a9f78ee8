/*
 * Holds one problem category's key, display title, description and affected file count.
 */
namespace MusicCleaner.Core.Scanning;

public sealed class ProblemCategorySummary
{
    public required string Key { get; init; }
    public required string Title { get; init; }
    public required string Description { get; init; }
    public int AffectedFileCount { get; init; }
}
