/*
 * Maps the JSON body of an entitlement status reply onto properties through explicit
 * snake-case-free property names, including usage counts and an optional nested license policy.
 * Remaining and Limit are nullable, so a reply that omits them or sends null stays distinguishable
 * from zero, while Used falls back to zero.
 */
using System.Text.Json.Serialization;

namespace MusicCleaner.Infrastructure.Licensing;

internal sealed class LicenseEntitlementStatus
{
    [JsonPropertyName("success")]
    public bool Success { get; init; }

    [JsonPropertyName("state")]
    public string State { get; init; } = string.Empty;

    [JsonPropertyName("licensed")]
    public bool Licensed { get; init; }

    [JsonPropertyName("message")]
    public string Message { get; init; } = string.Empty;

    [JsonPropertyName("code")]
    public string Code { get; init; } = string.Empty;

    [JsonPropertyName("used")]
    public int Used { get; init; }

    [JsonPropertyName("remaining")]
    public int? Remaining { get; init; }

    [JsonPropertyName("limit")]
    public int? Limit { get; init; }

    /// <summary>
    /// Null when the reply carries no license object; callers must check before reading policy
    /// values.
    /// </summary>
    [JsonPropertyName("license")]
    public LicensePolicySnapshot? License { get; init; }
}
