/*
 * Turns a multi-line details text into per-field before/after comparisons. The text is split into
 * trimmed, non-blank lines that are read in pairs: a before line, then an after line. Each line
 * must contain a ": " separator, and the labels to its left must share a trailing text, which
 * becomes the field name. Any malformed input gives an empty list rather than a partial one.
 */
using System;
using System.Linq;

namespace MusicCleaner;

internal static class ActionRowDetailParser
{
    public static IReadOnlyList<ActionRowDetailComparison> Parse(string? details)
    {
        // Null, empty or whitespace-only details give no comparisons.
        if (string.IsNullOrWhiteSpace(details))
        {
            return Array.Empty<ActionRowDetailComparison>();
        }

        // Splitting on both the platform newline and a bare "\n" accepts CRLF and LF text alike.
        // Blank lines are dropped after trimming, so they cannot shift the pairing.
        var lines = details
            .Split([Environment.NewLine, "\n"], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToList();
        // Each comparison needs exactly one before line and one after line, so an odd count cannot
        // be paired.
        if (lines.Count < 2 || lines.Count % 2 != 0)
        {
            return Array.Empty<ActionRowDetailComparison>();
        }

        var comparisons = new List<ActionRowDetailComparison>(lines.Count / 2);
        for (var index = 0; index < lines.Count; index += 2)
        {
            if (!TryParseComparisonPair(lines[index], lines[index + 1], out var field, out var beforeValue, out var afterValue))
            {
                // A single unparseable pair discards every comparison, including ones already
                // built.
                return Array.Empty<ActionRowDetailComparison>();
            }

            comparisons.Add(new ActionRowDetailComparison(field, beforeValue, afterValue));
        }

        return comparisons;
    }

    private static bool TryParseComparisonPair(
        string beforeLine,
        string afterLine,
        out string field,
        out string beforeValue,
        out string afterValue)
    {
        field = string.Empty;
        beforeValue = string.Empty;
        afterValue = string.Empty;

        // Every ": " position is a candidate, because labels or values may themselves contain ":
        // ".
        var beforeSeparatorIndexes = GetSeparatorIndexes(beforeLine);
        var afterSeparatorIndexes = GetSeparatorIndexes(afterLine);
        if (beforeSeparatorIndexes.Count == 0 || afterSeparatorIndexes.Count == 0)
        {
            return false;
        }

        // Tries before-line splits in order, and for each one every after-line split; the first
        // pair whose labels share a non-blank suffix wins. Each value starts two characters past
        // its separator.
        foreach (var beforeSeparatorIndex in beforeSeparatorIndexes)
        {
            var beforeLabel = beforeLine[..beforeSeparatorIndex].Trim();
            var beforeCandidateValue = beforeLine[(beforeSeparatorIndex + 2)..].Trim();
            if (string.IsNullOrWhiteSpace(beforeLabel))
            {
                continue;
            }

            foreach (var afterSeparatorIndex in afterSeparatorIndexes)
            {
                var afterLabel = afterLine[..afterSeparatorIndex].Trim();
                var afterCandidateValue = afterLine[(afterSeparatorIndex + 2)..].Trim();
                if (string.IsNullOrWhiteSpace(afterLabel))
                {
                    continue;
                }

                var sharedField = ExtractSharedFieldName(beforeLabel, afterLabel);
                if (string.IsNullOrWhiteSpace(sharedField))
                {
                    continue;
                }

                field = sharedField;
                beforeValue = beforeCandidateValue;
                afterValue = afterCandidateValue;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Walks both labels backwards from their ends while the characters match. For example, "Old
    /// Title" and "New Title" share " Title", which trims to "Title", while "Artist" and "Album"
    /// share nothing and give an empty result.
    /// </summary>
    private static string ExtractSharedFieldName(string beforeLabel, string afterLabel)
    {
        var sharedSuffix = new List<char>(Math.Min(beforeLabel.Length, afterLabel.Length));
        var beforeIndex = beforeLabel.Length - 1;
        var afterIndex = afterLabel.Length - 1;

        while (beforeIndex >= 0 && afterIndex >= 0 && beforeLabel[beforeIndex] == afterLabel[afterIndex])
        {
            sharedSuffix.Add(beforeLabel[beforeIndex]);
            beforeIndex--;
            afterIndex--;
        }

        if (sharedSuffix.Count == 0)
        {
            return string.Empty;
        }

        // Characters were collected end-first, so they are reversed before the string is built.
        // Trimming removes spaces, tabs and both colon forms.
        sharedSuffix.Reverse();
        return new string(sharedSuffix.ToArray()).Trim(' ', '\t', ':', '：');
    }

    /// <summary>
    /// Returns the ascending start positions of ": ", or an empty list if there are none. Moving
    /// two characters past each match keeps matches from overlapping, so "a: b: c" gives 1 and 4.
    /// </summary>
    private static IReadOnlyList<int> GetSeparatorIndexes(string line)
    {
        var separatorIndexes = new List<int>();
        var startIndex = 0;

        while (startIndex < line.Length)
        {
            var separatorIndex = line.IndexOf(": ", startIndex, StringComparison.Ordinal);
            if (separatorIndex < 0)
            {
                break;
            }

            separatorIndexes.Add(separatorIndex);
            startIndex = separatorIndex + 2;
        }

        return separatorIndexes;
    }
}
