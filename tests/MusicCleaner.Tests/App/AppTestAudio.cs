using System.Diagnostics;
using MusicCleaner.Core.Models;

namespace MusicCleaner.Tests.App;

/// <summary>
/// Makes tiny tagged mp3 files with ffmpeg for the app-layer tests.
/// </summary>
internal static class AppTestAudio
{
    public static string CreateMp3(string directory, string name, Action<TagLib.Tag>? setTags = null)
    {
        var path = Path.Combine(directory, name);
        var startInfo = new ProcessStartInfo("ffmpeg")
        {
            RedirectStandardError = true,
            RedirectStandardOutput = true
        };
        foreach (var argument in new[] { "-y", "-loglevel", "error", "-f", "lavfi", "-i", "sine=frequency=440:duration=0.2", "-c:a", "libmp3lame", "-b:a", "32k", path })
        {
            startInfo.ArgumentList.Add(argument);
        }

        using (var process = Process.Start(startInfo)!)
        {
            process.StandardError.ReadToEnd();
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
        }

        if (setTags is not null)
        {
            using var file = TagLib.File.Create(path);
            setTags(file.Tag);
            file.Save();
        }

        return path;
    }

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
