using System.Diagnostics;

namespace MusicCleaner.Tests.Infrastructure.Scanning;

/// <summary>
/// Makes one short silent-ish mp3 with ffmpeg per test run and copies it wherever a scanner test
/// needs an audio file, tagged with TagLib as the test asks.
/// </summary>
internal static class ScannerTestAudio
{
    private static readonly Lazy<string> Template = new(CreateTemplate);

    public static string CopyMp3(string folder, string fileName, Action<TagLib.Tag>? tag = null)
    {
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, fileName);
        File.Copy(Template.Value, path, overwrite: true);
        if (tag is not null)
        {
            using var file = TagLib.File.Create(path);
            tag(file.Tag);
            file.Save();
        }

        return path;
    }

    private static string CreateTemplate()
    {
        var path = Path.Combine(TestEnvironment.CreateTempDirectory(), "template.mp3");
        using var process = Process.Start(new ProcessStartInfo("ffmpeg")
        {
            ArgumentList = { "-nostdin", "-loglevel", "error", "-y", "-f", "lavfi", "-i", "sine=frequency=440:duration=1", "-q:a", "9", path },
            RedirectStandardError = true
        })!;
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, process.StandardError.ReadToEnd());
        return path;
    }
}
