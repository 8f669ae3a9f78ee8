/*
 * Checks MusicLibraryScanner on real folders. A folder scan reads tags, cover size, duration and
 * hash, and derives issues. A single-file path scans only that file. A LocalMusicLibraryStore lets
 * later scans reuse saved records until one is invalidated. Cue sheets beside the audio become
 * album candidates, and cancellation stops the scan. SyncProgress delivers reports in the order
 * the scanner sends them.
 */
using MusicCleaner.Core.Models;
using MusicCleaner.Infrastructure.Library;
using MusicCleaner.Infrastructure.Scanning;

namespace MusicCleaner.Tests.Infrastructure.Scanning;

public class MusicLibraryScannerTests
{
    /// <summary>A PNG header saying 120x90, enough for the cover-size reader.</summary>
    private static readonly byte[] SmallPngCover =
    [
        0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, 0x49, 0x48, 0x44, 0x52,
        0, 0, 0, 120, 0, 0, 0, 90, 8, 2, 0, 0, 0
    ];

    [Fact]
    public async Task ScanAsync_Folder_ReadsTagsOfEverySupportedFileAndFindsTheirIssues()
    {
        var folder = TestEnvironment.CreateTempDirectory();
        // Every tag the scanner checks is set here, so only the small cover and the missing volume
        // tags remain as issues.
        var tagged = TestAudio.CopyMp3(Path.Combine(folder, "Artist", "Album"), "Artist - Song.mp3", tag =>
        {
            tag.Title = "Song";
            tag.Performers = ["Artist"];
            tag.Album = "Album";
            tag.Track = 3;
            tag.Year = 2001;
            tag.Lyrics = "la la";
            tag.MusicBrainzTrackId = "rec-id";
            tag.Pictures = [new TagLib.Picture(new TagLib.ByteVector(SmallPngCover)) { Type = TagLib.PictureType.FrontCover }];
        });
        // With no tag callback this copy carries no song info, lyrics or cover.
        var untagged = TestAudio.CopyMp3(folder, "01.mp3");
        File.WriteAllText(Path.Combine(folder, "notes.txt"), "not audio");
        File.WriteAllText(Path.Combine(folder, "broken.mp3"), "not really an mp3");
        var reports = new List<ScanProgressInfo>();

        var result = await new MusicLibraryScanner().ScanAsync(folder, MusicLibraryScanOptions.Default, new SyncProgress(reports.Add));

        Assert.Equal(folder, result.SourcePath);
        // The unreadable mp3 counts as found but gives no record; the text file is not looked at.
        Assert.Equal(3, result.TotalFiles);
        // Order() sorts the paths, so the check does not depend on scan order.
        Assert.Equal([untagged, tagged], result.Files.Select(file => file.FilePath).Order());
        var song = result.Files.Single(file => file.FilePath == tagged);
        Assert.Equal(("Song", "Artist", "Album", 3u, 2001u), (song.Title, song.Artist, song.Album, song.TrackNumber, song.Year));
        Assert.Equal("rec-id", song.MusicBrainzRecordingId);
        Assert.True(song.HasTitleMetadata && song.HasLyrics && song.HasCoverArt);
        Assert.Equal((120, 90), (song.CoverWidth, song.CoverHeight));
        Assert.NotNull(song.Duration);
        // The record's hash must equal what the store computes for the same file, so the two stay
        // comparable.
        Assert.Equal(LocalMusicLibraryStore.TryComputeContentHash(tagged), song.ContentHashSha256);
        // Exactly these two issues, in this order: the 120x90 cover counts as low quality, and the
        // file has no volume tags.
        Assert.Equal(
            [IssueCategory.LowQualityCoverArt, IssueCategory.VolumeNotUnified],
            song.Issues.Select(issue => issue.Category));
        var bare = result.Files.Single(file => file.FilePath == untagged);
        Assert.False(bare.HasTitleMetadata);
        Assert.Contains(IssueCategory.MissingSongInfo, bare.Issues.Select(issue => issue.Category));
        Assert.Contains(IssueCategory.MissingLyrics, bare.Issues.Select(issue => issue.Category));
        Assert.Contains(IssueCategory.MissingCoverArt, bare.Issues.Select(issue => issue.Category));
        // Summaries count records per category; only the untagged file lacks song info, so the
        // count is 1.
        Assert.Equal(1, result.Summaries.Single(summary => summary.Category == IssueCategory.MissingSongInfo).Count);

        // Phases in the order 001 shows them, with every record handed over once.
        Assert.Equal(["Prepare", "Scan", "Finalize"], reports.Select(report => report.Phase).Distinct());
        // Summed over all reports, CompletedRecords total 2, the two readable files, each handed
        // over once.
        Assert.Equal(2, reports.Sum(report => report.CompletedRecords?.Count ?? 0));
        // ProcessedFiles counts every file tried, broken.mp3 included, so the last Scan report
        // says 3.
        Assert.Equal(3, reports.Last(report => report.Phase == "Scan").ProcessedFiles);
    }

    [Fact]
    public async Task ScanAsync_SingleFile_ReturnsThatOneRecord()
    {
        var folder = TestEnvironment.CreateTempDirectory();
        var path = TestAudio.CopyMp3(folder, "Artist - Song.mp3", tag => tag.Title = "Song");
        // A second file in the same folder, so the test proves a file path scans just that file.
        TestAudio.CopyMp3(folder, "Other.mp3");

        var result = await new MusicLibraryScanner().ScanAsync(path, MusicLibraryScanOptions.Default);

        var record = Assert.Single(result.Files);
        Assert.Equal(path, record.FilePath);
        Assert.Equal("Song", record.Title);
    }

