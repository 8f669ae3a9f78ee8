/*
 * Product and licensing settings as delivered by the server in JSON, where each property's
 * initializer supplies the value used when that JSON field is absent. The defaults cover identity
 * codes, web links, timing rules for offline use and revalidation, upsell pricing, the trial limit
 * and the entitlement status path. Because the properties are init-only, a loaded config cannot be
 * changed afterwards.
 */
using System.Text.Json.Serialization;

namespace MusicCleaner.Infrastructure.Licensing;

public sealed class LicenseServerConfig
{
    [JsonPropertyName("success")]
    public bool Success { get; init; }

    [JsonPropertyName("product_code")]
    public string ProductCode { get; init; } = "tunarrange";

    [JsonPropertyName("app_code")]
    public string AppCode { get; init; } = "tunarrange-desktop";

    [JsonPropertyName("product_name")]
    public string ProductName { get; init; } = "Sample Tunarrange";

    [JsonPropertyName("home_url")]
    public string HomeUrl { get; init; } = "https://www.product-vendor.example/";

    [JsonPropertyName("product_page_url")]
    public string ProductPageUrl { get; init; } = "https://www.product-vendor.example/sample-tunarrange/";

    /// <summary>
    /// Counted in hours: the default 72 equals three days.
    /// </summary>
    [JsonPropertyName("offline_grace_hours")]
    public int OfflineGraceHours { get; init; } = 72;

    /// <summary>
    /// Counted in days, unlike the offline grace value, which is in hours.
    /// </summary>
    [JsonPropertyName("revalidate_days")]
    public int RevalidateDays { get; init; } = 7;

    [JsonPropertyName("purchase_url")]
    public string PurchaseUrl { get; init; } = "https://product-vendor.example/buy-sample-tunarrange";

    /// <summary>
    /// Nullable, so an explicit JSON null clears the price rather than keeping the default; both
    /// prices share the single currency code below.
    /// </summary>
    [JsonPropertyName("upsell_price_current")]
    public decimal? UpsellPriceCurrent { get; init; } = 39.95m;

    [JsonPropertyName("upsell_price_original")]
    public decimal? UpsellPriceOriginal { get; init; } = 59.95m;

    [JsonPropertyName("upsell_price_currency")]
    public string UpsellPriceCurrency { get; init; } = "USD";

    [JsonPropertyName("upsell_cta_text")]
    public string UpsellCtaText { get; init; } = string.Empty;

    [JsonPropertyName("support_url")]
    public string SupportUrl { get; init; } = "https://www.product-vendor.example/support/";

    [JsonPropertyName("user_guide_url")]
    public string UserGuideUrl { get; init; } = string.Empty;

    /// <summary>
    /// Default number of trial uses when the server sends no limit.
    /// </summary>
    [JsonPropertyName("trial_limit")]
    public int TrialLimit { get; init; } = 20;

    /// <summary>
    /// Falls back to the shared path constant from LicensingEndpoints.
    /// </summary>
    [JsonPropertyName("entitlement_status_endpoint")]
    public string EntitlementStatusEndpoint { get; init; } = LicensingEndpoints.EntitlementStatusPath;
}
