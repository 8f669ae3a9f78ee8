/*
 * Keeps MusicFileRecord lists free of duplicate or stale file paths, and replaces records by path.
 * Every comparison uses NormalizePathKey, which gives the full path, or the trimmed text if
 * Path.GetFullPath throws, compared case-insensitively. A relative path and its absolute form, or
 * two spellings that differ only in case, therefore count as the same file. Records with blank
 * paths are never matched and are skipped when removing duplicates. The methods that change a list
 * walk it backwards so that RemoveAt does not shift indices they have not visited yet.
 */
using MusicCleaner.Core.Models;

namespace MusicCleaner;

internal static class LibraryRecordPathHelper
{
    /// <summary>
    /// Keeps the first record for each path in input order. Records with blank paths are left out
    /// of the result.
    /// </summary>
    public static List<MusicFileRecord> BuildUniqueRecordList(IEnumerable<MusicFileRecord> records)
    {
        ArgumentNullException.ThrowIfNull(records);

        var uniqueRecords = new List<MusicFileRecord>();
        var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (MusicFileRecord record in records)
        {
            string? normalized = NormalizePathKey(record.FilePath);
            if (string.IsNullOrWhiteSpace(normalized) || !seenPaths.Add(normalized))
            {
                continue;
            }

            uniqueRecords.Add(record);
        }

        return uniqueRecords;
    }

    /// <summary>
    /// Removes every record whose path matches either the original path or the updated record's
    /// path, then inserts the updated record at the lowest index removed. Example: [A, B, C] with
    /// original path B and an updated record at C's path removes C, then B, and gives [A, updated].
    /// If nothing matches, the record is appended. Returns the number of records removed.
    /// </summary>
    public static int ReplaceRecordByPath(IList<MusicFileRecord> records, string? originalPath, MusicFileRecord updatedRecord)
    {
        ArgumentNullException.ThrowIfNull(records);
        ArgumentNullException.ThrowIfNull(updatedRecord);

        int insertIndex = records.Count;
        int removed = 0;

        for (int i = records.Count - 1; i >= 0; i--)
        {
            string currentPath = records[i].FilePath;
            if (!IsSamePath(currentPath, originalPath) && !IsSamePath(currentPath, updatedRecord.FilePath))
            {
                continue;
            }

            insertIndex = Math.Min(insertIndex, i);
            records.RemoveAt(i);
            removed++;
        }

        // With no removals, insertIndex is still the original Count, so the record is appended.
        // Otherwise it is the smallest removed index, which stays within the shrunken list.
        records.Insert(Math.Clamp(insertIndex, 0, records.Count), updatedRecord);
        return removed;
    }

    /// <summary>
    /// Removes only records with a non-blank path for which File.Exists returns false. Records with
    /// blank paths are kept.
    /// </summary>
    public static int RemoveMissingFileRecords(IList<MusicFileRecord> records)
    {
        ArgumentNullException.ThrowIfNull(records);

        int removed = 0;
        for (int i = records.Count - 1; i >= 0; i--)
        {
            string path = records[i].FilePath;
            if (string.IsNullOrWhiteSpace(path) || File.Exists(path))
            {
                continue;
            }

            records.RemoveAt(i);
            removed++;
        }

        return removed;
    }

    /// <summary>
    /// Walking backwards, the first path added to seenPaths is the last occurrence in the list, so
    /// this keeps the last duplicate, unlike BuildUniqueRecordList. Example: [X at "a.mp3", Y at
    /// "A.MP3"] keeps Y. The paths stored in the records are not rewritten.
    /// </summary>
    public static int NormalizeUniqueFilePaths(IList<MusicFileRecord> records)
    {
        ArgumentNullException.ThrowIfNull(records);

        var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int removed = 0;
        for (int i = records.Count - 1; i >= 0; i--)
        {
            string? normalized = NormalizePathKey(records[i].FilePath);
            if (string.IsNullOrWhiteSpace(normalized) || seenPaths.Add(normalized))
            {
                continue;
            }

            records.RemoveAt(i);
            removed++;
        }

        return removed;
    }

    /// <summary>
    /// Maps each normalized full path to the first record that has it. Lookups must use the same
    /// normalized form.
    /// </summary>
    public static Dictionary<string, MusicFileRecord> BuildFirstRecordMap(IReadOnlyList<MusicFileRecord> records)
    {
        ArgumentNullException.ThrowIfNull(records);

        var byPath = new Dictionary<string, MusicFileRecord>(StringComparer.OrdinalIgnoreCase);
        foreach (MusicFileRecord record in records)
        {
            string? normalized = NormalizePathKey(record.FilePath);
            if (string.IsNullOrWhiteSpace(normalized) || byPath.ContainsKey(normalized))
            {
                continue;
            }

            byPath[normalized] = record;
        }

        return byPath;
    }

    /// <summary>
    /// A blank path on either side never counts as a match, so two records with blank paths are not
    /// treated as the same file.
    /// </summary>
    private static bool IsSamePath(string? left, string? right)
    {
        string? leftKey = NormalizePathKey(left);
        string? rightKey = NormalizePathKey(right);
        return !string.IsNullOrWhiteSpace(leftKey)
            && !string.IsNullOrWhiteSpace(rightKey)
            && string.Equals(leftKey, rightKey, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Any exception from Path.GetFullPath, such as one caused by invalid characters, falls back to
    /// the trimmed input, so a key is always produced for non-blank text.
    /// </summary>
    private static string? NormalizePathKey(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        try
        {
            return Path.GetFullPath(path.Trim());
        }
        catch
        {
            return path.Trim();
        }
    }
}
