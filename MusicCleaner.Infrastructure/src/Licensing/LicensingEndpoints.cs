/*
 * Constants for the licensing service: product and app codes, a base address that an environment
 * variable can override, and relative paths for activation, validation, config, entitlement, trial
 * and install calls.
 */
namespace MusicCleaner.Infrastructure.Licensing;

public static class LicensingEndpoints
{
    public const string ProductCode = "tunarrange";
    public const string AppCode = "tunarrange-desktop";

    /// <summary>
    /// The override is trimmed and trailing slashes are removed, so a path constant can be appended
    /// directly. A variable holding only spaces becomes an empty string rather than the default.
    /// </summary>
    public static string BaseUrl =>
        Environment.GetEnvironmentVariable("MUSIC_CLEANER_LICENSE_BASE_URL")?.Trim().TrimEnd('/')
        ?? "https://www.cinchsolution.example";

    public const string ActivatePath = "/wp-json/cinch/v2/activate";
    public const string ValidatePath = "/wp-json/cinch/v2/validate";
    public const string DeactivatePath = "/wp-json/cinch/v2/deactivate";
    public const string ConfigPath = "/wp-json/cinch/v2/config";
    public const string EntitlementStatusPath = "/wp-json/cinch/v2/entitlement/status";
    public const string TrialStatusPath = "/wp-json/cinch/v1/trial/status";
    public const string TrialConsumePath = "/wp-json/cinch/v1/trial/consume";
    public const string InstallPath = "/wp-json/cinch/v1/install";
}
