namespace MusicCleaner;

/// <summary>
/// Coalesces repair progress updates so a fast run does not flood the UI thread: only the latest
/// update is kept, and it is applied at most once per interval through the dispatch callback. The
/// last update of a run is never dropped, only delayed. Queue may be called from any thread.
/// </summary>
internal sealed class CleanupProgressDispatchService
{
    private readonly object _syncRoot = new();
    private readonly TimeSpan _minimumInterval;
    private CleanupProgressUpdate? _pendingUpdate;
    private bool _flushScheduled;
    private long _generation;
    private DateTime _lastFlushUtc = DateTime.MinValue;

    public CleanupProgressDispatchService()
        : this(TimeSpan.FromMilliseconds(100))
    {
    }

    public CleanupProgressDispatchService(TimeSpan minimumInterval)
    {
        _minimumInterval = minimumInterval;
    }

    public void Queue(CleanupProgressUpdate update, Func<Action, Task> dispatch, Action<CleanupProgressUpdate> apply)
    {
        long generation;
        TimeSpan delay;
        lock (_syncRoot)
        {
            _pendingUpdate = update;
            if (_flushScheduled)
            {
                return;
            }

            _flushScheduled = true;
            generation = _generation;
            var wait = _lastFlushUtc + _minimumInterval - DateTime.UtcNow;
            delay = wait > TimeSpan.Zero ? wait : TimeSpan.Zero;
        }

        _ = FlushAsync(generation, delay, dispatch, apply);
    }

    /// <summary>
    /// Drops any queued update; a flush already on its way applies nothing, so a finished run's
    /// progress never lands on the next one.
    /// </summary>
    public void Reset()
    {
        lock (_syncRoot)
        {
            _generation++;
            _pendingUpdate = null;
            _flushScheduled = false;
            _lastFlushUtc = DateTime.MinValue;
        }
    }

    private async Task FlushAsync(long generation, TimeSpan delay, Func<Action, Task> dispatch, Action<CleanupProgressUpdate> apply)
    {
        try
        {
            if (delay > TimeSpan.Zero)
            {
                await Task.Delay(delay).ConfigureAwait(false);
            }

            await dispatch(() =>
            {
                CleanupProgressUpdate? update;
                lock (_syncRoot)
                {
                    if (generation != _generation)
                    {
                        return;
                    }

                    update = _pendingUpdate;
                    _pendingUpdate = null;
                    _flushScheduled = false;
                    _lastFlushUtc = DateTime.UtcNow;
                }

                if (update is not null)
                {
                    apply(update);
                }
            }).ConfigureAwait(false);
        }
        catch
        {
            // The dispatcher is gone (the window closed); let a later Queue schedule again.
            lock (_syncRoot)
            {
                if (generation == _generation)
                {
                    _flushScheduled = false;
                }
            }
        }
    }
}
