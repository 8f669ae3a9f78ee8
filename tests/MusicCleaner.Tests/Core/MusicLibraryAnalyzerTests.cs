/*
 * Checks PopulateIssues, which fills a record's Issues list from its tag, lyrics, cover, gain,
 * file-name and folder fields. It also checks BuildSummaries, which counts issues per category
 * across records. A record with every flag set and an artist/album/"artist - title" path yields no
 * issues. A second PopulateIssues call replaces the list instead of adding to it, and the options
 * object can switch each check off.
 */
using MusicCleaner.Core.Models;
using MusicCleaner.Core.Services;

namespace MusicCleaner.Tests.Core;

public class MusicLibraryAnalyzerTests
{
    /// <summary>
    /// Sets every field the checks read: all three tags marked present, lyrics, a 1000×1000 cover
    /// and ReplayGain data. The file name and folder come from the caller.
    /// </summary>
    private static MusicFileRecord CompleteRecord(string filePath) => new()
    {
        FilePath = filePath,
        FileName = Path.GetFileName(filePath),
        Title = "Hello",
        Artist = "Adele",
        Album = "25",
        HasTitleMetadata = true,
        HasArtistMetadata = true,
        HasAlbumMetadata = true,
        HasLyrics = true,
        HasCoverArt = true,
        CoverWidth = 1000,
        CoverHeight = 1000,
        HasReplayGainData = true
    };

    [Fact]
    public void PopulateIssues_FindsEachMissingPartOfABareRecord()
    {
        // With nothing but a path, every content check fires; low-confidence song info is not
        // raised when there is no song info at all.
        var record = new MusicFileRecord { FilePath = "/music/Artist/Album/track01.mp3", FileName = "track01.mp3" };

        MusicLibraryAnalyzer.PopulateIssues(record);

        var categories = record.Issues.Select(issue => issue.Category).ToList();
        Assert.Contains(IssueCategory.MissingSongInfo, categories);
        Assert.Contains(IssueCategory.MissingLyrics, categories);
        Assert.Contains(IssueCategory.MissingCoverArt, categories);
        Assert.Contains(IssueCategory.VolumeNotUnified, categories);
        Assert.DoesNotContain(IssueCategory.LowConfidenceSongInfo, categories);
    }

    [Fact]
    public void PopulateIssues_LeavesAWellKeptRecordClean_AndDoesNotRepeatIssuesOnASecondRun()
    {
        var record = CompleteRecord("/music/Adele/25/Adele - Hello.mp3");

        MusicLibraryAnalyzer.PopulateIssues(record);
        Assert.Empty(record.Issues);

        record.HasLyrics = false;
        MusicLibraryAnalyzer.PopulateIssues(record);
        MusicLibraryAnalyzer.PopulateIssues(record);
        // Two runs after clearing lyrics still leave exactly one MissingLyrics issue, so the list
        // is rebuilt on each run.
        Assert.Equal([IssueCategory.MissingLyrics], record.Issues.Select(issue => issue.Category));
    }

    [Theory]
    [InlineData(480, 300, true)]
    [InlineData(500, 300, false)]
    public void PopulateIssues_FlagsCoverArtWhoseLongerSideIsUnder500(int width, int height, bool flagged)
    {
        var record = CompleteRecord("/music/Adele/25/Adele - Hello.mp3");
        record.CoverWidth = width;
        record.CoverHeight = height;

        MusicLibraryAnalyzer.PopulateIssues(record);

        Assert.Equal(flagged, record.Issues.Any(issue => issue.Category == IssueCategory.LowQualityCoverArt));
    }

    [Fact]
    public void PopulateIssues_FlagsANameOrFolderThatDoesNotFollowTheTemplates()
    {
        // The tags are complete, but "track01" is not the artist - title form and "Downloads" is
        // not the artist/album folder, so both a name issue and a folder issue appear.
        var record = CompleteRecord("/music/Downloads/track01.mp3");

        MusicLibraryAnalyzer.PopulateIssues(record);

        var categories = record.Issues.Select(issue => issue.Category).ToList();
        Assert.Contains(IssueCategory.FilenameIssues, categories);
        Assert.Contains(IssueCategory.DirectoryIssues, categories);
    }

    [Fact]
    public void PopulateIssues_SkipsChecksTheOptionsTurnOff()
    {
        var record = new MusicFileRecord { FilePath = "/music/x/track01.mp3", FileName = "track01.mp3" };
        var options = new MusicLibraryScanOptions
        {
            CheckSongInfo = false,
            CheckLyrics = false,
            CheckCoverArt = false,
            CheckFileName = false,
            CheckFolderStructure = false,
            CheckVolume = false
        };

        MusicLibraryAnalyzer.PopulateIssues(record, options);

        // With all six checks off, even a bare record gets no issues.
        Assert.Empty(record.Issues);
    }

    [Fact]
    public void BuildSummaries_CountsIssuesPerCategory_IncludingEmptyCategories()
    {
        var bare = new MusicFileRecord { FilePath = "/music/x/track01.mp3", FileName = "track01.mp3" };
        var clean = CompleteRecord("/music/Adele/25/Adele - Hello.mp3");
        MusicLibraryAnalyzer.PopulateIssues(bare);
        MusicLibraryAnalyzer.PopulateIssues(clean);

        var summaries = MusicLibraryAnalyzer.BuildSummaries([bare, clean]);

        // There is one summary per enum value, zero counts included. The bare record supplies the
        // single MissingLyrics, and the clean one adds none.
        Assert.Equal(Enum.GetValues<IssueCategory>().Length, summaries.Count);
        Assert.Equal(1, summaries.Single(summary => summary.Category == IssueCategory.MissingLyrics).Count);
        Assert.Equal(0, summaries.Single(summary => summary.Category == IssueCategory.LowConfidenceSongInfo).Count);
    }
}
