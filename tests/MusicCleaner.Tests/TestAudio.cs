using MusicCleaner.Infrastructure.ExternalTools;

namespace MusicCleaner.Tests;

/// <summary>
/// Makes the audio the tests need with ffmpeg, so no audio binaries are shipped: one short mp3 is
/// encoded once per run and copied, tagged as each test asks, wherever a test needs a file.
/// </summary>
internal static class TestAudio
{
    private static readonly Lazy<string> Template = new(() =>
        Render(Path.Combine(TestEnvironment.CreateTempDirectory(), "template.mp3"), "sine=frequency=440:duration=1", "-q:a", "9"));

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

    /// <summary>Writes a 440 Hz stereo sine of the given amplitude (1.0 = full scale).</summary>
    public static string WriteTone(string path, double amplitude, double seconds)
    {
        var expression = FormattableString.Invariant($"{amplitude}*sin(2*PI*440*t)");
        return Render(path, FormattableString.Invariant($"aevalsrc={expression}|{expression}:s=44100:d={seconds}"));
    }

    /// <summary>Renders an ffmpeg lavfi source into the file, with the given output options.</summary>
    public static string Render(string path, string lavfiSource, params string[] outputOptions)
    {
        var result = ExternalToolRunner.RunAsync(
            "ffmpeg",
            ["-hide_banner", "-loglevel", "error", "-nostdin", "-y", "-f", "lavfi", "-i", lavfiSource, .. outputOptions, path],
            CancellationToken.None).GetAwaiter().GetResult();
        Assert.True(result is { ExitCode: 0 }, result?.StandardError ?? "ffmpeg is not installed");
        return path;
    }
}
