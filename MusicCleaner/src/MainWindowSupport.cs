/*
 * Works out, for a chain of quick-repair results, the path a file ended up at and the path it
 * started from, and restamps results with those paths; it also keeps a capped, most-recent-first
 * list of imported paths in a text file. Path comparisons throughout ignore case. The resolver's
 * two normalizers give back the same result object when nothing needs to change, and otherwise
 * build a new one.
 */
using MusicCleaner.Core.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MusicCleaner
{
    internal static class QuickRepairSessionPathResolver
    {
        /// <summary>
        /// Walks the entries in order and keeps the last non-blank path, taking TargetFilePath over
        /// FilePath. For example, entry A (no target, FilePath "a.mp3") then entry B (target
        /// "b.mp3") gives "b.mp3". An entry whose two paths are both blank leaves the earlier value
        /// in place, and no usable entry at all gives an empty string.
        /// </summary>
        public static string ResolveFinalFilePath(IEnumerable<QuickRepairExecutionEntry> entries)
        {
            var finalFilePath = string.Empty;

            foreach (var entry in entries)
            {
                var currentPath = string.IsNullOrWhiteSpace(entry.Result.TargetFilePath)
                    ? entry.Result.FilePath
                    : entry.Result.TargetFilePath!;

                if (!string.IsNullOrWhiteSpace(currentPath))
                {
                    finalFilePath = currentPath;
                }
            }

            return finalFilePath;
        }

        /// <summary>
        /// A result's own OriginalFilePath wins; the root path is used only when that is blank.
        /// </summary>
        public static string ResolveOriginalFilePath(string rootOriginalFilePath, RepairExecutionItemResult result)
        {
            if (!string.IsNullOrWhiteSpace(result.OriginalFilePath))
            {
                return result.OriginalFilePath;
            }

            return rootOriginalFilePath;
        }

        /// <summary>
        /// A blank finalFilePath means there is nothing to apply, so the result is returned
        /// unchanged.
        /// </summary>
        public static RepairExecutionItemResult NormalizeResultPath(RepairExecutionItemResult result, string finalFilePath)
        {
            if (string.IsNullOrWhiteSpace(finalFilePath))
            {
                return result;
            }

            // The path to compare is TargetFilePath when it is set and FilePath otherwise, the
            // same choice ResolveFinalFilePath makes.
            if ((!string.IsNullOrWhiteSpace(result.TargetFilePath) &&
                 string.Equals(result.TargetFilePath, finalFilePath, StringComparison.OrdinalIgnoreCase)) ||
                (string.IsNullOrWhiteSpace(result.TargetFilePath) &&
                 string.Equals(result.FilePath, finalFilePath, StringComparison.OrdinalIgnoreCase)))
            {
                return result;
            }

            // Only FilePath is replaced. FileName is taken from the final path just when there is
            // no TargetFilePath, and TargetFilePath itself is left as it was.
            return new RepairExecutionItemResult
            {
                FilePath = finalFilePath,
                TargetFilePath = result.TargetFilePath,
                OriginalFilePath = result.OriginalFilePath,
                FileName = string.IsNullOrWhiteSpace(result.TargetFilePath) ? Path.GetFileName(finalFilePath) : result.FileName,
                Status = result.Status,
                Message = result.Message,
                DetailMessage = result.DetailMessage,
                OnlineMatchSuggestion = result.OnlineMatchSuggestion
            };
        }

        /// <summary>
        /// A blank root path, or one that already matches, returns the result as is; any other root
        /// path replaces OriginalFilePath.
        /// </summary>
        public static RepairExecutionItemResult NormalizeResultOriginalPath(RepairExecutionItemResult result, string rootOriginalFilePath)
        {
            if (string.IsNullOrWhiteSpace(rootOriginalFilePath) ||
                string.Equals(result.OriginalFilePath, rootOriginalFilePath, StringComparison.OrdinalIgnoreCase))
            {
                return result;
            }

            return new RepairExecutionItemResult
            {
                FilePath = result.FilePath,
                TargetFilePath = result.TargetFilePath,
                OriginalFilePath = rootOriginalFilePath,
                FileName = result.FileName,
                Status = result.Status,
                Message = result.Message,
                DetailMessage = result.DetailMessage,
                OnlineMatchSuggestion = result.OnlineMatchSuggestion
            };
        }
    }

    internal sealed class RecentImportsStore
    {
        private readonly string _filePath;
        private readonly int _maxItems;

        public RecentImportsStore(string filePath, int maxItems = 8)
        {
            _filePath = filePath;
            _maxItems = maxItems;
        }

        /// <summary>
        /// Blank lines are dropped and case-insensitive duplicates are removed, keeping the first.
        /// The list is then cut to _maxItems. A missing or unreadable file gives an empty list.
        /// </summary>
        public List<string> Load()
        {
            try
            {
                if (!File.Exists(_filePath))
                {
                    return new List<string>();
                }

                return File.ReadAllLines(_filePath)
                    .Where(path => !string.IsNullOrWhiteSpace(path))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Take(_maxItems)
                    .ToList();
            }
            catch
            {
                return new List<string>();
            }
        }

        /// <summary>
        /// Moves path to the front and drops any case-insensitive copy of it further down, then
        /// caps the list. For example, [a, b, c] with "B" gives [B, a, c].
        /// </summary>
        public List<string> Remember(IReadOnlyList<string> existingItems, string path)
        {
            var updatedItems = existingItems
                .Where(item => !string.Equals(item, path, StringComparison.OrdinalIgnoreCase))
                .Prepend(path)
                .Take(_maxItems)
                .ToList();

            try
            {
                var directory = Path.GetDirectoryName(_filePath);
                if (!string.IsNullOrWhiteSpace(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // Save errors are swallowed, so the caller still gets the updated list even when
                // the file was not written.
                File.WriteAllLines(_filePath, updatedItems);
            }
            catch
            {
                // Ignore persistence failures.
            }

            return updatedItems;
        }
    }

    /// <summary>
    /// IsCustom defaults to false when it is not given.
    /// </summary>
    internal sealed record RenameTemplatePreset(string Name, string Template, bool IsCustom = false);
}
