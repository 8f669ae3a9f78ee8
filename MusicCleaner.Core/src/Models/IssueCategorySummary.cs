/*
 * Display title and description for one issue category, with a mutable running Count.
 */
namespace MusicCleaner.Core.Models;

public sealed class IssueCategorySummary
{
    public required IssueCategory Category { get; init; }

    public required string Title { get; init; }

    public required string Description { get; init; }

    public int Count { get; set; }
}
