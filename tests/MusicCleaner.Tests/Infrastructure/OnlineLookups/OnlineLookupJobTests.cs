/*
 * Runs the online repair jobs through MusicRepairService, and the cover and lyrics lookup services
 * directly, against the local server that OnlineLookupStandIn starts. Every test awaits
 * EnsureStartedAsync first, because the server is started once for the run and its address is set
 * in an environment variable then. Tracks come from CreateTrackAsync with a short tone, so the
 * tags given to it decide what is found.
 */
using MusicCleaner.Core.Models;
using MusicCleaner.Infrastructure.Backups;
using MusicCleaner.Infrastructure.Repairs;
using MusicCleaner.Localization;

namespace MusicCleaner.Tests.Infrastructure.OnlineLookups;

/// <summary>
/// FixId3Info, FixLyrics and the cover lookup against the stand-in. Each test uses its own catalog
/// recording, so the lookup caches, shared by the whole run, never answer for another test.
/// </summary>
public class OnlineLookupJobTests
{
    /// <summary>
    /// A lavfi source for one second of a 440 Hz sine; the name-based tests need a playable file,
    /// not recognisable sound.
    /// </summary>
    private const string ShortTone = "sine=frequency=440:duration=1";
    private static readonly RepairItemProgressReporter NoProgress = new(_ => { });
    private readonly MusicRepairService _service = new(new BackupStore(TestEnvironment.CreateTempDirectory()));

    [Fact]
    public async Task FixId3Info_FillsTheMissingTagsOfATrackFoundByArtistAndTitle()
    {
        await OnlineLookupStandIn.EnsureStartedAsync();
        // Artist and title are set, so the lookup can go by name; album, year, genre, track and
        // disc are left for the job to fill.
        var record = await OnlineLookupStandIn.CreateTrackAsync("Paper Lanterns.mp3", ShortTone, "The Tidewater Band", "Paper Lanterns");

        var result = await _service.ExecuteAsync(RepairActionType.FixId3Info, [record], FolderOrganizationSettings.Default);

        Assert.Equal(RepairExecutionStatus.Succeeded, Assert.Single(result.Items).Status);
        using var file = TagLib.File.Create(record.FilePath);
        Assert.Equal("Low Tide", file.Tag.Album);
        Assert.Equal(2019u, file.Tag.Year);
        Assert.Equal("Folk", file.Tag.FirstGenre);
        Assert.Equal(5u, file.Tag.Track);
        Assert.Equal(1u, file.Tag.Disc);
    }

    [Fact]
    public async Task FixId3Info_SkipsATrackTheCatalogDoesNotHold()
    {
        await OnlineLookupStandIn.EnsureStartedAsync();
        // The catalog holds no such artist and title, so the item is Skipped, not Failed, with the
        // no-safe-changes message.
        var record = await OnlineLookupStandIn.CreateTrackAsync("Nowhere Song.mp3", ShortTone, "Unheard Singer", "Nowhere Song");

        var result = await _service.ExecuteAsync(RepairActionType.FixId3Info, [record], FolderOrganizationSettings.Default);

        var item = Assert.Single(result.Items);
        Assert.Equal(RepairExecutionStatus.Skipped, item.Status);
        Assert.Equal(LanguageCatalog.Get("repair.id3.no_safe_changes"), item.Message);
    }

    [Fact]
    public async Task FixLyrics_EmbedsTheCatalogLyrics()
    {
        await OnlineLookupStandIn.EnsureStartedAsync();
        var record = await OnlineLookupStandIn.CreateTrackAsync("Neon Avenue.mp3", ShortTone, "Mira Solace", "Neon Avenue");

        var result = await _service.ExecuteAsync(RepairActionType.FixLyrics, [record], FolderOrganizationSettings.Default);

        Assert.Equal(RepairExecutionStatus.Succeeded, Assert.Single(result.Items).Status);
        using var file = TagLib.File.Create(record.FilePath);
        // The expected lyric lines are joined with Environment.NewLine, so the check expects the
        // platform's own line ending.
        Assert.StartsWith("Walking down the neon avenue" + Environment.NewLine + "Every window shining blue", file.Tag.Lyrics);
    }

    /// <summary>
    /// UpgradeCoverArt re-encodes the cover with WPF, which does not run here, so the test ends
    /// with the download the job embeds.
    /// </summary>
    [Fact]
    public async Task CoverLookup_DownloadsTheCatalogCover()
    {
        await OnlineLookupStandIn.EnsureStartedAsync();

        // A direct lookup by artist, title and album; the result carries the image bytes, MIME
        // type and pixel size.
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

        // Two identical lookups on one service instance.
        var first = await service.TryGetLyricsAsync("The Tidewater Band", "Paper Lanterns", null, NoProgress, CancellationToken.None);
        var second = await service.TryGetLyricsAsync("The Tidewater Band", "Paper Lanterns", null, NoProgress, CancellationToken.None);

        Assert.NotNull(first);
        Assert.Equal(first, second);
        // Requests holds every path the server received. A single lyrics request for this title
        // proves the second answer came from the cache, and this is why each test needs its own
        // recording.
        Assert.Single(OnlineLookupStandIn.Requests, path => path.StartsWith("/lrclib.net/") && path.Contains("Paper%20Lanterns"));
    }
}
