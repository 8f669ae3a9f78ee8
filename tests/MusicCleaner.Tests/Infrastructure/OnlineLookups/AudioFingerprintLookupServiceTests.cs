using MusicCleaner.Core.Models;
using MusicCleaner.Infrastructure.Repairs;

namespace MusicCleaner.Tests.Infrastructure.OnlineLookups;

public class AudioFingerprintLookupServiceTests
{
    private static readonly RepairItemProgressReporter NoProgress = new(_ => { });

    [Fact]
    public async Task TryLookupAsync_RecognisesAudioWhoseFingerprintTheCatalogHolds()
    {
        await OnlineLookupStandIn.EnsureStartedAsync();
        var path = OnlineLookupStandIn.RenderMp3(
            TestEnvironment.CreateTempDirectory(), "recorded.mp3", OnlineLookupStandIn.CatalogAudio("Harbour Lights"));

        var result = await new AudioFingerprintLookupService().TryLookupAsync(path, NoProgress, CancellationToken.None);

        Assert.NotNull(result);
        Assert.True(result.Found);
        Assert.Equal("Harbour Lights", result.Title);
        Assert.Equal("The Tidewater Band", result.Artist);
        Assert.Equal("Low Tide", result.Album);
        Assert.Equal("3f1c2a9e-5d4b-4e61-9a7c-0b1d2e3f4a01", result.MusicBrainzRecordingId);
        Assert.Equal("8a2b3c4d-6e7f-4a81-b2c3-d4e5f6a7b801", result.MusicBrainzReleaseId);
        Assert.Equal("Audiomark recognizer", result.Source);
    }

    [Fact]
    public async Task TryLookupAsync_DoesNotRecogniseAnUnrelatedSound()
    {
        await OnlineLookupStandIn.EnsureStartedAsync();
        var path = OnlineLookupStandIn.RenderMp3(
            TestEnvironment.CreateTempDirectory(), "noise.mp3", "anoisesrc=seed=11:color=brown:duration=10");

        var result = await new AudioFingerprintLookupService().TryLookupAsync(path, NoProgress, CancellationToken.None);

        Assert.Null(result);
    }

    [Fact]
    public async Task MetadataLookup_FallsBackToTheRecognizerForAnUntaggedFileAndEnrichesItByText()
    {
        await OnlineLookupStandIn.EnsureStartedAsync();
        var path = OnlineLookupStandIn.RenderMp3(
            TestEnvironment.CreateTempDirectory(), "[01].mp3", OnlineLookupStandIn.CatalogAudio("Harbour Lights"));
        var record = new MusicFileRecord { FilePath = path, FileName = "[01].mp3" };

        var result = await new MetadataLookupService().TryLookupAsync(record, NoProgress, CancellationToken.None);

        Assert.NotNull(result);
        Assert.Equal("Harbour Lights", result.Title);
        Assert.Equal("2019", result.Year);
        Assert.Equal("Folk", result.Genre);
        Assert.Equal("Audiomark recognizer + iTunes search", result.Source);
    }
}
