/*
 * Clears every online lookup cache. Each OnlineLookupCache registers a callback that empties its
 * memory and forces a reload from disk. ClearPersistentCache runs those callbacks, deletes the
 * shared directory's top-level *.json files, and reports whether any file was removed.
 */
namespace MusicCleaner.Infrastructure.Repairs;

public static class OnlineLookupCacheMaintenance
{
    private static readonly object Gate = new();
    private static readonly List<Action> InMemoryClearActions = [];

    internal static void RegisterInMemoryCache(Action clearAction)
    {
        lock (Gate)
        {
            InMemoryClearActions.Add(clearAction);
        }
    }

    public static bool ClearPersistentCache()
    {
        ClearInMemoryCaches();

        // The type argument does not matter, because the path is built the same way for every T.
        var cacheDirectory = OnlineLookupCache<object>.CacheDirectoryPath;
        if (!Directory.Exists(cacheDirectory))
        {
            return false;
        }

        var removedAny = false;
        // A file that cannot be deleted is skipped. The method returns false when the directory is
        // missing or nothing was deleted.
        foreach (var cachePath in Directory.EnumerateFiles(cacheDirectory, "*.json", SearchOption.TopDirectoryOnly))
        {
            try
            {
                File.Delete(cachePath);
                removedAny = true;
            }
            catch
            {
            }
        }

        return removedAny;
    }

    private static void ClearInMemoryCaches()
    {
        Action[] clearActions;
        lock (Gate)
        {
            // The snapshot lets callbacks run outside the lock, and one callback throwing does not
            // stop the rest.
            clearActions = InMemoryClearActions.ToArray();
        }

        foreach (var clearAction in clearActions)
        {
            try
            {
                clearAction();
            }
            catch
            {
            }
        }
    }
}
