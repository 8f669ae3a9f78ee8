using MusicCleaner.Core.Models;
using MusicCleaner.Infrastructure.Repairs;

namespace MusicCleaner.Tests.Infrastructure.OnlineLookups;

/// <summary>
/// The song info, lyrics and cover lookups against the stand-in; each test uses its own catalog
/// recording so the lookup caches, shared by the whole run, never answer for another test.
/// </summary>
public class OnlineLookupServiceTests
{
    private static readonly RepairItemProgressReporter NoProgress = new(_ => { });

    [Fact]
    public async Task MetadataLookup_FindsATrackByArtistAndTitle()
    {
        await OnlineLookupStandIn.EnsureStartedAsync();
        var directory = Path.Combine(TestEnvironment.CreateTempDirectory(), "Low Tide");
        Directory.CreateDirectory(directory);
        var record = new MusicFileRecord
        {
            FilePath = Path.Combine(directory, "Paper Lanterns.mp3"),
            FileName = "Paper Lanterns.mp3",
            Artist = "The Tidewater Band",
            Title = "Paper Lanterns"
        };

        var result = await new MetadataLookupService().TryLookupAsync(record, NoProgress, CancellationToken.None);

        Assert.NotNull(result);
        Assert.Equal("Low Tide", result.Album);
        Assert.Equal("2019", result.Year);
        Assert.Equal("Folk", result.Genre);
        Assert.Equal(5u, result.TrackNumber);
        Assert.Equal(1u, result.DiscNumber);
    }

    [Fact]
    public async Task MetadataLookup_MissesATrackTheCatalogDoesNotHold()
    {
        await OnlineLookupStandIn.EnsureStartedAsync();
        var record = new MusicFileRecord
        {
            FilePath = Path.Combine(TestEnvironment.CreateTempDirectory(), "Nowhere Song.mp3"),
            FileName = "Nowhere Song.mp3",
            Artist = "Unheard Singer",
            Title = "Nowhere Song",
            Album = "Nowhere"
        };

        var result = await new MetadataLookupService().TryLookupAsync(record, NoProgress, CancellationToken.None);

        Assert.Null(result);
    }

    [Fact]
    public async Task LyricsFix_EmbedsTheCatalogLyrics()
    {
        await OnlineLookupStandIn.EnsureStartedAsync();
        var path = OnlineLookupStandIn.RenderMp3(TestEnvironment.CreateTempDirectory(), "Mira Solace - Neon Avenue.mp3", "sine=frequency=440:duration=2");
        var record = new MusicFileRecord { FilePath = path, FileName = Path.GetFileName(path) };
        var service = new MediaContentRepairService(new LyricsLookupService(), new CoverLookupService(), new ReplayGainAnalyzer());

        var step = await service.ApplyLyricsFixAsync(record, NoProgress, CancellationToken.None);

        Assert.True(step.Changed, step.Message);
        using var file = TagLib.File.Create(path);
        Assert.StartsWith("Walking down the neon avenue" + Environment.NewLine + "Every window shining blue", file.Tag.Lyrics);
    }

    [Fact]
    public async Task CoverLookup_DownloadsTheCatalogCover()
    {
        await OnlineLookupStandIn.EnsureStartedAsync();

        var cover = await new CoverLookupService().TryGetCoverAsync("Mira Solace", "City Glow", "Quiet Orbit", NoProgress, CancellationToken.None);

        Assert.NotNull(cover);
        Assert.Equal("image/jpeg", cover.MimeType);
        Assert.True(cover.Bytes.Length >= 8 * 1024);
        Assert.True(cover.Width >= 500 && cover.Height >= 500);
    }

    [Fact]
    public async Task LyricsLookup_AnswersARepeatedLookupFromTheCache()
    {
        await OnlineLookupStandIn.EnsureStartedAsync();
        var service = new LyricsLookupService();

        var first = await service.TryGetLyricsAsync("The Tidewater Band", "Paper Lanterns", null, NoProgress, CancellationToken.None);
        var second = await service.TryGetLyricsAsync("The Tidewater Band", "Paper Lanterns", null, NoProgress, CancellationToken.None);

        Assert.NotNull(first);
        Assert.Equal(first, second);
        Assert.Single(OnlineLookupStandIn.Requests, path => path.StartsWith("/lrclib.net/") && path.Contains("Paper%20Lanterns"));
    }
}
