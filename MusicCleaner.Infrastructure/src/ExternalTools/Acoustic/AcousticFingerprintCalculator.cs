using System.Text.Json;

namespace MusicCleaner.Infrastructure.ExternalTools.Acoustic;

/// <summary>
/// Computes a file's acoustic fingerprint with Chromaprint's fpcalc, in the form a fingerprint
/// lookup service takes: the compressed fingerprint text and the duration in whole seconds.
/// </summary>
internal static class AcousticFingerprintCalculator
{
    /// <summary>
    /// Returns null when fpcalc is not installed, cannot read the file or finds too little sound to
    /// fingerprint. The exit code is not used: fpcalc 1.5 reports the normal end of some files as a
    /// decoding error and still prints a good fingerprint.
    /// </summary>
    public static async Task<(string Fingerprint, int DurationSeconds)?> ComputeAsync(
        string filePath,
        CancellationToken cancellationToken)
    {
        var result = await ExternalToolRunner.RunAsync("fpcalc", ["-json", filePath], cancellationToken);
        if (result is null || string.IsNullOrWhiteSpace(result.StandardOutput))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(result.StandardOutput);
            var root = document.RootElement;
            if (!root.TryGetProperty("fingerprint", out var fingerprint)
                || fingerprint.ValueKind != JsonValueKind.String
                || string.IsNullOrWhiteSpace(fingerprint.GetString())
                || !root.TryGetProperty("duration", out var duration)
                || !duration.TryGetDouble(out var seconds))
            {
                return null;
            }

            // The lookup service compares whole seconds.
            return (fingerprint.GetString()!, (int)Math.Round(seconds, MidpointRounding.AwayFromZero));
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
