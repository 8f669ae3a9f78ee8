using MusicCleaner.Core.Models;

namespace MusicCleaner.Tests.App;

/// <summary>
/// Reads tags back and builds plain records for the app-layer tests.
/// </summary>
internal static class AppTestAudio
{
    public static TagLib.Tag ReadTags(string path)
    {
        using var file = TagLib.File.Create(path);
        return file.Tag;
    }

    public static MusicFileRecord Record(string path, string? title = null, string? artist = null, string? album = null)
        => new()
        {
            FilePath = path,
            FileName = Path.GetFileName(path),
            Title = title,
            Artist = artist,
            Album = album
        };
}
