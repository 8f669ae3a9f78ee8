/*
 * Checks recognition by sound. A track with no artist or title, but with audio from the catalog,
 * gets its tags filled through a FixId3Info repair. Unrelated noise gets no match when
 * AudioFingerprintLookupService is called directly. Both tests start the shared lookup server
 * first so the services' requests reach it.
 */
using MusicCleaner.Core.Models;
using MusicCleaner.Infrastructure.Backups;
using MusicCleaner.Infrastructure.Repairs;

namespace MusicCleaner.Tests.Infrastructure.OnlineLookups;

public class AudioFingerprintLookupServiceTests
{
    /// <summary>
    /// Drops every update; it serves calls that require a reporter whose progress the test ignores.
    /// </summary>
    private static readonly RepairItemProgressReporter NoProgress = new(_ => { });

    [Fact]
    public async Task FixId3Info_FillsTheTagsOfAnUntaggedTrackRecognisedByItsSound()
    {
        await OnlineLookupStandIn.EnsureStartedAsync();
        // Null artist and title leave the file untagged, so only its sound can identify it.
        var record = await OnlineLookupStandIn.CreateTrackAsync("[01].mp3", OnlineLookupStandIn.CatalogAudio("Harbour Lights"), null, null);
        var service = new MusicRepairService(new BackupStore(TestEnvironment.CreateTempDirectory()));

        var result = await service.ExecuteAsync(RepairActionType.FixId3Info, [record], FolderOrganizationSettings.Default);

        Assert.Equal(RepairExecutionStatus.Succeeded, Assert.Single(result.Items).Status);
        using var file = TagLib.File.Create(record.FilePath);
        Assert.Equal("Harbour Lights", file.Tag.Title);
        Assert.Equal("The Tidewater Band", file.Tag.FirstPerformer);
        Assert.Equal("Low Tide", file.Tag.Album);
        // Year and genre come from the text lookup that enriches the recognizer's answer.
        Assert.Equal(2019u, file.Tag.Year);
        Assert.Equal("Folk", file.Tag.FirstGenre);
        Assert.Equal("3f1c2a9e-5d4b-4e61-9a7c-0b1d2e3f4a01", file.Tag.MusicBrainzTrackId);
    }

    [Fact]
    public async Task TryLookupAsync_DoesNotRecogniseAnUnrelatedSound()
    {
        await OnlineLookupStandIn.EnsureStartedAsync();
        // Brown noise from a fixed seed, so the rendered sound is the same on every run.
        var path = TestAudio.Render(
            Path.Combine(TestEnvironment.CreateTempDirectory(), "noise.mp3"), "anoisesrc=seed=11:color=brown:duration=10");

        var result = await new AudioFingerprintLookupService().TryLookupAsync(path, NoProgress, CancellationToken.None);

        // No match yields null rather than an exception.
        Assert.Null(result);
    }
}
