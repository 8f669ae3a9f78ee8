using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using MusicCleaner.Core.Scanning;

namespace MusicCleaner;

internal static class ImportPathUtilities
{
    public static string NormalizePathKey(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return string.Empty;
        }

        try
        {
            // GetFullPath resolves relative segments against the current directory, so "a\..\b"
            // and "b" share a key.
            return System.IO.Path.GetFullPath(path.Trim());
        }
        catch
        {
            // Malformed paths fall back to the trimmed text so they still get a key instead of
            // throwing.
            return path.Trim();
        }
    }

    /// <summary>
    /// Keeps the first original spelling of each path, in input order. Paths are compared by full
    /// normalized form without regard to case. Blank paths are dropped.
    /// </summary>
    public static List<string> DistinctByNormalizedPath(IEnumerable<string> paths)
    {
        var results = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in paths)
        {
            var normalized = NormalizePathKey(path);
            if (string.IsNullOrWhiteSpace(normalized) || !seen.Add(normalized))
            {
                continue;
            }

            results.Add(path);
        }

        return results;
    }

    public static List<string> GetDroppedPaths(DragEventArgs e)
    {
        var paths = new List<string>();
        if (!e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            return paths;
        }

        // The FileDrop payload is expected as string[]; any other shape yields an empty list
        // rather than an error.
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] droppedPaths)
        {
            return paths;
        }

        paths.AddRange(droppedPaths);
        return paths;
    }

    public static bool IsSupportedAudioFile(string path)
    {
        return SupportedAudioFileCatalog.IsSupported(path);
    }

    /// <summary>
    /// Groups by the folder under the user profile, otherwise by drive root. Ordering is by count
    /// descending, then name, which keeps ties stable. maxGroups below 1 is treated as 1, and the
    /// rest are folded into "Other N".
    /// </summary>
    public static ImportSourceSummary BuildSourceSummary(IEnumerable<string> paths, int maxGroups = 3)
    {
        var allGroups = paths
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(GetSourceBucketName)
            .GroupBy(name => name, StringComparer.OrdinalIgnoreCase)
            .Select(group => new ImportSourceSummaryItem(group.Key, group.Count()))
            .OrderByDescending(item => item.Count)
            .ThenBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var visibleGroups = Math.Max(1, maxGroups);
        var shownGroups = allGroups.Take(visibleGroups).ToList();
        var otherCount = allGroups.Skip(visibleGroups).Sum(item => item.Count);
        var displayParts = shownGroups.Select(item => $"{item.Name} {item.Count}").ToList();
        if (otherCount > 0)
        {
            displayParts.Add($"Other {otherCount}");
        }

        return new ImportSourceSummary(
            string.Join(", ", displayParts),
            shownGroups,
            otherCount);
    }

    /// <summary>
    /// TotalCount counts every non-blank path, while groups include only paths under recognised
    /// non-library profile folders. Only the top three groups appear in the display text, but all
    /// are counted.
    /// </summary>
    public static NonLibraryAudioSummary BuildNonLibraryAudioSummary(IEnumerable<string> paths)
    {
        var pathList = paths.Where(path => !string.IsNullOrWhiteSpace(path)).ToList();
        var groups = pathList
            .Select(GetNonLibrarySourceName)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .GroupBy(name => name!, StringComparer.OrdinalIgnoreCase)
            .Select(group => new NonLibraryAudioSummaryItem(group.Key, group.Count()))
            .OrderByDescending(group => group.Count)
            .ThenBy(group => group.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var suspiciousCount = groups.Sum(group => group.Count);
        var displayText = string.Join(", ", groups.Take(3).Select(group => $"{group.Name} {group.Count}"));

        return new NonLibraryAudioSummary(pathList.Count, suspiciousCount, displayText, groups);
    }

    /// <summary>
    /// Decides by folder name, by position relative to a "Users" segment, and finally by reparse
    /// point, so links and junctions are not followed into loops or other volumes.
    /// </summary>
    public static bool ShouldSkipAutoScanDirectory(string directoryPath)
    {
        var normalized = directoryPath.TrimEnd(
            System.IO.Path.DirectorySeparatorChar,
            System.IO.Path.AltDirectorySeparatorChar);
        var name = System.IO.Path.GetFileName(normalized);
        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }

        if (AutoScanSkippedDirectoryNames.Contains(name))
        {
            return true;
        }

        if (name.Equals("Windows", StringComparison.OrdinalIgnoreCase)
            || name.Equals("Program Files", StringComparison.OrdinalIgnoreCase)
            || name.Equals("Program Files (x86)", StringComparison.OrdinalIgnoreCase)
            || name.Equals("$Recycle.Bin", StringComparison.OrdinalIgnoreCase)
            || name.Equals("System Volume Information", StringComparison.OrdinalIgnoreCase)
            || name.Equals("Recovery", StringComparison.OrdinalIgnoreCase)
            || name.Equals("Windows.old", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var segments = normalized.Split(
            new[] { System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar },
            StringSplitOptions.RemoveEmptyEntries);
        // Paths with fewer than two segments, such as a drive root, are never skipped by the
        // positional rules below.
        if (segments.Length < 2)
        {
            return false;
        }

        // Checks segments[1] because segments[0] is the drive ("C:"), so this matches only
        // <drive>\ProgramData\Package Cache.
        if (segments.Length >= 3
            && segments[1].Equals("ProgramData", StringComparison.OrdinalIgnoreCase)
            && segments[2].Equals("Package Cache", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var usersIndex = Array.FindIndex(
            segments,
            segment => segment.Equals("Users", StringComparison.OrdinalIgnoreCase));
        // usersIndex + 2 is the folder directly under a user profile, e.g. in
        // C:\Users\name\AppData it is "AppData".
        if (usersIndex >= 0 && usersIndex + 2 < segments.Length)
        {
            var userRootName = segments[usersIndex + 2];
            if (userRootName.Equals("AppData", StringComparison.OrdinalIgnoreCase)
                || userRootName.Equals(".codex", StringComparison.OrdinalIgnoreCase)
                || userRootName.Equals("Local Sites", StringComparison.OrdinalIgnoreCase)
                || userRootName.Equals("plugins", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (userRootName.Equals("Documents", StringComparison.OrdinalIgnoreCase)
                && usersIndex + 3 < segments.Length
                && segments[usersIndex + 3].Equals("Codex", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        // Only Temp and Packages under AppData\Local are matched here; any AppData path is already
        // skipped by the check above, so this adds nothing while that check stays.
        if (usersIndex >= 0
            && usersIndex + 4 < segments.Length
            && segments[usersIndex + 2].Equals("AppData", StringComparison.OrdinalIgnoreCase)
            && segments[usersIndex + 3].Equals("Local", StringComparison.OrdinalIgnoreCase))
        {
            if (segments[usersIndex + 4].Equals("Temp", StringComparison.OrdinalIgnoreCase)
                || segments[usersIndex + 4].Equals("Packages", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        // Runs last because it touches the disk. A path that cannot be read returns false, so it
        // is still visited and later failures are absorbed by the enumerator.
        try
        {
            var attributes = System.IO.File.GetAttributes(directoryPath);
            return attributes.HasFlag(System.IO.FileAttributes.ReparsePoint);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Depth-first walk that yields each folder's files before queuing its subfolders. An
    /// unreadable folder yields nothing and does not stop the walk. Cancellation is checked per
    /// folder and per item and surfaces as an exception during enumeration.
    /// </summary>
    public static IEnumerable<string> EnumerateFilesSafely(
        string folder,
        Action<string>? onFolderVisited = null,
        System.Threading.CancellationToken cancellationToken = default,
        Func<string, bool>? shouldSkipDirectory = null)
    {
        var pending = new Stack<string>();
        pending.Push(folder);

        while (pending.Count > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var current = pending.Pop();
            // The root and queued folders are checked again here, so a predicate passed in also
            // applies to the starting folder.
            if (shouldSkipDirectory?.Invoke(current) is true)
            {
                continue;
            }

            onFolderVisited?.Invoke(current);

            IEnumerable<string> files = Array.Empty<string>();
            IEnumerable<string> directories = Array.Empty<string>();

            try
            {
                // EnumerateFiles is lazy, so an access error raised while iterating, rather than
                // at this call, is not caught by this try.
                files = System.IO.Directory.EnumerateFiles(current);
            }
            catch
            {
                files = Array.Empty<string>();
            }

            foreach (var file in files)
            {
                cancellationToken.ThrowIfCancellationRequested();
                yield return file;
            }

            try
            {
                directories = System.IO.Directory.EnumerateDirectories(current);
            }
            catch
            {
                directories = Array.Empty<string>();
            }

            foreach (var directory in directories)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (shouldSkipDirectory?.Invoke(directory) is true)
                {
                    continue;
                }

                pending.Push(directory);
            }
        }
    }

    /// <summary>
    /// Both the unparsable fallback and an empty root fall into the bucket literally named "Other",
    /// which can share a display label with the overflow entry.
    /// </summary>
    private static string GetSourceBucketName(string path)
    {
        try
        {
            var fullPath = System.IO.Path.GetFullPath(path);
            if (TryGetUserRootDirectory(fullPath, out _, out _, out var userRootDirectory))
            {
                return userRootDirectory;
            }

            var root = System.IO.Path.GetPathRoot(fullPath);
            return string.IsNullOrWhiteSpace(root)
                ? "Other"
                : root.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
        }
        catch
        {
            return "Other";
        }
    }

    /// <summary>
    /// Null means the path does not count as non-library; callers filter these out before grouping.
    /// </summary>
    private static string? GetNonLibrarySourceName(string path)
    {
        try
        {
            var fullPath = System.IO.Path.GetFullPath(path);
            if (!TryGetUserRootDirectory(fullPath, out var segments, out var usersIndex, out var userRootDirectory))
            {
                return null;
            }

            if (userRootDirectory.Equals("AppData", StringComparison.OrdinalIgnoreCase))
            {
                return "AppData";
            }

            if (userRootDirectory.Equals(".codex", StringComparison.OrdinalIgnoreCase))
            {
                return "Codex cache";
            }

            if (userRootDirectory.Equals("plugins", StringComparison.OrdinalIgnoreCase))
            {
                return "Plugins";
            }

            if (userRootDirectory.Equals("Local Sites", StringComparison.OrdinalIgnoreCase))
            {
                return "Local Sites";
            }

            if (userRootDirectory.Equals("Documents", StringComparison.OrdinalIgnoreCase)
                && usersIndex + 3 < segments.Length
                && segments[usersIndex + 3].Equals("Codex", StringComparison.OrdinalIgnoreCase))
            {
                return "Codex documents";
            }

            if (userRootDirectory.Equals("Desktop", StringComparison.OrdinalIgnoreCase)
                && usersIndex + 3 < segments.Length
                && segments[usersIndex + 3].Equals("Projects", StringComparison.OrdinalIgnoreCase))
            {
                return "Project folders";
            }

            return null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// segments excludes empty entries, so a leading separator or a doubled one does not shift the
    /// indexes. False means no "Users" segment exists with two segments after it; the first match
    /// is used.
    /// </summary>
    private static bool TryGetUserRootDirectory(
        string fullPath,
        out string[] segments,
        out int usersIndex,
        out string userRootDirectory)
    {
        segments = fullPath.Split(
            new[] { System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar },
            StringSplitOptions.RemoveEmptyEntries);
        usersIndex = Array.FindIndex(
            segments,
            segment => segment.Equals("Users", StringComparison.OrdinalIgnoreCase));
        if (usersIndex < 0 || usersIndex + 2 >= segments.Length)
        {
            userRootDirectory = string.Empty;
            return false;
        }

        userRootDirectory = segments[usersIndex + 2];
        return true;
    }

    private static readonly HashSet<string> AutoScanSkippedDirectoryNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ".codex",
        ".git",
        ".hg",
        ".svn",
        ".vs",
        ".vscode",
        "__pycache__",
        "bin",
        "node_modules",
        "obj"
    };
}

internal sealed record ImportSourceSummary(
    string DisplayText,
    IReadOnlyList<ImportSourceSummaryItem> Groups,
    int OtherCount);

internal sealed record ImportSourceSummaryItem(string Name, int Count);

internal sealed record NonLibraryAudioSummary(
    int TotalCount,
    int SuspiciousCount,
    string DisplayText,
    IReadOnlyList<NonLibraryAudioSummaryItem> Groups)
{
    /// <summary>
    /// Warns only with at least 10 suspicious files making up at least 10% of the total; e.g. 12 of
    /// 100 warns, 12 of 200 does not. The TotalCount == 0 branch can only matter if SuspiciousCount
    /// exceeds it, which BuildNonLibraryAudioSummary never produces.
    /// </summary>
    public bool ShouldWarn => SuspiciousCount >= 10 && (TotalCount == 0 || SuspiciousCount * 100 >= TotalCount * 10);
}

internal sealed record NonLibraryAudioSummaryItem(string Name, int Count);
