using MusicCleaner.Core.Models;
using MusicCleaner.Core.Services;

namespace MusicCleaner.Tests.Core;

public class MusicLibraryAnalyzerTests
{
    [Fact]
    public void PopulateIssues_FindsEachMissingPartOfABareRecord()
    {
        var record = new MusicFileRecord { FilePath = "/music/Artist/Album/track01.mp3", FileName = "track01.mp3" };

        MusicLibraryAnalyzer.PopulateIssues(record);

        var categories = record.Issues.Select(issue => issue.Category).ToList();
        Assert.Contains(IssueCategory.MissingSongInfo, categories);
        Assert.Contains(IssueCategory.MissingLyrics, categories);
        Assert.Contains(IssueCategory.MissingCoverArt, categories);
        Assert.Contains(IssueCategory.VolumeNotUnified, categories);
        Assert.DoesNotContain(IssueCategory.LowConfidenceSongInfo, categories);
    }
}
