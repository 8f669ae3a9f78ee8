namespace MusicCleaner.Tests.App;

public class BatchId3EditServiceTests
{
    [Fact]
    public void Writes_only_the_ticked_fields()
    {
        var folder = TestEnvironment.CreateTempDirectory();
        var path = TestAudio.CopyMp3(folder, "track.mp3", tag =>
        {
            // Checks two things. BatchId3EditService writes only the tag fields whose Apply flag
            // is set. BatchFileEditRunner passes each record its list position, counts the edits
            // that return true and turns each thrown exception into a failure line through the
            // formatter it is given.
            tag.Album = "Old Album";
            tag.Genres = ["Jazz"];
            tag.Performers = ["Old Artist"];
        });

        // Album is filled in but ApplyAlbum stays false, so the album must remain "Old Album".
        // Genre is only a space but ApplyGenre is true, so the existing "Jazz" genre is cleared
        // rather than kept.
        BatchId3EditService.ApplyToFile(path, new BatchId3Metadata
        {
            Artist = "New Artist",
            Album = "Ignored Album",
            Genre = " ",
            ApplyArtist = true,
            ApplyGenre = true
        });

        var tags = AppTestAudio.ReadTags(path);
        Assert.Equal("New Artist", tags.FirstPerformer);
        Assert.Equal("Old Album", tags.Album);
        Assert.Empty(tags.Genres);
    }

    [Fact]
    public void Runner_numbers_tracks_in_sequence_and_reports_each_failed_file()
    {
        var folder = TestEnvironment.CreateTempDirectory();
        var first = TestAudio.CopyMp3(folder, "01.mp3");
        var missing = Path.Combine(folder, "missing.mp3");
        var third = TestAudio.CopyMp3(folder, "03.mp3");
        var records = new[] { first, missing, third }.Select(path => AppTestAudio.Record(path)).ToList();
        var metadata = new BatchId3Metadata
        {
            ApplyTrackNumber = true,
            UseTrackNumberSequence = true,
            TrackNumberSequenceStart = 5
        };

        var result = BatchFileEditRunner.Run(
            records,
            (record, index) =>
            {
                BatchId3EditService.ApplyToFile(record.FilePath, metadata, index);
                return true;
            },
            (record, ex) => record.FileName + ": " + ex.GetType().Name);

        // The track number is the start plus the list index, not a count of successes. 01.mp3 at
        // index 0 gets 5 and 03.mp3 at index 2 gets 7, while index 1 goes to the missing file that
        // throws.
        Assert.Equal(5u, AppTestAudio.ReadTags(first).Track);
        Assert.Equal(7u, AppTestAudio.ReadTags(third).Track);
        Assert.Equal(2, result.SuccessCount);
        // Only records whose edit returned true are listed, in input order. The missing file's
        // exception leaves it out here and puts one formatted line in Failures instead.
        Assert.Equal([first, third], result.UpdatedPaths);
        var failure = Assert.Single(result.Failures);
        Assert.StartsWith("missing.mp3: ", failure);
    }
}
