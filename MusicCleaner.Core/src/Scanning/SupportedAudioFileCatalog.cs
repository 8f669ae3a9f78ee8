/*
 * Lists the accepted audio file extensions and checks a path's extension against them, ignoring
 * case.
 */
namespace MusicCleaner.Core.Scanning;

public static class SupportedAudioFileCatalog
{
    public static readonly IReadOnlyList<string> Extensions = [".mp3", ".flac", ".m4a", ".aac", ".wma"];

    /// <summary>
    /// The extension includes its dot, so "SONG.MP3" matches ".mp3", while a path with no extension
    /// yields an empty string and never matches.
    /// </summary>
    public static bool IsSupported(string path) => Extensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);
}
