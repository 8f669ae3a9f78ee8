/*
 * Wraps HttpClient GET calls with per-provider pacing and a single retry. Each provider listed in
 * Gates queues its callers through a RequestGate that spaces request starts by a minimum interval,
 * while unlisted providers go straight through. A cancellation that the caller did not request is
 * treated as a timeout: the request is retried once after two seconds, and a second one is
 * rethrown. For MusicBrainz, a 503 response or a final timeout starts a three-minute cooldown in
 * which calls throw before any request is sent. All state is static and shared process-wide.
 */
using System.Net;

namespace MusicCleaner.Infrastructure.Repairs;

internal static class OnlineRequestThrottle
{
    /// <summary>
    /// Two attempts means the original request plus one retry.
    /// </summary>
    private const int MaxAttempts = 2;
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan MusicBrainzCooldown = TimeSpan.FromMinutes(3);
    /// <summary>
    /// MinValue means available; the cooldown is active while the current time is earlier than this
    /// value.
    /// </summary>
    private static DateTimeOffset _musicBrainzUnavailableUntilUtc = DateTimeOffset.MinValue;

    /// <summary>
    /// Intervals are gaps between request starts. For example, 3100 ms for iTunes allows about 19
    /// starts per minute.
    /// </summary>
    private static readonly IReadOnlyDictionary<OnlineLookupProvider, RequestGate> Gates =
        new Dictionary<OnlineLookupProvider, RequestGate>
        {
            [OnlineLookupProvider.Itunes] = new(TimeSpan.FromMilliseconds(3100)),
            [OnlineLookupProvider.MusicBrainz] = new(TimeSpan.FromMilliseconds(1100)),
            [OnlineLookupProvider.Deezer] = new(TimeSpan.FromMilliseconds(750)),
            [OnlineLookupProvider.CoverArtArchive] = new(TimeSpan.FromMilliseconds(500)),
            [OnlineLookupProvider.CoverImage] = new(TimeSpan.FromMilliseconds(500)),
            [OnlineLookupProvider.Lrclib] = new(TimeSpan.FromMilliseconds(500)),
            [OnlineLookupProvider.Netease] = new(TimeSpan.FromMilliseconds(1000)),
            [OnlineLookupProvider.Generic] = new(TimeSpan.FromMilliseconds(1000)),
            // AcoustID allows three requests a second.
            [OnlineLookupProvider.AcoustId] = new(TimeSpan.FromMilliseconds(334))
        };

    public static async Task<HttpResponseMessage> GetAsync(
        HttpClient client,
        OnlineLookupProvider provider,
        string url,
        CancellationToken cancellationToken)
    {
        // Non-success status codes come back as responses, not exceptions, so only the MusicBrainz
        // 503 check below looks at them.
        return await ExecuteWithRetryAsync(provider, cancellationToken, async token =>
            await client.GetAsync(url, token));
    }

    public static async Task<byte[]> GetByteArrayAsync(
        HttpClient client,
        OnlineLookupProvider provider,
        string url,
        CancellationToken cancellationToken)
    {
        // GetByteArrayAsync throws HttpRequestException on a non-success status, which this loop
        // does not catch, so such failures are not retried.
        return await ExecuteWithRetryAsync(provider, cancellationToken, async token =>
            await client.GetByteArrayAsync(url, token));
    }

    private static async Task<T> ExecuteWithRetryAsync<T>(
        OnlineLookupProvider provider,
        CancellationToken cancellationToken,
        Func<CancellationToken, Task<T>> requestFactory)
    {
        // The cooldown is checked once per call, before any waiting.
        ThrowIfTemporarilyUnavailable(provider);

        for (var attempt = 1; ; attempt++)
        {
            // Every attempt, including the retry, waits its turn at the gate.
            await WaitAsync(provider, cancellationToken);

            try
            {
                var result = await requestFactory(cancellationToken);
                if (provider == OnlineLookupProvider.MusicBrainz
                    && result is HttpResponseMessage response
                    && response.StatusCode == HttpStatusCode.ServiceUnavailable)
                {
                    // The 503 response is still returned to the caller, but it starts the
                    // MusicBrainz cooldown.
                    MarkTemporarilyUnavailable(provider);
                }

                return result;
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested && attempt < MaxAttempts)
            {
                // The first timeout waits two seconds and tries again. Cancellation requested by
                // the caller fails both filters and propagates unchanged.
                await Task.Delay(RetryDelay, cancellationToken);
                continue;
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // A timeout on the last attempt starts the cooldown before being rethrown.
                MarkTemporarilyUnavailable(provider);
                throw;
            }
        }
    }

    private static void ThrowIfTemporarilyUnavailable(OnlineLookupProvider provider)
    {
        if (provider != OnlineLookupProvider.MusicBrainz)
        {
            return;
        }

        if (DateTimeOffset.UtcNow < _musicBrainzUnavailableUntilUtc)
        {
            throw new HttpRequestException("MusicBrainz is temporarily unavailable after a recent timeout or 503 response.");
        }
    }

    private static void MarkTemporarilyUnavailable(OnlineLookupProvider provider)
    {
        if (provider == OnlineLookupProvider.MusicBrainz)
        {
            // A timeout at time t makes MusicBrainz calls throw until t plus three minutes. A
            // later mark extends the window.
            _musicBrainzUnavailableUntilUtc = DateTimeOffset.UtcNow + MusicBrainzCooldown;
        }
    }

    private static Task WaitAsync(OnlineLookupProvider provider, CancellationToken cancellationToken)
    {
        return Gates.TryGetValue(provider, out var gate)
            ? gate.WaitAsync(cancellationToken)
            : Task.CompletedTask;
    }

    private sealed class RequestGate
    {
        private readonly TimeSpan _minimumInterval;
        private readonly SemaphoreSlim _semaphore = new(1, 1);
        private DateTimeOffset _nextAllowedAtUtc = DateTimeOffset.MinValue;

        public RequestGate(TimeSpan minimumInterval)
        {
            _minimumInterval = minimumInterval;
        }

        public async Task WaitAsync(CancellationToken cancellationToken)
        {
            // The one-slot semaphore queues callers, so each computes its delay from the time set
            // by the caller before it.
            await _semaphore.WaitAsync(cancellationToken);
            try
            {
                var now = DateTimeOffset.UtcNow;
                if (_nextAllowedAtUtc > now)
                {
                    // The delay runs while the slot is held, so later callers queue behind it. If
                    // cancellation interrupts it, the finally block releases the slot without
                    // moving the time.
                    await Task.Delay(_nextAllowedAtUtc - now, cancellationToken);
                }

                // The next start time is measured from when this caller is released. With 1100 ms,
                // a caller released at t lets the next go at t+1100, so one arriving at t+200
                // waits 900 ms.
                _nextAllowedAtUtc = DateTimeOffset.UtcNow + _minimumInterval;
            }
            finally
            {
                _semaphore.Release();
            }
        }
    }
}
