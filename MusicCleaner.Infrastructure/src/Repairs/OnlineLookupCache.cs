/*
 * Memoizes async lookup results per string key, in memory and optionally in a JSON file under
 * local application data. GetOrAddAsync loads the file once, trims, then stores one lazily started
 * task per key, so concurrent callers with the same key share a single factory call. Non-null and
 * null results expire after separate TTLs, and a failed or expired entry is removed so the next
 * pass or call runs the factory again. Newly created results rewrite the file with every
 * completed, unexpired entry. Each instance registers its in-memory reset with
 * OnlineLookupCacheMaintenance.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;

namespace MusicCleaner.Infrastructure.Repairs;

internal sealed class OnlineLookupCache<T> where T : class
{
    /// <summary>
    /// Every closed generic type computes the same directory, which is also the one
    /// OnlineLookupCacheMaintenance deletes *.json files from.
    /// </summary>
    public static string CacheDirectoryPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "MusicCleaner",
        "OnlineLookupCache");

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = false
    };

    /// <summary>
    /// Never below 16: passing 5 gives a cap of 16.
    /// </summary>
    private readonly int _maxEntries;
    private readonly TimeSpan _successTtl;
    private readonly TimeSpan _missingTtl;
    private readonly string? _diskCachePath;
    /// <summary>
    /// Set before the file is read, so a missing or unreadable file is not retried until
    /// ClearInMemory resets it.
    /// </summary>
    private bool _loadedFromDisk;
    private readonly ConcurrentDictionary<string, Lazy<Task<CacheEntry>>> _entries = new(StringComparer.Ordinal);
    private readonly object _diskGate = new();

    public OnlineLookupCache(int maxEntries, TimeSpan successTtl, TimeSpan missingTtl, string? diskCacheName = null)
    {
        _maxEntries = Math.Max(16, maxEntries);
        _successTtl = successTtl;
        _missingTtl = missingTtl;
        // A blank name keeps the cache in memory only, because both disk methods return early on a
        // blank path.
        _diskCachePath = string.IsNullOrWhiteSpace(diskCacheName)
            ? null
            : Path.Combine(CacheDirectoryPath, SanitizeFileName(diskCacheName) + ".json");
        OnlineLookupCacheMaintenance.RegisterInMemoryCache(ClearInMemory);
    }

    public async Task<T?> GetOrAddAsync(
        string key,
        Func<CancellationToken, Task<T?>> factory,
        CancellationToken cancellationToken)
    {
        // Blank keys bypass the cache: the factory runs on every call and nothing is stored.
        if (string.IsNullOrWhiteSpace(key))
        {
            return await factory(cancellationToken);
        }

        // The loop repeats only when the entry found had expired, so the next pass inserts and
        // awaits a fresh one.
        while (true)
        {
            LoadFromDiskIfNeeded();
            TrimIfNeeded();

            var created = false;
            // created marks that a new entry was inserted, so hits from memory or the loaded file
            // do not rewrite the file.
            var lazy = _entries.GetOrAdd(key, _ =>
            {
                created = true;
                return new Lazy<Task<CacheEntry>>(
                    () => CreateEntryAsync(factory, cancellationToken),
                    LazyThreadSafetyMode.ExecutionAndPublication);
            });

            CacheEntry entry;
            try
            {
                entry = await lazy.Value;
            }
            catch
            {
                // Removing only the pair holding this exact Lazy leaves alone any replacement
                // another caller inserted, and the next call reruns the factory.
                _entries.TryRemove(new KeyValuePair<string, Lazy<Task<CacheEntry>>>(key, lazy));
                throw;
            }

            // A long-lived entry can expire here. For example, with a one-hour successTtl, a value
            // created two hours ago is dropped and recomputed.
            if (!entry.IsExpired(DateTimeOffset.UtcNow, _successTtl, _missingTtl))
            {
                if (created)
                {
                    SaveToDisk();
                }

                return entry.Value;
            }

            _entries.TryRemove(new KeyValuePair<string, Lazy<Task<CacheEntry>>>(key, lazy));
            SaveToDisk();
        }
    }

    private async Task<CacheEntry> CreateEntryAsync(
        Func<CancellationToken, Task<T?>> factory,
        CancellationToken cancellationToken)
    {
        // The timestamp is taken after the factory finishes, so the TTL counts from when the value
        // arrived.
        var value = await factory(cancellationToken);
        return new CacheEntry(value, DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Resetting the flag makes the next GetOrAddAsync reload whatever file remains.
    /// </summary>
    private void ClearInMemory()
    {
        _entries.Clear();
        _loadedFromDisk = false;
    }

    /// <summary>
    /// Over the cap, all entries are dropped rather than the oldest, and the save then writes an
    /// empty list. With a cap of 16, a 17th entry empties the cache.
    /// </summary>
    private void TrimIfNeeded()
    {
        if (_entries.Count <= _maxEntries)
        {
            return;
        }

        _entries.Clear();
        SaveToDisk();
    }

    private void LoadFromDiskIfNeeded()
    {
        // Fast path without the lock; the flag is rechecked under it so only one thread reads the
        // file.
        if (_loadedFromDisk || string.IsNullOrWhiteSpace(_diskCachePath))
        {
            return;
        }

        lock (_diskGate)
        {
            if (_loadedFromDisk)
            {
                return;
            }

            _loadedFromDisk = true;
            try
            {
                if (!File.Exists(_diskCachePath))
                {
                    return;
                }

                // Any read or parse failure falls to the empty catch, which keeps whatever entries
                // were already added.
                var document = JsonSerializer.Deserialize<DiskCacheDocument<T>>(File.ReadAllText(_diskCachePath), JsonOptions);
                if (document?.Entries is null)
                {
                    return;
                }

                var now = DateTimeOffset.UtcNow;
                foreach (var item in document.Entries)
                {
                    if (string.IsNullOrWhiteSpace(item.Key))
                    {
                        continue;
                    }

                    // Stored timestamps are kept, so TTLs continue across runs and entries already
                    // expired are skipped.
                    var entry = new CacheEntry(item.Value, item.CreatedAt);
                    if (entry.IsExpired(now, _successTtl, _missingTtl))
                    {
                        continue;
                    }

                    // TryAdd keeps an in-memory entry already present for the key over the stored
                    // one.
                    _entries.TryAdd(item.Key, new Lazy<Task<CacheEntry>>(
                        () => Task.FromResult(entry),
                        LazyThreadSafetyMode.ExecutionAndPublication));
                }
            }
            catch
            {
            }
        }
    }

    private void SaveToDisk()
    {
        if (string.IsNullOrWhiteSpace(_diskCachePath))
        {
            return;
        }

        lock (_diskGate)
        {
            try
            {
                var now = DateTimeOffset.UtcNow;
                var entries = new List<DiskCacheItem<T>>();
                foreach (var pair in _entries)
                {
                    // Lookups not yet started, still running or failed are skipped, so saving
                    // never waits on a pending task.
                    if (!pair.Value.IsValueCreated || !pair.Value.Value.IsCompletedSuccessfully)
                    {
                        continue;
                    }

                    var entry = pair.Value.Value.Result;
                    if (entry.IsExpired(now, _successTtl, _missingTtl))
                    {
                        continue;
                    }
                    entries.Add(new DiskCacheItem<T>
                    {
                        Key = pair.Key,
                        Value = entry.Value,
                        CreatedAt = entry.CreatedAt
                    });
                }

                if (entries.Count > _maxEntries)
                {
                    // Over the cap, the newest entries by CreatedAt are kept.
                    entries = entries.OrderByDescending(item => item.CreatedAt).Take(_maxEntries).ToList();
                }

                // The whole file is rewritten on each save, and write errors are swallowed by the
                // catch below.
                Directory.CreateDirectory(Path.GetDirectoryName(_diskCachePath)!);
                File.WriteAllText(_diskCachePath, JsonSerializer.Serialize(new DiskCacheDocument<T> { Entries = entries }, JsonOptions));
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Each invalid file-name character becomes '-'. If the result is blank, T's type name is used
    /// instead.
    /// </summary>
    private static string SanitizeFileName(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var sanitized = new string(value.Select(character => invalid.Contains(character) ? '-' : character).ToArray());
        return string.IsNullOrWhiteSpace(sanitized) ? typeof(T).Name : sanitized;
    }

    private sealed record CacheEntry(T? Value, DateTimeOffset CreatedAt)
    {
        public bool IsExpired(DateTimeOffset now, TimeSpan successTtl, TimeSpan missingTtl)
        {
            // A zero or negative TTL means never expire. For example, with a 10-minute missingTtl,
            // a null value created 11 minutes ago is expired.
            var ttl = Value is null ? missingTtl : successTtl;
            return ttl > TimeSpan.Zero && now - CreatedAt > ttl;
        }
    }

    private sealed class DiskCacheDocument<TValue> where TValue : class
    {
        public List<DiskCacheItem<TValue>> Entries { get; set; } = new();
    }

    private sealed class DiskCacheItem<TValue> where TValue : class
    {
        public string Key { get; set; } = string.Empty;
        public TValue? Value { get; set; }
        public DateTimeOffset CreatedAt { get; set; }
    }
}
