using MusicCleaner.Infrastructure.ExternalTools;

namespace MusicCleaner.Tests.Infrastructure;

/// <summary>
/// Generates short test tones with ffmpeg for the tests of the ffmpeg jobs (volume analysis, CUE
/// split, export), so no audio binaries are shipped.
/// </summary>
internal static class FfmpegJobsTestAudio
{
    /// <summary>Writes a 440 Hz stereo sine of the given amplitude (1.0 = full scale).</summary>
    public static async Task<string> WriteToneAsync(string path, double amplitude, double seconds)
    {
        var expression = FormattableString.Invariant($"{amplitude}*sin(2*PI*440*t)");
        var result = await ExternalToolRunner.RunAsync(
            "ffmpeg",
            new[]
            {
                "-hide_banner", "-nostdin", "-y",
                "-f", "lavfi", "-i", FormattableString.Invariant($"aevalsrc={expression}|{expression}:s=44100:d={seconds}"),
                path
            },
            CancellationToken.None);
        Assert.True(result is { ExitCode: 0 }, result?.StandardError ?? "ffmpeg is not installed");
        return path;
    }
}
