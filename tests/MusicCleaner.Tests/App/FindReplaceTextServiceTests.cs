namespace MusicCleaner.Tests.App;

/// <summary>
/// Checks that FindReplaceTextService's preview counts tracks and matches only in ticked fields and
/// honours MatchCase. ApplyToFile rewrites just the ticked fields that contain the search text and
/// leaves a file byte-for-byte unchanged when nothing matches. FindReplaceTextRequest.Validate
/// returns a message key naming what is missing, or null.
/// </summary>
public class FindReplaceTextServiceTests
{
    [Fact]
    public void Preview_counts_changed_tracks_and_matches_and_respects_match_case()
    {
        var records = new[]
        {
            AppTestAudio.Record("/music/a.mp3", title: "Love Love Song"),
            AppTestAudio.Record("/music/b.mp3", title: "love me"),
            AppTestAudio.Record("/music/c.mp3", title: "Other", album: "Love Album")
        };

        // Ignoring case, "love" occurs twice in "Love Love Song" and once in "love me", giving 3
        // matches in 2 changed tracks. CheckedTrackCount still counts all 3 records given,
        // including c.mp3.
        var ignoreCase = FindReplaceTextService.BuildPreview(records, new FindReplaceTextRequest
        {
            SearchText = "love",
            ReplaceText = "Hate",
            ApplyTitle = true
        });
        var matchCase = FindReplaceTextService.BuildPreview(records, new FindReplaceTextRequest
        {
            SearchText = "love",
            ReplaceText = "hate",
            ApplyTitle = true,
            MatchCase = true
        });

        // The album of c.mp3 matches but is not ticked, so c.mp3 is not counted.
        Assert.Equal(3, ignoreCase.CheckedTrackCount);
        Assert.Equal(2, ignoreCase.ChangedTrackCount);
        Assert.Equal(3, ignoreCase.MatchCount);
        Assert.Equal(["/music/a.mp3", "/music/b.mp3"], ignoreCase.ChangedFilePaths);
        Assert.Equal(2, ignoreCase.Samples.Count);

        // With MatchCase the lowercase "love" no longer finds "Love Love Song", so only b.mp3
        // changes.
        Assert.Equal(1, matchCase.ChangedTrackCount);
        Assert.Equal(["/music/b.mp3"], matchCase.ChangedFilePaths);
    }

    [Fact]
    public void Apply_rewrites_only_ticked_fields_that_match()
    {
        var folder = TestEnvironment.CreateTempDirectory();
        var path = TestAudio.CopyMp3(folder, "track.mp3", tag =>
        {
            tag.Title = "Old Love";
            tag.Album = "Keep This";
            tag.Performers = ["Love Band"];
            tag.Comment = "love notes";
        });

        // Only the title changes. The album is ticked but has no "Love", and the performer has
        // "Love" but the artist field is not ticked. The comment is ticked, but MatchCase keeps
        // "Love" from matching "love notes".
        var changed = FindReplaceTextService.ApplyToFile(path, new FindReplaceTextRequest
        {
            SearchText = "Love",
            ReplaceText = "New",
            ApplyTitle = true,
            ApplyAlbum = true,
            ApplyComment = true,
            MatchCase = true
        });

        var tags = AppTestAudio.ReadTags(path);
        Assert.True(changed);
        Assert.Equal("Old New", tags.Title);
        Assert.Equal("Keep This", tags.Album);
        Assert.Equal("Love Band", tags.FirstPerformer);
        Assert.Equal("love notes", tags.Comment);
    }

    [Fact]
    public void Apply_without_a_match_leaves_the_file_untouched()
    {
        var folder = TestEnvironment.CreateTempDirectory();
        var path = TestAudio.CopyMp3(folder, "track.mp3", tag => tag.Title = "Old Love");
        // The file's bytes are captured first so that the later comparison proves the file was not
        // rewritten at all, not just that its tags read back the same.
        var before = File.ReadAllBytes(path);

        var changed = FindReplaceTextService.ApplyToFile(path, new FindReplaceTextRequest
        {
            SearchText = "love",
            ReplaceText = "x",
            ApplyTitle = true,
            MatchCase = true
        });

        Assert.False(changed);
        Assert.Equal(before, File.ReadAllBytes(path));
    }

    [Fact]
    public void Request_validation_names_the_missing_search_text_or_field()
    {
        // The first request has a field ticked but no search text, and the second has search text
        // but no field. ApplyLyrics alone is enough to count as a ticked field.
        Assert.Equal("find_replace.validation.search_required", new FindReplaceTextRequest { ApplyTitle = true }.Validate());
        Assert.Equal("find_replace.validation.select_field", new FindReplaceTextRequest { SearchText = "a" }.Validate());
        Assert.Null(new FindReplaceTextRequest { SearchText = "a", ApplyLyrics = true }.Validate());
    }
}
