/*
 * Checks ReplayGainAnalyzer on generated tones and on a non-audio file. Real audio yields a result
 * with track gain and track peak, and a file it cannot decode yields null.
 */
using MusicCleaner.Infrastructure.Repairs;

namespace MusicCleaner.Tests.Infrastructure;

public class ReplayGainAnalyzerTests
{
    private static readonly RepairItemProgressReporter NoProgress = new(_ => { });

    [Fact]
    public async Task AnalyzeAsync_GivesLoudAndQuietTonesGainsOfOppositeSign()
    {
        var folder = TestEnvironment.CreateTempDirectory();
        var loud = TestAudio.WriteTone(Path.Combine(folder, "loud.mp3"), 0.9, 1);
        // The quiet tone is flac and the loud one mp3, so both formats go through the analyzer.
        var quiet = TestAudio.WriteTone(Path.Combine(folder, "quiet.flac"), 0.01, 1);
        var analyzer = new ReplayGainAnalyzer();

        var loudResult = await analyzer.AnalyzeAsync(loud, NoProgress, CancellationToken.None);
        var quietResult = await analyzer.AnalyzeAsync(quiet, NoProgress, CancellationToken.None);

        Assert.NotNull(loudResult);
        Assert.NotNull(quietResult);
        // A loud track needs attenuation, so negative gain; a quiet one needs a boost, so
        // positive.
        Assert.True(loudResult.Value.TrackGain < 0, $"loud gain {loudResult.Value.TrackGain}");
        Assert.True(quietResult.Value.TrackGain > 0, $"quiet gain {quietResult.Value.TrackGain}");
        Assert.InRange(loudResult.Value.TrackPeak, 0.8, 1.0);
        // The peak ranges bracket the level each tone was written at.
        Assert.InRange(quietResult.Value.TrackPeak, 0.005, 0.015);
    }

    [Fact]
    public async Task AnalyzeAsync_ReturnsNullForAFileThatIsNotAudio()
    {
        var path = Path.Combine(TestEnvironment.CreateTempDirectory(), "notes.mp3");
        await File.WriteAllTextAsync(path, "not audio");

        var result = await new ReplayGainAnalyzer().AnalyzeAsync(path, NoProgress, CancellationToken.None);

        // Text saved under an .mp3 name gives null, not an exception.
        Assert.Null(result);
    }
}
