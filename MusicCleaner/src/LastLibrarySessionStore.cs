/*
 * Keeps the file list from the last library scan as JSON in the user's local application data
 * folder, and reads it back. Save drops blank and duplicate paths, sorts them case-insensitively,
 * and rewrites the file only when the stored JSON text differs. If the source and paths are
 * unchanged, the earlier timestamp is kept. A null or empty scan deletes the file instead. Load
 * returns the shared Empty instance when the file is missing, unreadable or has no paths, and
 * file-system errors are swallowed throughout.
 */
using MusicCleaner.Core.Models;
using System.IO;
using System.Text.Json;

namespace MusicCleaner;

internal sealed class LastLibrarySessionStore
{
    /// <summary>
    /// Compact output is used for every write, so the text comparison in Save sees identical
    /// strings for identical sessions.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };

    private readonly string _filePath;

    public LastLibrarySessionStore()
        : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MusicCleaner", "last-library-session.json"))
    {
    }

    /// <summary>
    /// Lets the store work against any file path instead of the per-user default.
    /// </summary>
    internal LastLibrarySessionStore(string filePath) => _filePath = filePath;

    public LastLibrarySession Load()
    {
        if (!TryLoadSavedSession(out LastLibrarySession? saved, out string? _)
            || saved is null
            || saved.FilePaths is not { Count: > 0 })
        {
            // The same Empty object is returned on every miss, so all callers share it.
            return LastLibrarySession.Empty;
        }

        return saved;
    }

    public void Save(ScanResult? scanResult)
    {
        if (scanResult is null || scanResult.Files.Count == 0)
        {
            Clear();
            return;
        }

        // Example: paths "B.mp3", "a.mp3", "A.MP3" and " " give ["a.mp3", "B.mp3"], because
        // Distinct keeps the first casing it sees and the blank entry is dropped.
        LastLibrarySession session = new()
        {
            SourcePath = scanResult.SourcePath,
            SavedAtUtc = DateTimeOffset.UtcNow,
            FilePaths = scanResult.Files
                .Select(record => record.FilePath)
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                .ToList(),
        };

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
            if (TryLoadSavedSession(out LastLibrarySession? existing, out string? existingJson)
                && existing is not null
                && IsSameSession(existing, session))
            {
                // Reusing the stored timestamp means an unchanged library serializes to the same
                // text as the file, so nothing is written.
                session.SavedAtUtc = existing.SavedAtUtc;
                string serialized = JsonSerializer.Serialize(session, JsonOptions);
                if (string.Equals(existingJson, serialized, StringComparison.Ordinal))
                {
                    return;
                }

                // This write is reached when source and paths match only case-insensitively, for
                // example when a path's casing changed, because the texts then differ.
                File.WriteAllText(_filePath, serialized);
                return;
            }

            File.WriteAllText(_filePath, JsonSerializer.Serialize(session, JsonOptions));
        }
        catch
        {
        }
    }

    public void Clear()
    {
        try
        {
            if (File.Exists(_filePath))
            {
                File.Delete(_filePath);
            }
        }
        catch
        {
        }
    }

    private bool TryLoadSavedSession(out LastLibrarySession? saved, out string? json)
    {
        saved = null;
        json = null;
        try
        {
            if (!File.Exists(_filePath))
            {
                return false;
            }

            json = File.ReadAllText(_filePath);
            saved = JsonSerializer.Deserialize<LastLibrarySession>(json, JsonOptions);
            return saved is not null;
        }
        catch
        {
            saved = null;
            json = null;
            return false;
        }
    }

    /// <summary>
    /// SourcePath must match exactly, while the path lists must match in order ignoring case. Save
    /// always writes them sorted, so their orders line up.
    /// </summary>
    private static bool IsSameSession(LastLibrarySession saved, LastLibrarySession current)
        => string.Equals(saved.SourcePath, current.SourcePath, StringComparison.Ordinal)
           && saved.FilePaths.SequenceEqual(current.FilePaths, StringComparer.OrdinalIgnoreCase);
}

internal sealed class LastLibrarySession
{
    public static LastLibrarySession Empty { get; } = new();

    public string SourcePath { get; set; } = string.Empty;

    public List<string> FilePaths { get; set; } = [];

    public DateTimeOffset? SavedAtUtc { get; set; }
}
