/*
 * Keeps local license state as indented JSON in a per-user application-data folder, and defines
 * the snapshot and trial-status shapes. The store creates its folder when it is constructed.
 * Loading yields a fresh state when the file is absent or deserializes to null, and saving
 * rewrites the whole file. LicenseSnapshot carries activation, trial counts, display text, links
 * and upsell pricing, with defaults.
 */
using System.Text.Json;

using System.Threading.Tasks;

using System.Threading;

namespace MusicCleaner.Infrastructure.Licensing;

internal sealed class LicenseStateStore
{
    /// <summary>
    /// Indentation affects only writing; loading uses the default options.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    private readonly string _statePath;

    public LicenseStateStore()
    {
        var stateDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MusicCleaner");

        // CreateDirectory does nothing if the folder already exists, so repeated construction is
        // harmless.
        Directory.CreateDirectory(stateDirectory);
        _statePath = Path.Combine(stateDirectory, "license-state.json");
    }

    public async Task<LicenseLocalState> LoadAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(_statePath))
        {
            return new LicenseLocalState();
        }

        await using var stream = File.OpenRead(_statePath);
        var state = await JsonSerializer.DeserializeAsync<LicenseLocalState>(
            stream,
            cancellationToken: cancellationToken);

        return state ?? new LicenseLocalState();
    }

    public async Task SaveAsync(LicenseLocalState state, CancellationToken cancellationToken)
    {
        // File.Create truncates an existing file, so each save replaces the previous content
        // instead of appending to it.
        await using var stream = File.Create(_statePath);
        await JsonSerializer.SerializeAsync(
            stream,
            state,
            JsonOptions,
            cancellationToken);
    }
}

public sealed class LicenseSnapshot
{
    public bool IsActivated { get; init; }

    public bool IsTrialAvailable { get; init; }

    public int TrialRemaining { get; init; }

    public int TrialLimit { get; init; }

    public string ProductName { get; init; } = "Cinch Tunarrange";

    public string StatusText { get; init; } = string.Empty;

    public string DetailText { get; init; } = string.Empty;

    public string HomeUrl { get; init; } = "https://www.cinchsolution.example/";

    public string ProductPageUrl { get; init; } = "https://www.cinchsolution.example/cinch-tunarrange/";

    public string PurchaseUrl { get; init; } = "https://cinchsolution.example/buy-cinch-tunarrange";

    public string SupportUrl { get; init; } = "https://www.cinchsolution.example/support/";

    /// <summary>
    /// Prices are decimal so that values such as 39.95 and 59.95 stay exact.
    /// </summary>
    public decimal UpsellPriceCurrent { get; init; } = 39.95m;

    public decimal UpsellPriceOriginal { get; init; } = 59.95m;

    public string UpsellPriceCurrency { get; init; } = "USD";

    public string UpsellCtaText { get; init; } = string.Empty;

    public string LicensedEmail { get; init; } = string.Empty;

    public string LicenseKey { get; init; } = string.Empty;
}

public sealed class LicenseTrialStatus
{
    public bool Success { get; init; }

    public int Used { get; init; }

    public int Remaining { get; init; }

    public int Limit { get; init; }

    public string Message { get; init; } = string.Empty;

    public string Code { get; init; } = string.Empty;
}
