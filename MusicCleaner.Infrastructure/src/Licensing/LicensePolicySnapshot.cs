using System.Text.Json.Serialization;

namespace MusicCleaner.Infrastructure.Licensing;

/// <summary>
/// Policy values read from the license part of a server reply; the initializers apply whenever the
/// JSON omits a field.
/// </summary>
internal sealed class LicensePolicySnapshot
{
    [JsonPropertyName("allow_updates")]
    public bool AllowUpdates { get; init; } = true;

    [JsonPropertyName("max_devices")]
    public int MaxDevices { get; init; } = 1;

    [JsonPropertyName("allow_transfer")]
    public bool AllowTransfer { get; init; } = true;

    [JsonPropertyName("version_cap")]
    public string VersionCap { get; init; } = string.Empty;
}