    [Fact]
    public async Task ScanFilesAsync_WithStore_RemembersRecordsAndReusesThemUntilInvalidated()
    {
        var folder = TestEnvironment.CreateTempDirectory();
        var path = TestAudio.CopyMp3(folder, "Artist - Song.mp3", tag => tag.Title = "Song");
        var storePath = Path.Combine(folder, "library.json");
        var scanner = new MusicLibraryScanner(new LocalMusicLibraryStore(storePath));
        var options = MusicLibraryScanOptions.Default;

        await scanner.ScanFilesAsync([path], "1 file", options, null, CancellationToken.None);

        // The deferred save was written when the scan ended, so a fresh store finds the record.
        var store = new LocalMusicLibraryStore(storePath);
        Assert.Equal("Song", Assert.Single(store.GetCurrentLastScanRecords([path], options)).Title);

        // A remembered record is reused while size and write time are unchanged (a title of the
        // same length keeps the size); invalidating it makes the scanner read the file again.
        scanner = new MusicLibraryScanner(store);
        // The write time is saved before the edit and put back after it, so size and time both
        // match the stored record.
        var lastWrite = File.GetLastWriteTimeUtc(path);
        using (var file = TagLib.File.Create(path))
        {
            file.Tag.Title = "Sang";
            file.Save();
        }

        File.SetLastWriteTimeUtc(path, lastWrite);
        // The old title shows that the stored record was reused instead of the file being read.
        Assert.Equal("Song", Assert.Single((await scanner.ScanFilesAsync([path], "1 file", options, null, CancellationToken.None)).Files).Title);
        store.InvalidateScanRecord(path);
        // After invalidation the file is read again, and the new title appears.
        Assert.Equal("Sang", Assert.Single((await scanner.ScanFilesAsync([path], "1 file", options, null, CancellationToken.None)).Files).Title);
    }

    [Fact]
    public async Task ScanFilesAsync_FindsCueSheetsBesideTheFiles()
    {
        var folder = TestEnvironment.CreateTempDirectory();
        var album = TestAudio.CopyMp3(folder, "Album.mp3");
        File.WriteAllText(Path.Combine(folder, "Album.cue"), """
            REM GENRE Pop
            PERFORMER "The Band"
            TITLE "Live Album"
            FILE "Album.mp3" MP3
              TRACK 01 AUDIO
                TITLE "Opening"
                INDEX 00 00:00:00
                INDEX 01 00:30:00
              TRACK 02 AUDIO
                TITLE "Encore"
                PERFORMER "Guest"
                INDEX 01 01:02:15
            """);
        // The upper-case .CUE extension is found too; its FILE line names audio that does not
        // exist.
        File.WriteAllText(Path.Combine(folder, "Other.CUE"), """
            FILE "Missing.flac" WAVE
              TRACK 01 AUDIO
                INDEX 01 00:00:00
            """);

        var result = await new MusicLibraryScanner().ScanFilesAsync([album], "1 file", MusicLibraryScanOptions.Default, null, CancellationToken.None);

        var ready = result.CueAlbums.Single(candidate => candidate.CuePath.EndsWith("Album.cue"));
        Assert.Equal(CueCandidateStatus.Ready, ready.Status);
        Assert.Equal(album, ready.AudioPath);
        // Album title and artist come from the sheet's top-level TITLE and PERFORMER.
        Assert.Equal(("Live Album", "The Band"), (ready.AlbumTitle, ready.AlbumArtist));
        // Cue times are minutes:seconds:frames at 75 frames a second, and the start is INDEX 01.
        // Worked example: track 1 starts at 30 s, its INDEX 00 ignored; track 2's 01:02:15 is 62 s
        // plus 15/75 = 0.2 s. Track 1 takes the album performer, while track 2 uses its own
        // PERFORMER.
        Assert.Equal(
            [(1, "Opening", "The Band", TimeSpan.FromSeconds(30)), (2, "Encore", "Guest", new TimeSpan(0, 1, 2) + TimeSpan.FromSeconds(0.2))],
            ready.Tracks.Select(track => (track.Number, track.Title, track.Artist, track.StartTime)));
        var missing = result.CueAlbums.Single(candidate => candidate.CuePath.EndsWith("Other.CUE"));
        Assert.Equal(CueCandidateStatus.MissingAudioFile, missing.Status);
        Assert.Null(missing.AudioPath);
    }

    [Fact]
    public async Task ScanAsync_CancelledDuringTheScan_Stops()
    {
        var folder = TestEnvironment.CreateTempDirectory();
        TestAudio.CopyMp3(folder, "a.mp3");
        // Two files, so the cancellation can land between them.
        TestAudio.CopyMp3(folder, "b.mp3");
        using var cancellation = new CancellationTokenSource();
        var scanned = 0;
        // Cancels on the first Scan-phase report and records how many files were processed by
        // then.
        var progress = new SyncProgress(report =>
        {
            if (report.Phase == "Scan")
            {
                scanned = report.ProcessedFiles;
                cancellation.Cancel();
            }
        });

        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => new MusicLibraryScanner().ScanAsync(folder, MusicLibraryScanOptions.Default, progress, cancellation.Token));
        // Had any later Scan report arrived, scanned would have grown; 1 shows the scan stopped
        // before reading the second file.
        Assert.Equal(1, scanned);
    }

    /// <summary>Reports on the scanning thread, unlike Progress, so the test sees every report in order.</summary>
    private sealed class SyncProgress(Action<ScanProgressInfo> report) : IProgress<ScanProgressInfo>
    {
        public void Report(ScanProgressInfo value) => report(value);
    }
}
