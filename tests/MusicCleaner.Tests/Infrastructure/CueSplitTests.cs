/*
 * Drives the CUE path end to end. A folder scan finds the sheet, CueSplitPlanBuilder turns it into
 * a plan of named, timed, tagged tracks, and CueSplitExecutor cuts the audio and reports progress.
 * A plan can execute only when the sheet parsed, the audio exists and the output folder is
 * absolute. Otherwise Build still returns a plan, marked not executable, with a warning of the
 * matching kind. SynchronousProgress delivers reports in order on the calling thread, so the last
 * one can be read right after the split.
 */
using MusicCleaner.Core.Models;
using MusicCleaner.Core.Services;
using MusicCleaner.Infrastructure.Exports;
using MusicCleaner.Infrastructure.Scanning;

namespace MusicCleaner.Tests.Infrastructure;

public class CueSplitTests
{
    [Fact]
    public async Task ThreeTrackCueSheet_IsFoundPlannedAndSplitIntoTaggedTracksOfTheRightLength()
    {
        var folder = TestEnvironment.CreateTempDirectory();
        // The tone is 4 seconds long; INDEX times are mm:ss:ff, so the tracks start at 0, 1 and 2
        // seconds.
        TestAudio.WriteTone(Path.Combine(folder, "Album.wav"), 0.5, 4);
        await File.WriteAllLinesAsync(Path.Combine(folder, "Album.cue"),
        [
            "PERFORMER \"Band\"", "TITLE \"Live\"", "FILE \"Album.wav\" WAVE",
            "  TRACK 01 AUDIO", "    TITLE \"One\"", "    INDEX 01 00:00:00",
            "  TRACK 02 AUDIO", "    TITLE \"Two\"", "    PERFORMER \"Guest\"", "    INDEX 01 00:01:00",
            "  TRACK 03 AUDIO", "    TITLE \"Three\"", "    INDEX 01 00:02:00"
        ]);
        // The app finds the album through a folder scan, as its CUE discovery banner does.
        var candidate = Assert.Single((await new MusicLibraryScanner().ScanAsync(folder, MusicLibraryScanOptions.Lightweight)).CueAlbums);

        var plan = new CueSplitPlanBuilder().Build(candidate);

        Assert.True(plan.CanExecute);
        // With no output folder given, the plan uses a folder named after the sheet, next to it.
        Assert.Equal(Path.Combine(folder, "Album"), plan.OutputDirectory);
        Assert.Equal(["01 - One.flac", "02 - Two.flac", "03 - Three.flac"], plan.Tracks.Select(track => track.OutputFileName));
        // Each track ends where the next one starts. The last has no following index, so its end
        // is null, it runs to the end of the audio (2 s here), and it gets the single
        // UnknownDuration warning.
        Assert.Equal([TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2), (TimeSpan?)null], plan.Tracks.Select(track => track.EndTime));
        // A track-level PERFORMER replaces the album performer for that track only.
        Assert.Equal(["Band", "Guest", "Band"], plan.Tracks.Select(track => track.Artist));
        var warning = Assert.Single(plan.Warnings);
        Assert.Equal((CueSplitWarningKind.UnknownDuration, (int?)3), (warning.Kind, warning.TrackNumber));

        var progress = new List<CueSplitProgress>();
        var result = await new CueSplitExecutor().SplitAsync(plan, new SynchronousProgress<CueSplitProgress>(progress.Add), CancellationToken.None);

        Assert.Equal(3, result.SuccessCount);
        // The final progress report counts all three tracks.
        Assert.Equal(3, progress[^1].ProcessedCount);
        var expectedSeconds = new[] { 1.0, 1.0, 2.0 };
        for (var index = 0; index < 3; index++)
        {
            using var file = TagLib.File.Create(plan.Tracks[index].OutputPath);
            // The expected lengths follow from the index times: 1 s, 1 s and the remaining 2 s,
            // each within 0.02 s.
            Assert.Equal(expectedSeconds[index], file.Properties.Duration.TotalSeconds, 0.02);
            Assert.Equal(plan.Tracks[index].Title, file.Tag.Title);
            Assert.Equal("Live", file.Tag.Album);
            Assert.Equal((uint)(index + 1), file.Tag.Track);
        }
    }

    [Fact]
    public void Build_BlocksAPlanWithoutAudioOrWithARelativeFolderOrABrokenSheet()
    {
        var folder = TestEnvironment.CreateTempDirectory();
        // Each candidate has one track, so only the status, the audio path or the output folder
        // decides the outcome.
        CueAlbumCandidate Candidate(CueCandidateStatus status, string? audioPath)
        {
            var candidate = new CueAlbumCandidate { CuePath = Path.Combine(folder, "Album.cue"), AudioPath = audioPath, Status = status };
            candidate.Tracks.Add(new CueTrackCandidate { Number = 1, Title = "One" });
            return candidate;
        }

        var existingAudio = Path.Combine(folder, "Album.wav");
        // The file exists but is empty; the relative-folder and broken-sheet cases use it so that
        // neither fails for missing audio.
        File.WriteAllText(existingAudio, string.Empty);
        var builder = new CueSplitPlanBuilder();

        var missingAudio = builder.Build(Candidate(CueCandidateStatus.Ready, Path.Combine(folder, "Gone.wav")));
        // The second argument overrides the output folder, and a relative one is refused.
        var relativeFolder = builder.Build(Candidate(CueCandidateStatus.Ready, existingAudio), "relative/out");
        var brokenSheet = builder.Build(Candidate(CueCandidateStatus.ParseError, existingAudio));

        Assert.False(missingAudio.CanExecute);
        Assert.Contains(missingAudio.Warnings, warning => warning.Kind == CueSplitWarningKind.MissingAudioFile);
        Assert.False(relativeFolder.CanExecute);
        Assert.Contains(relativeFolder.Warnings, warning => warning.Kind == CueSplitWarningKind.InvalidOutputPath);
        Assert.False(brokenSheet.CanExecute);
        Assert.Contains(brokenSheet.Warnings, warning => warning.Kind == CueSplitWarningKind.UnsupportedCueLayout);
    }

    /// <summary>Progress&lt;T&gt; posts to the thread pool; this one reports in order, at once.</summary>
    private sealed class SynchronousProgress<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }
}
