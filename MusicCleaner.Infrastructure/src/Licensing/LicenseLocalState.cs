/*
 * Immutable snapshot of what the app keeps locally about a license: the email and key, activation
 * and validation timestamps, the last message, and trial usage counters with their last sync time.
 */
using System;

namespace MusicCleaner.Infrastructure.Licensing;

internal sealed class LicenseLocalState
{
    public string Email { get; init; } = string.Empty;
    public string LicenseKey { get; init; } = string.Empty;
    public bool IsActivated { get; init; }
    /// <summary>
    /// The nullable timestamps stay null until the matching event has been recorded.
    /// </summary>
    public DateTimeOffset? ActivatedAtUtc { get; init; }
    public DateTimeOffset? LastValidatedAtUtc { get; init; }
    public string LastMessage { get; init; } = string.Empty;
    public int TrialUsed { get; init; }
    public int TrialRemaining { get; init; }
    public int TrialLimit { get; init; }
    public DateTimeOffset? TrialLastSyncedAtUtc { get; init; }
}
