using System.Globalization;
using System.Text.RegularExpressions;
using MusicCleaner.Infrastructure.ExternalTools;
using MusicCleaner.Localization;

namespace MusicCleaner.Infrastructure.Repairs;

/// <summary>
/// Measures one file for the volume repair. The library holds MP3, FLAC, M4A/AAC and WMA, which no
/// managed decoder covers, so ffmpeg decodes the file: its ebur128 filter gives the integrated
/// loudness (ITU-R BS.1770, which counts a mono file as one channel instead of upmixing it) and
/// astats the sample peak. The track gain follows ReplayGain 2.0: the difference to -18 LUFS.
/// </summary>
internal sealed class ReplayGainAnalyzer
{
    private const double ReferenceLoudnessLufs = -18.0;

    // The summary lines of the two filters; the last match is the summary of the whole file.
    private static readonly Regex IntegratedLoudnessPattern = new(@"^\s*I:\s*(\S+)\s+LUFS", RegexOptions.Multiline);
    private static readonly Regex PeakLevelPattern = new(@"Peak level dB:\s*(\S+)", RegexOptions.Multiline);

    /// <summary>
    /// Returns the track gain in dB and the sample peak (linear, 1.0 = full scale), or null when
    /// ffmpeg is missing, cannot decode the file or finds no sound in it (a silent file has no peak
    /// to scale to).
    /// </summary>
    public async Task<(double TrackGain, double TrackPeak)?> AnalyzeAsync(
        string filePath,
        RepairItemProgressReporter itemProgress,
        CancellationToken cancellationToken)
    {
        itemProgress.Report(LanguageCatalog.Get("repair.progress.volume.measuring"));
        var result = await ExternalToolRunner.RunAsync(
            "ffmpeg",
            new[]
            {
                "-hide_banner", "-nostdin", "-nostats",
                "-i", filePath,
                "-map", "0:a:0",
                "-af", "ebur128=peak=sample:framelog=verbose,astats=measure_perchannel=none",
                "-f", "null", "-"
            },
            cancellationToken);
        if (result is null || result.ExitCode != 0)
        {
            return null;
        }

        var loudness = ParseLastValue(IntegratedLoudnessPattern, result.StandardError);
        var peakDecibels = ParseLastValue(PeakLevelPattern, result.StandardError);
        if (loudness is null || peakDecibels is null)
        {
            return null;
        }

        return (ReferenceLoudnessLufs - loudness.Value, Math.Pow(10, peakDecibels.Value / 20));
    }

    /// <summary>
    /// ffmpeg prints "-inf" for silence, which does not parse and so yields null as well.
    /// </summary>
    private static double? ParseLastValue(Regex pattern, string output)
    {
        var matches = pattern.Matches(output);
        if (matches.Count == 0)
        {
            return null;
        }

        return double.TryParse(matches[^1].Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            && double.IsFinite(value)
            ? value
            : null;
    }
}
