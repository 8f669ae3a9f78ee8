using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using MusicCleaner.Core.Models;
using MusicCleaner.Infrastructure.Scanning;
using StandInServer;

namespace MusicCleaner.Tests.Infrastructure.OnlineLookups;

/// <summary>
/// Starts the online lookup stand-in once per test run on a free loopback port, points
/// MUSIC_CLEANER_ONLINE_BASE_URL at it, and keeps the path of every request it receives so a test
/// can count them. Also makes the audio files the tests look up.
/// </summary>
internal static class OnlineLookupStandIn
{
    private static readonly Lazy<Task> Started = new(StartAsync);

    public static ConcurrentQueue<string> Requests { get; } = new();

    public static Task EnsureStartedAsync() => Started.Value;

    /// <summary>
    /// A downloaded-looking track: an mp3 in a folder whose name gives no album, with only the
    /// given tags and a cover already embedded (embedding a found cover re-encodes it with WPF,
    /// which does not run here), scanned into a record as the app reads its library.
    /// </summary>
    public static async Task<MusicFileRecord> CreateTrackAsync(string fileName, string lavfiSource, string? artist, string? title)
    {
        var directory = Path.Combine(TestEnvironment.CreateTempDirectory(), "www.freemp3download.com");
        Directory.CreateDirectory(directory);
        var path = TestAudio.Render(Path.Combine(directory, fileName), lavfiSource, "-map_metadata", "-1", "-b:a", "128k");
        using (var file = TagLib.File.Create(path))
        {
            file.Tag.Performers = artist is null ? [] : [artist];
            file.Tag.Title = title;
            file.Tag.Pictures = [new TagLib.Picture(Path.Combine(AppContext.BaseDirectory, "Catalog", "cover.jpg"))];
            file.Save();
        }

        var scan = await new MusicLibraryScanner().ScanAsync(path, MusicLibraryScanOptions.Lightweight);
        return Assert.Single(scan.Files);
    }

    /// <summary>The lavfi source the stand-in catalog names as this recording's audio.</summary>
    public static string CatalogAudio(string title)
    {
        using var document = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Catalog", "catalog.json")));
        return document.RootElement.GetProperty("recordings").EnumerateArray()
            .First(recording => recording.GetProperty("title").GetString() == title)
            .GetProperty("audio").GetString()!;
    }

    private static async Task StartAsync()
    {
        var app = StandIn.Build(["--urls", "http://127.0.0.1:0"]);
        app.Use(async (HttpContext context, RequestDelegate next) =>
        {
            Requests.Enqueue(context.Request.Path + context.Request.QueryString);
            await next(context);
        });
        await app.StartAsync();
        Environment.SetEnvironmentVariable("MUSIC_CLEANER_ONLINE_BASE_URL", app.Urls.First());
    }
}
