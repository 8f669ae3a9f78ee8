using MusicCleaner.Core.Models;
using MusicCleaner.Infrastructure.Scanning;

namespace MusicCleaner.Tests.Infrastructure;

/// <summary>
/// Makes small tagged mp3 files for the repair tests, scanned into records.
/// </summary>
internal static class RepairTestTracks
{
    public static async Task<MusicFileRecord> CreateAsync(string directory, string fileName, string artist, string title, string album)
    {
        var path = TestAudio.CopyMp3(directory, fileName, tag =>
        {
            tag.Performers = [artist];
            tag.Title = title;
            tag.Album = album;
        });

        // Read back as the app reads its library, so the records carry the scanner's issues.
        var scan = await new MusicLibraryScanner().ScanAsync(path, MusicLibraryScanOptions.Lightweight);
        return Assert.Single(scan.Files);
    }
}
