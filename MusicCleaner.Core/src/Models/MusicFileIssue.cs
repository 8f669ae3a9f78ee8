/*
 * One problem recorded on a file, tagged with its category.
 */
namespace MusicCleaner.Core.Models;

public sealed class MusicFileIssue
{
    public required IssueCategory Category { get; init; }

    public required string Message { get; init; }
}
