using System.Diagnostics;
using MusicCleaner.Core.Models;
using MusicCleaner.Infrastructure.Scanning;

namespace MusicCleaner.Tests.Infrastructure;

/// <summary>
/// Makes small tagged mp3 files for the repair tests: ffmpeg encodes one short tone once, and
/// each track is a tagged copy of it, scanned into a record.
/// </summary>
internal static class RepairTestTracks
{
    private static readonly Lazy<string> Tone = new(EncodeTone);

    public static async Task<MusicFileRecord> CreateAsync(string directory, string fileName, string artist, string title, string album)
    {
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, fileName);
        File.Copy(Tone.Value, path);
        using (var file = TagLib.File.Create(path))
        {
            file.Tag.Performers = [artist];
            file.Tag.Title = title;
            file.Tag.Album = album;
            file.Save();
        }

        // Read back as the app reads its library, so the records carry the scanner's issues.
        var scan = await new MusicLibraryScanner().ScanAsync(path, MusicLibraryScanOptions.Lightweight);
        return Assert.Single(scan.Files);
    }

    private static string EncodeTone()
    {
        var path = Path.Combine(TestEnvironment.CreateTempDirectory(), "tone.mp3");
        using var ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg",
            ["-hide_banner", "-loglevel", "error", "-f", "lavfi", "-i", "sine=frequency=440:duration=0.3", "-ac", "1", "-b:a", "32k", path])
        {
            RedirectStandardError = true
        })!;
        ffmpeg.WaitForExit();
        Assert.True(ffmpeg.ExitCode == 0, ffmpeg.StandardError.ReadToEnd());
        return path;
    }
}
